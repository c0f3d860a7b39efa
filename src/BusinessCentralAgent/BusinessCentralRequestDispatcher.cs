/*
 * Loads the plugins of a folder through System.Composition and calls them by path: the plugin's
 * root path, a slash and the name of one of its [PluginMethod] methods with a matching HTTP method.
 * Parameters come from the query string by name (a Stream parameter takes the body). The same
 * handler serves the local test host and the requests relayed through the hybrid connection.
 */
using System.Composition;
using System.Composition.Hosting;
using System.ComponentModel;
using System.Net;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using System.Text;
using System.Text.Json;
using System.Web;
using BriroNia.Dynamics.BusinessCentral.Agent.Common;
using BriroNia.Dynamics.BusinessCentral.Agent.Logger;
using Microsoft.Azure.Relay;

namespace BriroNia.Dynamics.BusinessCentral.Agent.RequestDispatcher;

/// <summary>
/// Metadata view that System.Composition fills for each exported plugin. LoadPlugins trims the
/// slashes from RootPath, and the local handler compares request paths with it case-insensitively.
/// </summary>
public sealed class PluginMetadata
{
    public string RootPath { get; set; } = "";
}

public static class BusinessCentralRequestDispatcher
{
    /// <summary>
    /// Loads the plugins once and returns a closure that serves every later call. The closure
    /// splits the trimmed path at its last slash, so "BcAdmin/V1.0/app/Publish" gives the root
    /// "BcAdmin/V1.0/app" and the method "Publish". A path without a slash gives an empty root.
    /// When no plugin or method matches, it throws KeyNotFoundException, which Answer turns into
    /// 404.
    /// </summary>
    public static Func<string, string, string, Stream, string> CreateLocalHandler(string pluginFolder, ILogger logger)
    {
        var plugins = LoadPlugins(Path.GetFullPath(pluginFolder), logger);
        return (path, httpMethod, queryString, body) =>
        {
            var trimmed = path.Trim('/');
            var separator = trimmed.LastIndexOf('/');
            var rootPath = separator < 0 ? "" : trimmed[..separator];
            var methodName = trimmed[(separator + 1)..];
            // FirstOrDefault on the tuple list yields a default tuple whose Plugin is null when no
            // root matches, so plugin stays null. With duplicate roots, the first loaded wins, and
            // files load in sorted order.
            var plugin = plugins.FirstOrDefault(candidate => string.Equals(candidate.RootPath, rootPath, StringComparison.OrdinalIgnoreCase)).Plugin;
            // Both the name and the HTTP method of the [PluginMethod] attribute must match, so a
            // known method called with another verb also ends in 404. A public method without the
            // attribute has a null HttpMethod and never matches a request's method.
            var method = plugin?.GetType().GetMethods().FirstOrDefault(candidate => candidate.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(candidate.GetCustomAttribute<PluginMethodAttribute>()?.HttpMethod, httpMethod, StringComparison.OrdinalIgnoreCase));
            if (method is null)
            {
                logger.LogWarning(LogId.PluginMethodNotFound, "Kein Plugin-Aufruf fuer " + httpMethod + " " + path + ".");
                throw new KeyNotFoundException(path);
            }
            // url.Query keeps its leading "?", which ParseQueryString skips. The values come back
            // URL-decoded, so AppPath=%2Fapps gives "/apps".
            var query = HttpUtility.ParseQueryString(queryString);
            var arguments = method.GetParameters().Select(parameter => Argument(parameter, query, body)).ToArray();
            var result = method.Invoke(plugin, arguments);
            // A void method answers an empty body and a string result is sent unchanged. Any other
            // value is serialized to JSON, so a bool true becomes "true" and a null result becomes
            // "null".
            return method.ReturnType == typeof(void) ? "" : result as string ?? JsonSerializer.Serialize(result);
        };
    }

