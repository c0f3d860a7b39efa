using System.Management; // NuGet: System.Management
using System.Text.Json;
using BriroNia.Dynamics.BusinessCentral.Agent.Common;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Plugins.Printer;

/// <summary>
/// A plugin for retrieving the names of the printers and the properties of a printer.
/// </summary>
[AgentPlugin("printer/V1.0/list")]
public class EnumeratePrinterPlugin : IAgentPlugin
{
    [PluginMethod("GET")]
    public string GetPrinterNames()
    {
        // Printer names come from the local print service on port 7000, not from WMI.
        Uri uri            = new Uri("http://localhost:7000/printers/list");
        HttpClient client   = new HttpClient();

        HttpResponseMessage response = client.GetAsync(uri).Result;

        // A failed request returns an empty string, while a service with no printers returns "[]".
        if (!response.IsSuccessStatusCode) //error handling
        {
            return String.Empty;
        }
        

        // The body must be a JSON array of strings, or deserialization throws.
        var printerNames =JsonSerializer.Deserialize<List<string>>(response.Content.ReadAsStringAsync().Result);


        var jsonString       =  JsonSerializer.Serialize(printerNames);

        return jsonString;
    }

    [PluginMethod("GET")]
    public string GetPrinterProperties(string PrinterName)
    {
        var searcher = new ManagementObjectSearcher("Select * from Win32_Printer");
        foreach(var printer in searcher.Get())
        {
            foreach(var property in printer.Properties)
            {
                // The first printer whose Caption matches exactly, case included, is returned.
                if(property.Name ==  "Caption" && property.Value.ToString() == PrinterName)
                {
                    return JsonSerializer.Serialize(printer.Properties); 
                }
                

            }
            
        }
        return "";
    }
}
