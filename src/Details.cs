using System.Collections.Generic;
using System.Globalization;
using System.Linq;

public class Details
{
    private Dictionary<string, string> detailsDict;

    public Details(params string[] data)
    {
        detailsDict = new Dictionary<string, string>();
        for (int i = 0; i < data.Length; i++)
        {
            string[] splittedString = data[i].Split(new[] { '=' }, 2);
            string key = splittedString[0];
            string value = splittedString.Length > 1 ? splittedString[1] : string.Empty;

            detailsDict[key] = value;
        }
    }
    
    public string DetailsToString()
    {
        // If the element value is a number, it will be send like that parsed to float
        // If the element value is a string, it will be send with quotes
        return string.Join(",", detailsDict
               .Select(kvp => float.TryParse(kvp.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float number)
                   ? string.Format(CultureInfo.InvariantCulture, "{0}={1}", kvp.Key, number) : $"{kvp.Key}=\"{kvp.Value}\""));
    }
}
