// Runs the sensor stand-in by hand: dotnet run --project stubs/DeviceStandIn [port path]
using DeviceStandIn;

string port = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "eddy-sensor");
string description = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "debug.txt"));
using var sensor = new SensorStandIn(description, port);
Console.WriteLine("Sensor stand-in serving; open the port " + sensor.Port);
sensor.WaitForExit();
