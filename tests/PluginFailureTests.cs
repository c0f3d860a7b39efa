/*
 * Checks how PluginFailure.Create turns an exception into an HTTP status, an error code, a message
 * and an error id, and checks the JSON error object that ToJson writes.
 */
using System.Reflection;
using System.Text.Json;
using BriroNia.Dynamics.BusinessCentral.Agent.Common;

namespace BusinessCentralAgent.Tests;

public class PluginFailureTests
{
    [Fact]
    public void ExceptionsMapToStatusCodeAndMessage()
    {
        // The TargetInvocationException and the AggregateException with a single inner exception
        // are unwrapped, so the ArgumentException decides the result: 400 with invalid_argument,
        // plus a 32-character error id.
        var argument = PluginFailure.Create(new TargetInvocationException(new AggregateException(new ArgumentException("x"))));
        Assert.Equal((400, "invalid_argument"), (argument.Status, argument.Code));
        Assert.Equal(32, argument.ErrorId.Length);

        var missing = PluginFailure.Create(new FileNotFoundException("gone", @"C:\agent\Plugins\Missing.dll"));
        Assert.Equal((500, "missing_file"), (missing.Status, missing.Code));
        Assert.Contains("Missing.dll.", missing.Message);
        Assert.Equal("assembly_load_failed", PluginFailure.Create(new FileLoadException("bad")).Code);
        Assert.Equal("missing_directory", PluginFailure.Create(new DirectoryNotFoundException()).Code);
        Assert.Equal(502, PluginFailure.Create(new AggregateException(new HttpRequestException())).Status);
        // With two inner exceptions the aggregate is not unwrapped, and the result falls back to
        // plugin_failed.
        Assert.Equal("plugin_failed", PluginFailure.Create(new AggregateException(new ArgumentException(), new ArgumentException())).Code);

        // A PluginOperationException keeps its own code, message and status through the
        // unwrapping.
        var own = PluginFailure.Create(new TargetInvocationException(new PluginOperationException("print_service_rejected", "abgewiesen", 502)));
        Assert.Equal((502, "print_service_rejected", "abgewiesen"), (own.Status, own.Code, own.Message));
        var error = JsonDocument.Parse(own.ToJson()).RootElement.GetProperty("error");
        // The error object holds exactly code, message and errorId, in that order.
        Assert.Equal(["code", "message", "errorId"], error.EnumerateObject().Select(property => property.Name));
        Assert.Equal(own.ErrorId, error.GetProperty("errorId").GetString());
    }
}
