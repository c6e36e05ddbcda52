using System.Text;
using System.Text.Json.Nodes;
using CommunicatorInterface;
using DeviceStandIn;
using eddyCalibration.EvneRex.Interface;
using Microsoft.Extensions.Logging.Abstractions;

namespace eddyCalibration.Tests;

/// <summary>
/// The library, called as its callers call it, against a fresh sensor stand-in for each test.
/// </summary>
public sealed class LibraryTests : IDisposable
{
    internal static readonly string Description = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "debug.txt"));
    /// <summary>
    /// Each instance puts its port in a fresh temporary subdirectory, so tests that run side by
    /// side never share a path.
    /// </summary>
    private readonly SensorStandIn _sensor = new(Description, Path.Combine(Directory.CreateTempSubdirectory().FullName, "port"));

    public void Dispose() => _sensor.Dispose();

    private static CommunicatorController NewController() => new(NullLogger<CommunicatorController>.Instance);

    private CommunicatorController SetUpController()
    {
        var controller = NewController();
        // Setup returns 0 when it connects and loads the description. Any other code stops the
        // calling test here.
        Assert.Equal(0, controller.Setup(_sensor.Port));
        return controller;
    }

    private EvneRexAPI Connect(bool keepAlive = false, int timeout = 8)
    {
        // The port, timeout and keep-alive flag are passed straight through. The silent-device
        // test shortens the timeout to 1.
        var api = new EvneRexAPI(NullLogger.Instance, _sensor.Port, timeout);
        Assert.True(api.Connect(keepAlive));
        return api;
    }

    private JsonNode Sent(string section, string name) => JsonNode.Parse(_sensor.Description)![section]![name]!;

    [Fact]
    public void Setup_connects_and_loads_the_description_and_a_missing_port_gives_minus_two()
    {
        var controller = SetUpController();
        Assert.Equal("EvneRex", controller.GetJsonElementByPropertyName("Model"));
        var missing = NewController();
        // A second controller on a path that does not exist gets -2, while the first controller
        // stays connected.
        Assert.Equal(-2, missing.Setup(_sensor.Port + ".missing"));
        controller.TerminateConnection();
    }

    [Fact]
    public void GetCommands_lists_the_description_commands_and_is_empty_before_setup()
    {
        // Before Setup no description is loaded, so the command list is empty.
        Assert.Empty(NewController().GetCommands());
        var commands = SetUpController().GetCommands();
        // debug.txt lists 13 Commands. Each entry's value matches the byte of the Payload member
        // with the same name.
        Assert.Equal(13, commands.Count);
        Assert.Equal((byte)Payload.StartInputADCCalibration, commands["StartInputADCCalibration"]);
    }

    [Fact]
    public void SendCommand_by_name_or_payload_is_accepted_and_unknown_or_denied_commands_fail()
    {
        var controller = SetUpController();
        Assert.True(controller.SendCommand("Invert"));
        Assert.True(controller.SendCommand("SetCalibrationPoint", 1.5f));
        int received = _sensor.Received;
        Assert.False(controller.SendCommand("NoSuchCommand"));
        Assert.False(controller.SendCommand("NoSuchCommand", 1f));
        Assert.Equal(received, _sensor.Received);
        Assert.True(controller.SendCommand(Payload.FactoryReset));
        Assert.True(controller.SendCommand(Payload.SetCalibrationPoint, 2f));
        Assert.False(controller.SendCommand((Payload)8));
        Assert.False(controller.SendCommand((Payload)8, 2f));
    }

    [Theory]
    [InlineData(Payload.StartCalibration, "numberOfCalibrationPoints")]
    [InlineData(Payload.StartOutputVoltageCalibration, "numberOfVoltagePoints")]
    [InlineData(Payload.StartOutputCurrentCalibration, "numberOfCurrentPoints")]
    [InlineData(Payload.StartInputADCCalibration, "numberOfADCPoints")]
    public void StartCalibration_sends_the_new_count_then_starts(Payload payload, string count)
    {
        var controller = SetUpController();
        Assert.True(controller.StartCalibration(payload, 7, 3.5f));
        // The count 7 reaches the device inside Linearisation__h_ before the start command, and
        // the library's own description shows the same 7.
        Assert.Equal(7, Sent("Linearisation__h_", count).GetValue<double>());
        Assert.Equal("7", controller.GetJsonElementByPropertyName(count));
        // Only StartCalibration sends the range 3.5. With the other payloads the sent
        // measurementRange__h_ stays 2.
        Assert.Equal(payload == Payload.StartCalibration ? 3.5 : 2, Sent("Settings", "measurementRange__h_").GetValue<double>());
    }

    [Fact]
    public void StartCalibration_refuses_other_payloads_and_runs_only_after_setup()
    {
        var controller = NewController();
        // Before Setup the call fails. After Setup, StopCalibration is refused without sending a
        // single frame.
        Assert.False(controller.StartCalibration(Payload.StartCalibration, 7));
        Assert.Equal(0, controller.Setup(_sensor.Port));
        int received = _sensor.Received;
        Assert.False(controller.StartCalibration(Payload.StopCalibration, 7));
        Assert.Equal(received, _sensor.Received);
    }

    [Fact]
    public void The_description_is_read_by_property_name_info_string_and_bytes()
    {
        var api = Connect();
        Assert.Equal("2", api.GetJsonElementByPropertyName("numberOfADCPoints"));
        // A property that is not in the description reads as the empty string.
        Assert.Equal("", api.GetJsonElementByPropertyName("missing"));
        Assert.Equal(new Dictionary<string, string> { ["Model"] = "EvneRex", ["Firmware"] = "1.0.0", ["SerialNumber"] = "0001" }, api.GetInfoDictionary());
        // The string and byte-array forms parse to the same JSON, and after Connect that JSON
        // equals debug.txt.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(api.GetJsonAsString()), JsonNode.Parse(api.GetJsonAsByteArray().ToArray())));
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(Description), JsonNode.Parse(api.GetJsonAsString())));
    }

    [Fact]
    public void Settings_are_changed_sent_and_reset()
    {
        var api = Connect();
        var settings = api.GetSettings();
        // GetSettings hands back entries that can be edited in place. SetSettings stores the list
        // and SendJson sends it.
        settings.Single(s => s.name == "startOfRange").values[0] = 1.25;
        Assert.True(api.SetSettings(settings));
        Assert.True(api.SendJson());
        Assert.Equal(1.25, Sent("Settings", "startOfRange").GetValue<double>());

        // The list edited here is never stored. ResetSettings then brings back 1.25, the value
        // that was set and sent, not the 0.5 in debug.txt.
        api.GetSettings().Single(s => s.name == "startOfRange").values[0] = 9;
        Assert.True(api.ResetSettings());
        Assert.Equal([1.25], api.GetSettings().Single(s => s.name == "startOfRange").values);
        Assert.Equal("1.25", api.GetInitialSettingList().Single(s => s.name == "startOfRange").value);

        Assert.True(api.SendJson(Encoding.ASCII.GetBytes(Description.Replace("\"probe\"", "\"coil\""))));
        Assert.Equal("coil", Sent("Settings", "sensorName").GetValue<string>());
        Assert.Equal("coil", api.GetJsonElementByPropertyName("sensorName"));
    }

    [Fact]
    public void A_silent_device_is_reported_as_a_lost_link()
    {
        var api = Connect(keepAlive: true, timeout: 1);
        var died = new ManualResetEventSlim();
        api.SetListener((_, _) => died.Set());
        Assert.True(api.IsConnectionAlive());
        _sensor.Answering = false;
        Assert.True(died.Wait(TimeSpan.FromSeconds(20)));
        Assert.False(api.IsConnectionAlive());
    }

    [Fact]
    public void Keep_alive_ends_at_disconnect_without_reporting_a_lost_link()
    {
        var api = Connect(keepAlive: true);
        var died = new ManualResetEventSlim();
        api.SetListener((_, _) => died.Set());
        // Disconnect stops the keep-alive loop, so a missing reply is never reported as a lost
        // link.
        Assert.True(api.Disconnect());
        Assert.False(died.Wait(TimeSpan.FromSeconds(6))); // past the loop's next keep-alive
    }

    [Fact]
    public void TerminateConnection_disconnects_and_gives_minus_one_before_setup()
    {
        // TerminateConnection returns -1 before Setup and 0 after it. The port is closed through
        // an API, and a new controller can then still set up and terminate with 0.
        Assert.Equal(-1, NewController().TerminateConnection());
        Assert.Equal(0, SetUpController().TerminateConnection());
        var api = Connect();
        Assert.True(api.ClosePort());
        Assert.Equal(0, SetUpController().TerminateConnection());
    }

    [Fact]
    public async Task A_stream_is_read_to_its_end_and_commands_still_work()
    {
        ThreadPool.SetMinThreads(16, 16); // the stream is read on pool threads, which the test runner keeps busy
        var api = Connect();
        foreach (int length in new[] { 4, 2 }) // frames arriving a byte at a time, then frames too short for a float
        {
            _sensor.StreamedLength = length;
            api.StartRead();
            api.StopRead();
            await Task.Delay(500); // the frames and the reply to TERMINATE arrive and are read
            // The command is still accepted, so the link is not left in the middle of a frame
            // after the stream.
            Assert.True(api.SendCommand("Invert"));
        }
        Task.Run(api.StartRead).Wait(); // as a caller without a context: disconnecting while frames still arrive ends the stream
        Assert.True(api.Disconnect());
        await Task.Delay(200);
    }

    [Fact]
    public void Debug_mode_loads_debug_txt_without_a_port()
    {
        var api = new EvneRexAPI(NullLogger.Instance, "no port", 8, true);
        Assert.True(api.DebugConnect());
        Assert.True(api.IsDebugMode());
        Assert.Equal(13, api.GetCommands().Count);
        Assert.Equal(0, _sensor.Received);
    }
}
