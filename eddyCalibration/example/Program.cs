// Drives CommunicatorController on a serial port, such as the one the sensor stand-in prints:
// dotnet run --project eddyCalibration/example -- /tmp/eddy-sensor
using CommunicatorInterface;
using Microsoft.Extensions.Logging.Abstractions;

// NullLogger discards every log message, so the only output is the Console lines below.
var controller = new CommunicatorController(NullLogger<CommunicatorController>.Instance);
Console.WriteLine("Setup: " + controller.Setup(args.Length > 0 ? args[0] : "/tmp/eddy-sensor"));
Console.WriteLine("Commands: " + string.Join(", ", controller.GetCommands().Select(c => c.Key + "=" + c.Value)));
Console.WriteLine("SendCommand(Invert): " + controller.SendCommand("Invert"));
Console.WriteLine("SendCommand(SetCalibrationPoint, 1.5): " + controller.SendCommand("SetCalibrationPoint", 1.5f));
// The count 5 and the range 2.5 are sent to the device before the calibration starts. The two
// reads that follow show both values in the loaded description.
Console.WriteLine("StartCalibration(StartCalibration, 5 points, 2.5): " + controller.StartCalibration(Payload.StartCalibration, 5, 2.5f));
Console.WriteLine("numberOfCalibrationPoints: " + controller.GetJsonElementByPropertyName("numberOfCalibrationPoints"));
Console.WriteLine("measurementRange__h_: " + controller.GetJsonElementByPropertyName("measurementRange__h_"));
Console.WriteLine("TerminateConnection: " + controller.TerminateConnection());