    /// <summary>
    /// Plugins are loaded before the listener opens, so no relayed call arrives before the handler
    /// exists. ready runs only after OpenAsync has returned. The method then blocks until the token
    /// is cancelled.
    /// </summary>
    public static async Task StartAsync(string relayNamespace, string hybridConnectionName, string keyName, string sharedAccessKey,
        string pluginFolder, ILogger logger, CancellationToken token, Action ready)
    {
        logger.LogInformation(LogId.AgentStartup, "Agent startet: " + relayNamespace + "/" + hybridConnectionName + ", Plugins " + pluginFolder + ".");
        var handler = CreateLocalHandler(pluginFolder, logger);
        var listener = new HybridConnectionListener(new Uri("sb://" + relayNamespace + "/" + hybridConnectionName),
            TokenProvider.CreateSharedAccessSignatureTokenProvider(keyName, sharedAccessKey));
        listener.Connecting += (_, _) => logger.LogWarning(LogId.AgentConnectionLost, "Verbindung zum Relay wird aufgebaut.");
        listener.Offline += (_, _) => logger.LogWarning(LogId.AgentConnectionLost, "Relay-Verbindung getrennt.");
        listener.Online += (_, _) => logger.LogInformation(LogId.AgentConnectionEstablished, "Relay-Verbindung hergestellt.");
        // The returned task is discarded, so requests are answered concurrently and the plugin
        // instances are shared between them.
        listener.RequestHandler = context => _ = Answer(context, hybridConnectionName, handler, logger);
        await listener.OpenAsync(token);
        try
        {
            ready();
            // Only a cancellation of this token is swallowed by the filter below. The finally
            // closes the listener with CancellationToken.None so that closing cannot itself be cut
            // short.
            await Task.Delay(Timeout.Infinite, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        finally
        {
            await listener.CloseAsync(CancellationToken.None);
        }
    }

    static async Task Answer(RelayedHttpListenerContext context, string hybridConnectionName, Func<string, string, string, Stream, string> handler, ILogger logger)
    {
        var url = context.Request.Url;
        logger.LogInformation(LogId.AgentIncomingRequest, context.Request.HttpMethod + " " + url.AbsolutePath);
        // Strips the hybrid connection name from the front of the path, so
        // "/hc/BcAdmin/V1.0/app/Sync" becomes "BcAdmin/V1.0/app/Sync". A path without that prefix
        // is passed on whole.
        var prefix = "/" + hybridConnectionName.Trim('/') + "/";
        var path = url.AbsolutePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? url.AbsolutePath[prefix.Length..] : url.AbsolutePath;
        string body;
        try
        {
            // The body is buffered so the plugin gets a seekable stream. Position is reset to 0
            // after the copy, or the plugin would read nothing.
            using var upload = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(upload);
            upload.Position = 0;
            // Only the path is unescaped here; the raw query is decoded later by ParseQueryString.
            body = handler(Uri.UnescapeDataString(path), context.Request.HttpMethod, url.Query, upload);
            context.Response.StatusCode = HttpStatusCode.OK;
            logger.LogInformation(LogId.AgentDataProcessed, "Beantwortet: " + path);
        }
        catch (KeyNotFoundException)
        {
            // Only the dispatcher's own KeyNotFoundException reaches this catch as such, because
            // MethodInfo.Invoke wraps a plugin's exceptions in TargetInvocationException.
            context.Response.StatusCode = HttpStatusCode.NotFound;
            body = "";
        }
        catch (Exception exception)
        {
            // The same errorId goes into the JSON reply and the error.log entry, so a caller's
            // error can be found in the log.
            var failure = PluginFailure.Create(exception);
            logger.LogError(LogId.AgentDataProcessingError, "Plugin-Aufruf fehlgeschlagen: " + path + ", errorId=" + failure.ErrorId);
            logger.LogException(new Exception("Plugin errorId=" + failure.ErrorId, exception));
            context.Response.StatusCode = (HttpStatusCode)failure.Status;
            body = failure.ToJson();
        }
        try
        {
            // The Content-Type is application/json even for a plain string from a plugin or the
            // empty 404 body. A failure while sending, for instance after the caller has gone, is
            // only logged.
            context.Response.Headers["Content-Type"] = "application/json";
            var bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            await context.Response.CloseAsync();
        }
        catch (Exception exception)
        {
            logger.LogError(LogId.AgentConnectionLost, "Antwort konnte nicht gesendet werden: " + exception.Message);
        }
    }

    static object? Argument(ParameterInfo parameter, System.Collections.Specialized.NameValueCollection query, Stream body)
    {
        // Every Stream parameter receives the same buffered body.
        if (parameter.ParameterType == typeof(Stream)) return body;
        // The collection looks names up case-insensitively. An absent key gives null and throws;
        // "x=" gives an empty string, which goes on to the converter.
        var value = query[parameter.Name] ?? throw new ArgumentException("Parameter " + parameter.Name + " fehlt.", parameter.Name);
        try
        {
            // The invariant culture makes parsing independent of the machine's locale. A failed
            // conversion is rethrown as ArgumentException carrying the parameter name, the same
            // type as a missing parameter.
            return TypeDescriptor.GetConverter(parameter.ParameterType).ConvertFromInvariantString(value);
        }
        catch (Exception exception)
        {
            throw new ArgumentException("Parameter " + parameter.Name + " ist ungueltig.", parameter.Name, exception);
        }
    }

    /// <summary>
    /// Each call adds another Resolving handler to the default context. The files are sorted so
    /// that load order, and with it the winner among duplicate roots, does not depend on directory
    /// enumeration.
    /// </summary>
    static List<(string RootPath, IAgentPlugin Plugin)> LoadPlugins(string pluginFolder, ILogger logger)
    {
        // Dependencies of a plugin that the agent does not carry itself come from the plugin folder.
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            // Resolving fires only for names the default context cannot find itself. Returning
            // null lets that load fail.
            var candidate = Path.Combine(pluginFolder, name.Name + ".dll");
            return File.Exists(candidate) ? context.LoadFromAssemblyPath(candidate) : null;
        };
        var contract = typeof(IAgentPlugin).Assembly.GetName().Name;
        var plugins = new List<(string, IAgentPlugin)>();
        foreach (var file in Directory.GetFiles(pluginFolder, "*.dll").Order())
        {
            try
            {
                // Files that do not reference the contract assembly are skipped without being
                // loaded. A file that is no PE image, such as a text file named Broken.dll, throws
                // while its headers are read and is logged as PluginLoadError below.
                if (PluginAssemblyName(file, contract) is not { } name) continue;
                // An assembly with the same identity that is already loaded is reused, since
                // loading it a second time into the default context would fail.
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(loaded => AssemblyName.ReferenceMatchesDefinition(loaded.GetName(), name))
                    ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(file);
                using var container = new ContainerConfiguration().WithAssembly(assembly).CreateContainer();
                foreach (var export in container.GetExports<Lazy<IAgentPlugin, PluginMetadata>>())
                {
                    // Exports added before a later failure in the same file stay in the list.
                    plugins.Add((export.Metadata.RootPath.Trim('/'), export.Value));
                    logger.LogInformation(LogId.PluginLoad, "Plugin geladen: " + export.Metadata.RootPath + " (" + Path.GetFileName(file) + ").");
                }
            }
            catch (Exception exception)
            {
                logger.LogError(LogId.PluginLoadError, "Plugin konnte nicht geladen werden: " + Path.GetFileName(file) + Environment.NewLine + ExceptionDiagnostics.Describe(exception));
            }
        }
        return plugins;
    }

    /// <summary>The assembly's name when it references the plugin contract's assembly, read from its metadata without loading it.</summary>
    static AssemblyName? PluginAssemblyName(string file, string? contractAssembly)
    {
        // PEReader owns the file stream and closes it when disposed.
        using var pe = new PEReader(File.OpenRead(file));
        if (!pe.HasMetadata) return null;
        var metadata = pe.GetMetadataReader();
        // Only the simple name of a reference is compared, so any version of the contract assembly
        // counts.
        return metadata.IsAssembly && metadata.AssemblyReferences.Any(handle => metadata.GetString(metadata.GetAssemblyReference(handle).Name) == contractAssembly)
            ? metadata.GetAssemblyDefinition().GetAssemblyName()
            : null;
    }
}
