/*
 * STAND-IN for WMI, used off Windows where System.Management only throws
 * PlatformNotSupportedException. Only the members EnumeratePrinterPlugin calls. It answers
 * "Select * from Win32_Printer" with one object per printer of the print service on
 * localhost:7000 (the print-service stand-in here), the address the printer plugins name.
 */
using System.Collections;
using System.Net.Http.Json;
using System.Text.RegularExpressions;

namespace System.Management;

/// <summary>
/// In this stub, a query other than "select * from Win32_Printer" throws ManagementException. WMI
/// also answers other WQL classes and where clauses.
/// </summary>
public class ManagementObjectSearcher(string queryString) : IDisposable
{
    public void Dispose() { }

    public ManagementObjectCollection Get()
    {
        var match = Regex.Match(queryString, @"^\s*select\s+\*\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);
        if (!match.Success || !match.Groups[1].Value.Equals("Win32_Printer", StringComparison.OrdinalIgnoreCase))
            throw new ManagementException("Invalid query: " + queryString);
        using var client = new HttpClient();
        var names = client.GetFromJsonAsync<List<string>>("http://localhost:7000/printers/list").GetAwaiter().GetResult() ?? [];
        // Each printer here carries only these six properties, with the same Local, Shared and
        // PrinterStatus values. A real Win32_Printer instance has many more properties and reports
        // its own values.
        return new(names.Select(name => new ManagementObject(new()
        {
            ["Caption"] = name,
            ["Name"] = name,
            ["DeviceID"] = name,
            ["Local"] = true,
            ["Shared"] = false,
            ["PrinterStatus"] = (ushort)3,
        })).ToList());
    }
}

public class ManagementException(string message) : SystemException(message);

public class ManagementObjectCollection(List<ManagementObject> objects) : IEnumerable, IDisposable
{
    public void Dispose() { }
    public IEnumerator GetEnumerator() => objects.GetEnumerator();
}

public class ManagementBaseObject(Dictionary<string, object> values) : IDisposable
{
    public void Dispose() { }
    public PropertyDataCollection Properties { get; } = new(values.Select(value => new PropertyData(value.Key, value.Value)).ToList());
}

public class ManagementObject(Dictionary<string, object> values) : ManagementBaseObject(values);

public class PropertyDataCollection(List<PropertyData> properties) : IEnumerable<PropertyData>
{
    public IEnumerator<PropertyData> GetEnumerator() => properties.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class PropertyData(string name, object value)
{
    public string Name { get; } = name;
    public object Value { get; } = value;
}
