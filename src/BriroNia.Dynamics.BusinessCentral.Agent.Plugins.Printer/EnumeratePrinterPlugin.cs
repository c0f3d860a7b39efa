/*
 * Answers two GET requests about local printers. Printer names come from the print service on
 * localhost port 7000 and are returned as a JSON array. One printer's properties are looked up
 * through WMI.
 */
using BriroNia.Dynamics.BusinessCentral.Agent.Common;
using System.Collections.Generic;
using System.Management;
using System.Net.Http;
using System.Text.Json;

namespace BriroNia.Dynamics.BusinessCentral.Agent.Plugins.Printer;

/// <summary>
/// A plugin to enumerate the installed printer names
/// </summary>
[AgentPlugin("printer/V1.0/list")]
public class EnumeratePrinterPlugin : IAgentPlugin
{
    /// <summary>
    /// Returns the printer names reported by the local print service
    /// </summary>
    [PluginMethod("GET")]
    public string GetPrinterNames()
    {
        var printerListUrl = new System.Uri($"http://localhost:7000/printers/list");
        using var client = new HttpClient();
        // This blocks on the request, and a refused connection throws here instead of reaching the
        // status check.
        using var response = client.GetAsync(printerListUrl).Result;  // Get the response synchronously

        if (response.IsSuccessStatusCode) // Check if the response is successful
        {
            var content = response.Content.ReadAsStringAsync().Result;
            // Going through List<string> means the body must be a JSON array of strings or
            // deserialization throws; for example ["A","B"] is returned unchanged.
            return JsonSerializer.Serialize(JsonSerializer.Deserialize<List<string>>(content)); // Serialize the list of printer names
        }

        return string.Empty;
    }


    [PluginMethod("GET")]
    public string GetPrinterProperties(string PrinterName)
    {
        using ManagementObjectSearcher searcher = new("Select * from Win32_Printer");
        using var printers = searcher.Get();

        foreach (ManagementObject printer in printers)
        {
            using var current = printer;
            // get the properties
            PropertyDataCollection properties = printer.Properties;

            foreach (PropertyData property in properties)
            {
                if (property.Name == "Caption" && property.Value.ToString() == PrinterName )
                    return JsonSerializer.Serialize(properties);
            }
        }
        // An empty result here means no printer's Caption equalled PrinterName; the comparison is
        // exact and case-sensitive.
        return "";
    }
}
