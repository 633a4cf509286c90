/*
 * Plain data classes describing a protocol: name, manufacturer, optional timeout, package regex
 * and named values, each with its own regex and command strings. GetValues returns the value
 * names, or an empty array when Values is null.
 */
using System.Linq;

using Newtonsoft.Json;

public class ProtocolDefinition
{
    public string Name { get; set; }

    public string Manufacturer { get; set; }

    public int? Timeout { get; set; }

    public string PackageRegex { get; set; }

    public ValueDefintion[] Values { get; set; }

    public string[] GetValues()
    {
        if (Values != null)
            return Values.Select(v => v.Name).ToArray();

        return new string[] { };
    }

    public override string ToString()
    {
        return this.Manufacturer + " " + this.Name;
    }
}

public class ValueDefintion
{
    public string Name { get; set; }

    public string ValueRegex { get; set; }

    public string[] DoCommand { get; set; }
}
