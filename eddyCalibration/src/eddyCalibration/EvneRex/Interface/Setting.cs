/*
 * Holds one device setting built from the JSON descriptor, keeping numeric forms in values and
 * text forms in value or stringValues. The constructor sorts the incoming value by its runtime
 * type. For dropdowns it rounds double choices to nine significant digits and preselects the first
 * choice as both the text value and SelectedItem.
 */
namespace eddyCalibration.EvneRex.Interface;

/// <summary>
/// This class is needed to store a setting and all of its properties
/// It also is basically a double union as it holds all the information
/// of the descriptor from the JSON file from the device.
/// </summary>
public class Setting
{
    public string name { get; set; }
    public SettingTag[] tags;
    public Type type;
    public double[] values;
    public string[] stringValues;
    public string value { get; set; }
    public string unit = "";
    public string key { get; set; }
    public int index { get; set; }
    public bool IsDropdown { get; set; }
    public object[]? DropdownArray { get; set; }
    public string[]? DropdownStringArray { get; set; }
    public object SelectedItem { get; set; }

        /// <summary>
        /// When IsDropdown is true, DropdownArray must be non-null, and with a double[] value its
        /// entries must be boxed doubles, or the Length checks and casts throw. The rounding loop
        /// writes back into the caller's array.
        /// </summary>
        public Setting (string name, object value, SettingTag[] tags, Type type, string key = "", int index = -1,
            bool IsDropdown = false, object[] DropdownArray = null)
        {
            this.type = type;
            this.tags = tags;
            // Only an index below 1 keeps the name: the default -1 or 0 keeps it, while 2 gives an
            // empty name.
            this.name = index < 1 ? name : "";
            switch (value)
            {
                case double[] v:
                {
                    this.values = v;
                    if (IsDropdown && DropdownArray.Length > 0)
                    {
                        for (var i = 0; i < DropdownArray.Count(); i++)
                        {
                            DropdownArray[i] = RoundToSignificantDigits((double)DropdownArray[i], 9);
                        }
                        this.value = DropdownArray[0].ToString();
                    }
                    break;
                }
                case string[] v:
                {
                    if (IsDropdown && DropdownArray.Length > 0)
                    {
                        this.value = DropdownArray[0].ToString();
                    }

                    values = Array.Empty<double>();
                    stringValues = v;
                    break;
                }
                case string v:
                    values = Array.Empty<double>();
                    this.value = v;
                    break;
                // A bool becomes [1] with text "True", or [0] with text "False".
                case bool v:
                    values = v ? [1] : new double[1];
                    this.value = v ? "True" : "False";
                    break;
                case double v:
                    // The text uses the dot form in every culture, as edits are stored and parsed.
                    values = [v];
                    this.value = v.ToString(System.Globalization.CultureInfo.InvariantCulture)!;
                    break;
                // Other types leave value unset and values empty. The trace line calls GetType, so
                // value must be non-null.
                default:
                    values = Array.Empty<double>();
                    System.Diagnostics.Trace.WriteLine("Wrong type");
                    System.Diagnostics.Trace.WriteLine(name);
                    System.Diagnostics.Trace.WriteLine(value.GetType().Name);
                    break;
            }

            this.key = key;
            this.index = index;
            this.DropdownArray = DropdownArray;
            this.IsDropdown = IsDropdown;
            if (IsDropdown && DropdownArray.Length > 0)
            {
                SelectedItem = DropdownArray[0];
            }
        }

        public override string ToString()
        {
            string values = "";
            foreach (var number in this.values)
            {
                values += number + " ;";
            }
            // Settings without a key are described by their dropdown state; keyed settings add the
            // key and the index instead.
            if (key == "")
            {
                if (IsDropdown)
                {
                    return "The setting " + name + " has the array values " + values + " and the singular value " + value + " and is of type: " + type + " and the tag " + tags + " and it is a dropdown with the number of values: " + DropdownArray?.Count();
                }
                return "The setting " + name + " has the array values " + values + " and the singular value " + value + " and is of type: " + type + " and the tag " + tags + " and is no dropdown.";
            }
            else
            {
                return "The setting " + name + " has the value(s) " + values + " and the singular value " + value + " and is of type: " + type + " and the tag " + tags + ". The key is " + key + " and it's index is " + index;
            }
        }
        
        /// <summary>
        /// Skips leading '0' characters, then copies up to ten characters, counting the decimal
        /// point and any sign, and re-parses them. For example, 42 becomes "42.0". In a dot-decimal
        /// culture, 0.00123456789123 keeps ".001234567" and gives "0.001234567".
        /// </summary>
        private string FormatNineSignificant(double number)
        {
            System.Diagnostics.Trace.WriteLine(number.ToString());
            string ret = "";
            char[] charArray = (number.ToString()??"").ToCharArray();
            int steps = 0;
            for (int i = 0; i < charArray.Length; i++)
            {
                if (steps == 10)
                    break;
                if (charArray[i] != '0' && steps == 0)
                {
                    steps = 1;
                    ret += charArray[i];
                }
                else if(steps > 0)
                {
                    ret += charArray[i];
                    steps += 1;

                }
            }
            ret = double.Parse(ret).ToString() ?? "";
            if (!ret.Contains('.'))
                return ret + ".0";
            return ret;
        }
        /// <summary>
        /// Zero is returned at once because Log10(0) is negative infinity. Otherwise scale is the
        /// power of ten just above |d|. For 123.456789012, scale is 1000, d/scale rounds to
        /// 0.123456789, and multiplying back and truncating at nine decimals gives about
        /// 123.456789.
        /// </summary>
        private double RoundToSignificantDigits(double d, int digits)
        {
            if(d == 0)
                return 0;

            double scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(d))) + 1);
            return Math.Truncate(scale * Math.Round(d / scale, digits) * Math.Pow(10, 9))/Math.Pow(10, 9);
        }
    }
