/*
 * STAND-IN, not the Azure Relay client: a replacement of only the Microsoft.Azure.Relay members the
 * agent's dispatcher calls (the client package is not served here). In place of the relay service,
 * the listener serves the relayed HTTP calls itself on http://NAMESPACE/HYBRIDCONNECTION/ with
 * System.Net.HttpListener, for example sb://127.0.0.1:9350/hc -> http://127.0.0.1:9350/hc/.
 */
using System.Net;

namespace Microsoft.Azure.Relay;

public abstract class TokenProvider
{
    public static TokenProvider CreateSharedAccessSignatureTokenProvider(string keyName, string sharedAccessKey)
    {
        if (string.IsNullOrEmpty(keyName) || string.IsNullOrEmpty(sharedAccessKey))
            throw new ArgumentException("keyName and sharedAccessKey are required.");
        return new SharedAccessSignatureTokenProvider();
    }

    // Nothing signs here: the stand-in relay takes no token.
    sealed class SharedAccessSignatureTokenProvider : TokenProvider;
}

public class HybridConnectionListener(Uri address, TokenProvider tokenProvider)
{
    HttpListener? listener;

    public Uri Address { get; } = address;
    public TokenProvider TokenProvider { get; } = tokenProvider;
    public Action<RelayedHttpListenerContext>? RequestHandler { get; set; }
    /// <summary>
    /// This stub never raises Connecting, whereas the Azure listener raises it while reconnecting
    /// to the relay.
    /// </summary>
    public event EventHandler? Connecting;
    public event EventHandler? Online;
    public event EventHandler? Offline;

    public Task OpenAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        listener = new HttpListener();
        listener.Prefixes.Add("http://" + Address.Authority + Address.AbsolutePath.TrimEnd('/') + "/");
        listener.Start();
        _ = AcceptAsync(listener);
        // Online is raised as soon as the local HttpListener starts, since no relay connection is
        // made here.
        Online?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task CloseAsync(CancellationToken cancellationToken)
    {
        if (listener is { } open)
        {
            listener = null;
            open.Close();
            Offline?.Invoke(this, EventArgs.Empty);
        }
        return Task.CompletedTask;
    }

    async Task AcceptAsync(HttpListener open)
    {
        while (open.IsListening)
        {
            HttpListenerContext context;
            try { context = await open.GetContextAsync(); }
            catch (Exception) when (!open.IsListening) { return; }
            catch (HttpListenerException) { continue; }
            var relayed = new RelayedHttpListenerContext(context);
            // Without a handler, this stub answers 501 itself.
            if (RequestHandler is null) { relayed.Response.StatusCode = HttpStatusCode.NotImplemented; await relayed.Response.CloseAsync(); }
            else RequestHandler(relayed);
        }
    }
}

public sealed class RelayedHttpListenerContext
{
    internal RelayedHttpListenerContext(HttpListenerContext context)
    {
        Request = new RelayedHttpListenerRequest(context.Request);
        Response = new RelayedHttpListenerResponse(context.Response);
    }

    public RelayedHttpListenerRequest Request { get; }
    public RelayedHttpListenerResponse Response { get; }
}

public sealed class RelayedHttpListenerRequest
{
    internal RelayedHttpListenerRequest(HttpListenerRequest request)
    {
        Url = request.Url!;
        HttpMethod = request.HttpMethod;
        InputStream = request.InputStream;
    }

    public Uri Url { get; }
    public string HttpMethod { get; }
    public Stream InputStream { get; }
}

public sealed class RelayedHttpListenerResponse(HttpListenerResponse response)
{
    public HttpStatusCode StatusCode { get => (HttpStatusCode)response.StatusCode; set => response.StatusCode = (int)value; }
    public WebHeaderCollection Headers => response.Headers;
    public Stream OutputStream => response.OutputStream;

    public Task CloseAsync()
    {
        response.Close();
        return Task.CompletedTask;
    }
}
