/*
 * WPF one-way converter that turns bound values into display text. Doubles print in the invariant
 * culture, with ".0" added to whole values. Strings are split into spaced words by
 * FormatCamelCase, which uses isNumber to find where digit runs start. Other values pass through
 * unchanged, and ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace eddySetup;

public class Utilities : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // First check specific data types
        if (value is double val)
        {
            // Whole doubles gain a ".0" suffix, so 3 shows as "3.0" and 2.5 stays "2.5", in any
            // culture.
            return (val.ToString(CultureInfo.InvariantCulture) ?? "").Contains('.') ? val.ToString(CultureInfo.InvariantCulture) ?? "" : val.ToString(CultureInfo.InvariantCulture) + ".0";
        }

        if (value == (object)"")
        {
            return "";
        }

        // Catch-all for strings
        if (value is string text)
        {
            return FormatCamelCase(text);
        }

        // Otherwise do nothing (otherwise we throw an error when we click Edit)
        return value;

    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Splits on underscores. The first token becomes spaced words, and the second, if any, is
    /// appended in brackets; later tokens are dropped. A space goes before a capital unless another
    /// capital follows and no digit precedes it, and before the first digit of each run. So
    /// "maxSpeed_mm" gives "Max Speed [mm]" and "axis2Home" gives "Axis 2 Home". The first token
    /// must be non-empty, since its first character is read unchecked.
    /// </summary>
    public static string FormatCamelCase(string name)
    {
        var tokens = name.Split("_");
        var resultStr = "";
        var trailingStr = "";
        // Split always returns at least one token, so this path simply takes the whole name.
        if (tokens.Count() <= 1)
        {
            if (tokens.Count() == 1)
            {
                resultStr = tokens[0];
            }
        }
        else { resultStr = tokens[0]; trailingStr = tokens[1]; }

        // Add leading word
        var result = resultStr[0].ToString().ToUpper();

        for (var i = 1; i < resultStr.Length; i++)
        {
            var letter = resultStr[i];
            // If it's a capital letter and the next character is another capital, leave it as-is
            if (letter >= 'A' && letter <= 'Z')
            {
                if (i+1 < resultStr.Length)
                {
                    if (resultStr[(i) + 1] >= 'A' && resultStr[(i) + 1] <= 'Z')
                    {
                        if (i > 0 && isNumber(resultStr[(i) - 1]))
                        {
                            result += " " + letter;
                        }
                        else
                            result += letter;
                    }
                    else { result += " " + letter; }
                }
                else { result += " " + letter;  }

            }
            // Else if not capital letter
            else
            {
                // Only a digit that follows a non-digit gets a space, so "12" stays together.
                if (isNumber(letter))
                {
                    if (i > 0)
                    {
                        if (!isNumber(resultStr[(i) - 1]))
                        {
                            result += " " + letter;
                        }

                        else { result += letter; }
                    }

                }
                else { result += letter; }
            }
        }

        if (trailingStr == "")
        {
            return result;
        }
        else return result + " [" + trailingStr + "]";
    }

    /// <summary>
    /// Only ASCII 0–9 count, so other Unicode digits are treated as ordinary letters.
    /// </summary>
    public static bool isNumber(char c)
    {
        return c >= '0' && c <= '9';
    }
}
