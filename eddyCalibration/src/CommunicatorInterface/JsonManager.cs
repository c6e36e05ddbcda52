/*
 * Holds a device configuration as a mutable JSON tree and derives two views from it: a
 * name-to-byte command table from the "Commands" object and a list of Setting objects from the
 * "Settings" object. Parsing, from bytes or from a string, replaces the tree and then rebuilds
 * both views from it. The calibration setters and updateSettings write back into the same tree,
 * and the serializers turn it into ASCII or UTF-8 bytes or text. Setting names carry
 * underscore-separated suffixes that ParsePostfixes turns into Hidden, Visible or Dropdown tags,
 * and the Dropdown tag decides how array settings are built.
 */
using eddyCalibration.EvneRex.Interface;

using Microsoft.Extensions.Logging;

using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CommunicatorInterface
{
    /// <summary>
    /// Each member's number is the byte sent as a command when the value is cast with (byte); 8 and
    /// 11 have no member.
    /// </summary>
    public enum Payload : byte
    {
        SetStartOfRange = 1,
        SetEndOfRange = 2,
        Invert = 3,
        StartCalibration = 4,
        SetCalibrationPoint = 5,
        StopCalibration = 6,
        FactoryReset = 7,
        StartOutputVoltageCalibration = 9,
        StopOutputVoltageCalibration = 10,
        StartOutputCurrentCalibration = 12,
        StopOutputCurrentCalibration = 13,
        StartInputADCCalibration = 14,
        StopInputADCCalibration = 15
    }

    public class JsonManager
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Null until a parse sets it; every reader and writer below works on this one tree.
        /// </summary>
        private JsonObject? _root;
        /// <summary>
        /// Rebuilt by SetCommands; keys are the names in the "Commands" object and values their
        /// command bytes.
        /// </summary>
        private Dictionary<string, byte>? _Commands;
        /// <summary>
        /// Rebuilt from scratch on each GetInfoDictionary call.
        /// </summary>
        private Dictionary<string, string>? _Info;
        /// <summary>
        /// Set by SetSettings after a parse and by setSettingsDictionary; GetInitialSettingList
        /// rereads the tree instead of using this list.
        /// </summary>
        private List<Setting>? settings;

        public JsonManager(ILogger logger)
        {
            _logger = logger;
        }

        public bool ByteArray2JSON(byte[] data)
        {
            // ASCII decoding turns any byte above 127 into '?', so only ASCII JSON arrives intact.
            String JsonString = Encoding.ASCII.GetString(data);
            // A trailing NUL from the device would make the JSON invalid, so one is removed; an
            // empty array has none and fails to parse below.
            if (JsonString.EndsWith('\0'))
            {
                JsonString = JsonString[0..^1];
            }

            try
            {
                // Deserialize throws on malformed JSON, which the catch turns into false; a
                // literal null gives a null root and also false.
                _root = JsonSerializer.Deserialize<JsonObject>(JsonString);
                if (_root == null)
                {
                    return false;
                }
                Trace.WriteLine(_root.ToJsonString());
                // The views are rebuilt only after the tree is set; SetCommands signals failure
                // through its -1 result, which is not checked here.
                SetCommands();
                SetSettings();
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Unlike ByteArray2JSON, a null root still returns true here, leaving an empty command
        /// table and the stored settings unchanged.
        /// </summary>
        public bool String2JSON(String jsonString)
        {
            if (jsonString.EndsWith('\0'))
            {
                jsonString = jsonString[0..^1];
            }
            try
            {
                _root = JsonSerializer.Deserialize<JsonObject>(jsonString);
                SetCommands();
                SetSettings();
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e.Message);
                return false;

            }
        }

        /// <summary>
        /// The whole tree is serialized, calibration edits included, and the text is logged in full
        /// before it is encoded as ASCII.
        /// </summary>
        public byte[] JSON2ByteArray()
        {
            _logger.LogInformation("Serializing this file: ");
            String result = JsonSerializer.Serialize(_root);
            _logger.LogInformation(result);
            return(Encoding.ASCII.GetBytes(result));
        }

        /// <summary>
        /// The "Settings" and "Linearisation__h_" objects must already exist in the tree, because
        /// indexing a missing one yields null and the assignment then throws; values are stored as
        /// JSON numbers.
        /// </summary>
        public void SetCalibrationParameters(float numPoints, float measuringDistance)
        {

            this._root["Settings"]["measurementRange__h_"] = measuringDistance;
            this._root["Linearisation__h_"]["numberOfCalibrationPoints"] = numPoints;
       }

        /// <summary>
        /// The same precondition on "Linearisation__h_" holds for this setter and the two after it,
        /// and each one writes only its own count.
        /// </summary>
        public void SetVoltageCalibrationPoints(float numPoints)
        {
            this._root["Linearisation__h_"]["numberOfVoltagePoints"] = numPoints;
        }

        public void SetCurrentCalibrationPoints(float numPoints)
        {
            this._root["Linearisation__h_"]["numberOfCurrentPoints"] = numPoints;
        }

        public void SetADCCalibrationPoints(float numPoints)
        {
            this._root["Linearisation__h_"]["numberOfADCPoints"] = numPoints;
        }

        /// <summary>
        /// A direct key at this level wins; otherwise nested objects are searched depth-first, and
        /// if several contain the name, the match from the last one in key order is returned.
        /// Arrays are not searched. Example: in {"A":{"x":1},"B":{"x":2}} a search for "x" gives
        /// "2".
        /// </summary>
        public String GetJsonElementByPropertyName(String propertyName, System.Text.Json.Nodes.JsonObject ObjectToBeSearched = null)
        {

            string ToBeReturned = "";
            string ReturningValue = "";

            //Make the root the beginning of the search, since on the first try, there is no specified space to look for it
            if (ObjectToBeSearched == null)
            {
                ObjectToBeSearched = _root;
            }

            //check if property with given name exists in this object directly and return the value
            if (ObjectToBeSearched.ContainsKey(propertyName))
            {
                _logger.LogInformation("yes");
                // A JSON null has no text and gives "".
                return ObjectToBeSearched[propertyName]?.ToString() ?? "";
            }
            if (ObjectToBeSearched.ToDictionary().Keys.Count == 0)
            {
                //we have listed all keys under this object, we are deepest inside this object tree
                return "";
            }
            foreach (var key in ObjectToBeSearched.ToDictionary().Keys)
            {

                if (ObjectToBeSearched[key] is JsonObject)
                {
                    //it could be multilevel object, so recursively loop through it
                    ReturningValue = GetJsonElementByPropertyName(propertyName, ObjectToBeSearched[key].AsObject());
                }
                // ReturningValue is not reset for each key, so a non-object key after a match
                // reassigns the same value; the result is still the last nested match.
                if (ReturningValue != "")
                {
                    ToBeReturned = ReturningValue;
                }

            }
            return ToBeReturned;

        }

        /// <summary>
        /// Reads the "Info" object one level deep and turns each value into its text; with no tree
        /// the result is empty, and a tree without "Info" throws.
        /// </summary>
        public Dictionary<string, string> GetInfoDictionary()
        {
            _Info = new Dictionary<string, string>();
            if (_root != null)
            {
                foreach (var (key, Node) in _root["Info"].AsObject().ToDictionary())
                {
                    _Info.Add(key, Node.ToString());
                }
            }
            return _Info;
        
        }

        /// <returns>
        /// 0: success
        /// -1: failure
        /// </returns>
        public int SetCommands()
        {
            try
            {
                // The table is replaced before reading, so a missing "Commands" object or an
                // unparsable value leaves it holding only the entries added up to that point.
                _Commands = new Dictionary<string, byte>();
                if (_root != null)
                {
                    foreach (var (key, node) in _root["Commands"].AsObject().ToDictionary())
                    {
                        // Each value passes through float and then byte, so "5" or 5 gives 5, and
                        // 4.7 truncates to 4.
                        byte value = (byte)float.Parse(node.ToString());
                        _Commands.Add(key, value);
                    }
                    _logger.LogInformation("Commands: {Commands}", string.Join(", ", _Commands.Select(kvp => $"{kvp.Key}: {kvp.Value}")));



                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
                return -1;
            }
        }

        /// <summary>
        /// Replaces the stored list from the tree; ParseJsonToSettingsList throws if the tree has
        /// no "Settings" object.
        /// </summary>
        public bool SetSettings()
        {
            if (_root != null)
            {
                settings = ParseJsonToSettingsList();
                return true;
            } 
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a fresh list from the current tree without touching the stored one, so it
        /// reflects any writes by updateSettings.
        /// </summary>
        public List<Setting> GetInitialSettingList()
        {
            return ParseJsonToSettingsList();
        }

        private List<Setting> ParseJsonToSettingsList()
        {
            List<Setting> result = new();

            

            // Keys are visited in document order; each key's suffix tags are parsed once and
            // reused by every branch below.
            foreach (var keyValuePair in _root["Settings"].AsObject())
            {
                SettingTag[] logicStateOfConfig = ParsePostfixes(keyValuePair.Key);

                // The value's kind picks the Setting's shape: a number becomes double, a string
                // becomes string, true or false becomes bool, and an array becomes double[] or
                // string[]; object values are logged and skipped.
                switch (keyValuePair.Value.GetValueKind())
                {
                    case JsonValueKind.Array:

                        // The first element decides the array type; an empty array has none, and it
                        // and bool arrays are skipped entirely.
                        switch (keyValuePair.Value.AsArray().FirstOrDefault()?.GetValueKind())
                        {
                            case JsonValueKind.True:
                                break;

                            case JsonValueKind.False:
                                break;

                            case JsonValueKind.Number:
                                {
                                    // Dropdown arrays pass true and the values again as an object
                                    // array as the last two arguments; plain arrays pass false and
                                    // null.
                                    if (logicStateOfConfig.Contains(SettingTag.Dropdown))
                                    {
                                        // List values with []
                                        double[] arraySettings = new double[keyValuePair.Value.AsArray().Count];
                                        for (int i = 0; i < arraySettings.Length; i++)
                                        {
                                            // GetValue<double> throws if any later element is not
                                            // a number, so an array must be all numbers.
                                            arraySettings[i] = keyValuePair.Value.AsArray()[i].GetValue<double>();
                                        }
                                        
                                        Setting _setting = new(keyValuePair.Key, arraySettings, logicStateOfConfig, typeof(double[]), "", -1, true, arraySettings.Cast<object>().ToArray());
                                        result.Add(_setting);
                                    }
                                    else if (keyValuePair.Value.AsArray().Count > 0 && keyValuePair.Value[0].GetValueKind() == JsonValueKind.Number)
                                    {
                                        // List values with []
                                        Setting _setting = new(keyValuePair.Key, JsonSerializer.Deserialize<double[]>(keyValuePair.Value.AsArray()), logicStateOfConfig, typeof(double[]), "", -1, false, null);
                                        result.Add(_setting);
                                    }
                                    break;
                                }

                            case JsonValueKind.String:
                                {
                                    if (logicStateOfConfig.Contains(SettingTag.Dropdown))
                                    {
                                        // List values with []
                                        string[] arraySettings = new string[keyValuePair.Value.AsArray().Count];
                                        for (int i = 0; i < arraySettings.Length; i++)
                                        {
                                            arraySettings[i] = (keyValuePair.Value.AsArray()[i].GetValue<string>());
                                        }
                                        
                                        Setting _setting = new(keyValuePair.Key, arraySettings, logicStateOfConfig, typeof(string[]), "", -1, true, arraySettings.Cast<object>().ToArray());
                                        result.Add(_setting);
                                    }
                                    
                                    else if (keyValuePair.Value.AsArray().Count > 0)
                                    {
                                        // List values with []
                                        var nodeArray = keyValuePair.Value.AsArray();
                                        string[] arraySettings = new string[nodeArray.Count()];
                                        var enumerator = nodeArray.GetEnumerator();
                                        for (int i = 0; i < nodeArray.Count; i++)
                                        {
                                            enumerator.MoveNext();
                                            // Each element is deserialized as a JSON string, so a
                                            // non-string element later in the array throws.
                                            arraySettings[i] = (JsonSerializer.Deserialize<string>(enumerator.Current));

                                        }
                                        Setting _setting = new(keyValuePair.Key, arraySettings, logicStateOfConfig, typeof(string[]), "", -1, false, null);
                                        result.Add(_setting);
                                    }
                                    break;
                                }
                        }

                        break;

                    case JsonValueKind.Number:
                        {
                            Setting _setting = new(keyValuePair.Key, JsonSerializer.Deserialize<double>(keyValuePair.Value.AsValue()), logicStateOfConfig, typeof(double), "", -1, false, null);
                            result.Add(_setting);
                            break;
                        }

                    case JsonValueKind.True:
                        {
                            // The option list puts the current value first: true gives {true,
                            // false} and false gives {false, true}.
                            Setting _setting = new(keyValuePair.Key, true, logicStateOfConfig, typeof(bool), "", -1, true, new object[] { true, false });
                            result.Add(_setting);
                            break;
                        }

                    case JsonValueKind.False:
                        {
                            Setting _setting = new(keyValuePair.Key, false, logicStateOfConfig, typeof(bool), "", -1, true, new object[] { false, true });
                            result.Add(_setting);
                            break;
                        }
                    case JsonValueKind.String:
                        {
                            Setting _setting = new(keyValuePair.Key, keyValuePair.Value.ToString(), logicStateOfConfig, typeof(string), "", -1, false, null);
                            result.Add(_setting);
                            break;
                        }

                    default:
                        {
                            Trace.WriteLine("Wrongly typed setting received");
                            Trace.WriteLine(keyValuePair.ToString());
                            _logger.LogInformation("Wrongly typed setting received");
                            break;
                        }
                }
            }

            return result;

        }

        public List<byte> GetJsonAsByteArray()
        {
           // Serializes straight to UTF-8 bytes and copies them into a new list, without the
           // logging that JSON2ByteArray does.
           return JsonSerializer.SerializeToUtf8Bytes(_root).ToList();
        }

        public JsonObject GetRootObject()
        {
            // Returns the live tree, so changes the caller makes show up in later serializations.
            return _root;
        }

        public string GetJsonAsString()
        {
            return _root.ToString();
        }

        public byte GetCommand(string key)
        {
            try
            {
                // A missing key, or a table that was never built, lands in the catch and gives 0,
                // which no Payload member uses.
                return _Commands[key];
            }
            catch {
                _logger.LogError("Dictonary malformed");
                return 0;
            }
        }

        public Dictionary<string, byte> getCommandsDictionary()
        {
            // Returns the stored instance itself, or null before the first SetCommands.
            return _Commands;
        }

        public List<Setting> getSettingsDictionary()
        {
            // Null until SetSettings or setSettingsDictionary has run.
            return settings;
        }

        public bool setSettingsDictionary(List<Setting> settings)
        {
            // The tree is rewritten before the list is stored, so both describe the same settings
            // afterwards.
            updateSettings(settings);
            this.settings = settings;
            return true;
        }

        public bool updateSettings(List<Setting> settingsNew)
        {
            // Builds a fresh "Settings" object from the list alone, so settings missing from the
            // list disappear from the tree, and a repeated name keeps its last value.
            var jsonObject = new JsonObject();




            foreach (Setting setting in settingsNew)
            {
                _logger.LogInformation(setting.name);
                if (setting.type == typeof(double[]))
                {
                    // Dropdown and plain double arrays are written the same way, as a JSON number
                    // array from values.
                    if (setting.tags.Contains(SettingTag.Dropdown)){
                        var node = new JsonArray();
                        foreach (double d in setting.values)
                        {
                            node.Add(d);
                        }
                        jsonObject[setting.name] = node;
                    }
                    else
                    {
                        var node = new JsonArray();
                        foreach (double d in setting.values)
                        {
                            node.Add(d);
                        }
                        jsonObject[setting.name] = node;

                    }

                }else if(setting.type == typeof(string[]))
                {
                    // String arrays are written from stringValues, not from values.
                    if (setting.tags.Contains(SettingTag.Dropdown))
                    {
                        var node = new JsonArray();
                        foreach (string s in setting.stringValues)
                        {
                            node.Add(s);
                        }
                        jsonObject[setting.name] = node;
                    }
                    else
                    {
                        var node = new JsonArray();
                        foreach (string s in setting.stringValues)
                        {
                            node.Add(s);
                        }
                        jsonObject[setting.name] = node;

                    }
                }
                else if(setting.type == typeof(bool))
                {
                    // A bool is stored as values[0] == 1, so 1 gives true and 0 or any other
                    // number gives false.
                    jsonObject[setting.name] = setting.values[0] == 1;

                }
                else if (setting.type == typeof(string))
                {
                    // A plain string is written from value, not from values.
                    jsonObject[setting.name] = setting.value.ToString();
                }
                else
                {
                    // Any other type, such as double, writes only the first entry of values.
                    jsonObject[setting.name] = setting.values[0];
                }


                    
                
            }
            _logger.LogInformation("Foreach completed");

            // Replaces the whole "Settings" object, so a tree without one gains it; with no tree
            // this line throws.
            _root["Settings"] = jsonObject;

            return true;
        }

        /// <summary>
        /// Parses the variable name to fail-safely extract parameters for who to display it
        /// Layout: ConfigName_h_dd_asd
        /// [H]idden, [D]ropdown
        /// Other tags are treated as visible
        /// </summary>
        /// <param name="SettingName"></param>
        /// <returns></returns>
        public SettingTag[] ParsePostfixes(string SettingName)
        {
            List<string> strings = new List<string>();
            // Splitting on '_' keeps empty pieces: "Linearisation__h_" gives four parts
            // {"Linearisation", "", "h", ""}, so parts[2], "h", becomes Hidden; a name with three
            // or fewer parts gets no tags.
            string[] parts = SettingName.Split('_');
            int count = parts.Count();
            if (count <= 4)
            {
                switch (count)
                {
                    case 4:
                        {
                            strings.Add(parts[2]);
                            break;
                        }
                }
            }
            else
            {
                // With five or more parts, tags run from index 3, or from 2 when parts[1] is
                // empty, up to the second-to-last part: "a__h_dd_" gives {"a", "", "h", "dd", ""}
                // and the tags Hidden, Dropdown.
                var beginCounter = 3;
                if (parts[1]=="")
                {
                    beginCounter = 2;
                }
                for (int i = beginCounter; i < parts.Count()-1; i++)
                {
                    strings.Add(parts.ElementAt(i));
                }

                
                
            }

            
            SettingTag[] tags = new SettingTag[strings.Count];
            for (int i = 0; i < strings.Count; i++)
            {
                
                switch (strings[i])
                {
                    case "dd":
                        tags[i] = SettingTag.Dropdown;
                        break;
                    case "h":
                        tags[i] = SettingTag.Hidden;
                        break;
                    // Any unrecognised suffix, an empty one included, becomes Visible.
                    default:
                        tags[i] = SettingTag.Visible;
                        break;
                }
            }
            return tags;
        }
    }
}
