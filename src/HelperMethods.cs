/*
 * Converts a recorded value string into literal text for generated C#, Python, Java or Robot test
 * code. Each converter first escapes backslashes and newlines, then checks special words, JSON
 * objects or arrays, and numbers, and falls back to quoted string handling. The Robot converter
 * builds on the Python one, and all of them share isValidJson for JSON detection.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text.RegularExpressions;

public static class HelperMethods
{
    /// <summary>
    /// The result is placed inside a C# string literal that callers pass to JToken.Parse, so it
    /// must escape once for C# and still be JSON once unescaped.
    /// </summary>
    public static string ParseValueToCSHARP(string value, out bool isString, out bool isNull)
    {
        isString = false;
        isNull = false;
        value = value.Replace("\\", "\\\\");
        value = value.Replace("\n", "\\n");
        if (value.Equals("null"))
        {
            isNull = true;
            return value;
        }
        if (value.Equals("True") || value.Equals("False"))
        {
            return value.ToLowerInvariant();
        }
        if (isValidJson(value))
        {
            value = value.Replace("\"", "\\\"");
            return value;
        }
        if (float.TryParse(value, out _) || int.TryParse(value, out _) || bool.TryParse(value, out _) || double.TryParse(value, out _) || byte.TryParse(value, out _) || short.TryParse(value, out _) || long.TryParse(value, out _))
        {
            return value;
        }
        // Plain text becomes a JSON string inside the C# literal: a"b returns \"a\\\"b\", which
        // the generated literal turns into the JSON "a\"b". Backslashes are doubled a second time
        // here for the same two levels.
        value = value.Replace("\\", "\\\\");
        value = value.Replace("\"", "\\\\\\\"");
        value = "\\\"" + value + "\\\"";
        isString = true;
        return value;
    }

    public static string ParseValueToPython(string value)
    {

        value = value.Replace("\\", "\\\\");
        value = value.Replace("\n", "\\n");
        if (value.Equals("null"))
        {
            return "None";
        }
        // Scientific notation switches to Python's lowercase exponent, so 1E+10 becomes 1e+10.
        if (float.TryParse(value, out _) && value.Contains("E"))
        {
            return value.Replace("E", "e");
        }
        if (value.Equals("true"))
        {
            return "True";
        }
        if (value.Equals("false"))
        {
            return "False";
        }

        if (isValidJson(value))
        {
            // JSON's null, true and false become Python's; the same words inside strings stay as they are.
            value = Regex.Replace(value, @"""(?:[^""\\]|\\\\(?:\\\\|.))*""|\b(?:null|true|false)\b",
                match => match.Value == "null" ? "None" : match.Value == "true" ? "True" : match.Value == "false" ? "False" : match.Value);
            // The JSON text is escaped for a double-quoted Python string, and spaces are added
            // after a single-quoted key's colon, after a comma before a single quote and between
            // adjacent objects.
            return value.Replace("\"", "\\\"").Replace("\\\'", "\\\"").Replace("\':", "\': ").Replace(",\'", ", \'").Replace("},{", "}, {");
        }
        return value.Replace("\"", "\\\"");
    }

    public static string ParseValueToJava(string value, out bool isJsonArray, out bool isNull)
    {
        isJsonArray = false;
        isNull = false;
        value = value.Replace("\\", "\\\\");
        value = value.Replace("\n", "\\n");
        // A valid JSON object or array becomes a Java JsonParser.parseString call with its quotes
        // escaped; every other result is a quoted Java string literal.
        if (isValidJson(value))
        {
            value = value.Replace("\"", "\\\"");
            return "JsonParser.parseString(\"" + value + "\")";
        }
        // Text starting with [ that failed JSON validation still sets isJsonArray, and processing
        // continues to the checks below.
        if (value.StartsWith("["))
        {
            isJsonArray = true;
        }
        if (value.Equals("True"))
        {
            return "\"true\"";
        }
        if (value.Equals("False"))
        {
            return "\"false\"";
        }
        if (value.Equals("null"))
        {
            isNull = true;
            return "\"null\"";
        }

        if (float.TryParse(value, out _) || int.TryParse(value, out _) || bool.TryParse(value, out _) || double.TryParse(value, out _) || byte.TryParse(value, out _) || short.TryParse(value, out _) || long.TryParse(value, out _))
        {
            return "\"" + value + "\"";
        }

        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    public static string ParseValueToRobot(string value)
    {
        value = ParseValueToPython(value);
        // Runs of whitespace collapse to one space because Robot Framework treats two or more
        // spaces as a cell separator.
        value = Regex.Replace(value, @"\s+", " ");
        if (value.Equals("None"))
        {
            return "${None}";
        }
        return value;
    }

    private static bool isValidJson(string strInput)
    {
        // Blank input, scalars such as 5 or "text", and anything JToken.Parse rejects all return
        // false.
        if (string.IsNullOrWhiteSpace(strInput)) { return false; }
        strInput = strInput.Trim();
        if ((strInput.StartsWith("{") && strInput.EndsWith("}")) || //For object
            (strInput.StartsWith("[") && strInput.EndsWith("]"))) //For array
        {
            try
            {
                JToken.Parse(strInput);
                return true;
            }
            //Exception in parsing json
            catch (JsonReaderException)
            {
                return false;
            }
            //Some other exception
            catch (Exception)
            {
                return false;
            }
        }
        else
        {
            return false;
        }
    }
}
