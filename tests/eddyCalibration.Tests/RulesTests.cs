using System.Text.Json;
using CommunicatorInterface;
using DeviceStandIn;
using eddyCalibration.EvneRex.Interface;
using Microsoft.Extensions.Logging.Abstractions;

namespace eddyCalibration.Tests;

/// <summary>
/// The rules the library's calls rest on: name postfixes, the kinds of setting, rebuilding
/// Settings and the mapping of the device's replies.
/// </summary>
public class RulesTests
{
    private static readonly string Description = LibraryTests.Description;

    private static JsonManager Load()
    {
        var json = new JsonManager(NullLogger.Instance);
        Assert.True(json.String2JSON(Description));
        return json;
    }

    [Fact]
    public void ParsePostfixes_reads_hidden_dropdown_and_visible_tags()
    {
        var json = new JsonManager(NullLogger.Instance);
        // Each assertion fixes one case by example. Here h and dd segments give Hidden and
        // Dropdown in the order they appear, and x ahead of h also adds Visible. A name ending in
        // a single _h, or a name with no postfix at all, gives no tags.
        Assert.Equal([SettingTag.Hidden], json.ParsePostfixes("measurementRange__h_"));
        Assert.Equal([SettingTag.Dropdown], json.ParsePostfixes("filterFrequency__dd_"));
        Assert.Equal([SettingTag.Hidden], json.ParsePostfixes("a_b_h_c"));
        Assert.Equal([SettingTag.Dropdown, SettingTag.Hidden], json.ParsePostfixes("mode__dd_h_"));
        Assert.Equal([SettingTag.Visible, SettingTag.Hidden], json.ParsePostfixes("a_b_c_x_h_d"));
        Assert.Empty(json.ParsePostfixes("a_h"));
        Assert.Empty(json.ParsePostfixes("startOfRange"));
    }

    [Fact]
    public void Settings_are_parsed_by_kind()
    {
        // The type of each setting follows its JSON value: a number gives double, true or false
        // gives bool, text gives string, and an array of numbers gives double[].
        var settings = Load().getSettingsDictionary().ToDictionary(s => s.name);
        Assert.Equal(typeof(double), settings["startOfRange"].type);
        Assert.Equal([0.5], settings["startOfRange"].values);
        Assert.Equal(typeof(bool), settings["inverted"].type);
        // A bool setting is offered as a dropdown of false and true, and its value reads as .NET's
        // capitalised "False".
        Assert.Equal(("False", true), (settings["inverted"].value, settings["inverted"].IsDropdown));
        Assert.Equal([false, true], settings["inverted"].DropdownArray!);
        Assert.Equal(("probe", typeof(string)), (settings["sensorName"].value, settings["sensorName"].type));
        Assert.Equal(typeof(double[]), settings["gainValues"].type);
        Assert.False(settings["gainValues"].IsDropdown);
        Assert.Equal([1, 2.5, 4], settings["gainValues"].values);
        var dropdown = settings["filterFrequency__dd_"];
        Assert.True(dropdown.IsDropdown);
        Assert.Equal(("100", 100.0), (dropdown.value, dropdown.SelectedItem));
        // Here the choices start with the selected 100.
        Assert.Equal([100.0, 10.0, 1000.0], dropdown.DropdownArray!);
        Assert.Equal([SettingTag.Hidden], settings["measurementRange__h_"].tags);
    }

    [Fact]
    public void A_description_with_an_empty_array_loads_and_an_empty_reply_is_refused()
    {
        var json = new JsonManager(NullLogger.Instance);
        // An empty reply is refused.
        Assert.False(json.ByteArray2JSON([]));
        // An empty array placed before gainValues still loads and leaves gainValues unchanged.
        Assert.True(json.String2JSON(Description.Replace("\"gainValues\"", "\"empty\": [], \"gainValues\"")));
        Assert.Equal([1, 2.5, 4], json.getSettingsDictionary().Single(s => s.name == "gainValues").values);
    }

    [Fact]
    public void UpdateSettings_rebuilds_the_settings_section_from_the_list()
    {
        var json = Load();
        var settings = json.getSettingsDictionary();
        // A 1 stored in a bool setting is written back as JSON true. The removed startOfRange
        // disappears from the rebuilt section.
        settings.Single(s => s.name == "inverted").values[0] = 1;
        settings.Single(s => s.name == "sensorName").value = "coil";
        settings.Single(s => s.name == "gainValues").values[1] = 3;
        settings.RemoveAll(s => s.name == "startOfRange");
        Assert.True(json.setSettingsDictionary(settings));
        Assert.Equal("true", json.GetJsonElementByPropertyName("inverted"));
        Assert.Equal("coil", json.GetJsonElementByPropertyName("sensorName"));
        Assert.Equal([1, 3, 4], JsonSerializer.Deserialize<double[]>(json.GetJsonElementByPropertyName("gainValues")));
        Assert.Equal("", json.GetJsonElementByPropertyName("startOfRange"));
        // Once SetSettings has run, the list read back shows inverted as "True".
        Assert.True(json.SetSettings());
        Assert.Equal("True", json.getSettingsDictionary().Single(s => s.name == "inverted").value);
    }

    [Fact]
    public void WaitForACK_maps_the_reply_opcodes_and_a_stream_without_reply_fails()
    {
        using var sensor = new SensorStandIn(Description, Path.Combine(Directory.CreateTempSubdirectory().FullName, "port"));
        var link = new GenericCommunicationFunctions(sensor.Port, 1, NullLogger.Instance);
        Assert.True(link.OpenPort());
        Assert.True(link.SendOPcode(OPCode.INIT));
        // INIT is answered with SEND_JSON. WaitForACK returns that reply's payload length, which
        // ReadJSON then takes as the number of bytes to read.
        int length = link.WaitForACK();
        Assert.Equal(System.Text.Encoding.ASCII.GetByteCount(Description), length);
        Assert.True(link.ReadJSON(length));
        Assert.True(link.SendCommand(3));
        Assert.Equal(2, link.WaitForACK());
        Assert.True(link.SendCommand(8, 1f));
        Assert.Equal(1, link.WaitForACK());
        Assert.True(link.SendOPcode(OPCode.KEEP_ALIVE));
        Assert.Equal(0, link.WaitForACK());
        Assert.True(link.SendOPcode(OPCode.CLOSE));
        Assert.Equal(0, link.WaitForACK());
        sensor.Answering = false;
        Assert.Equal(-1, link.StartRead());
        Assert.True(link.ClosePort());
    }
}
