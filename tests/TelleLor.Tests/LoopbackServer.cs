using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TelleLor.Tests;

/// <summary>
/// A small HTTP server on 127.0.0.1 for backend tests; it records each request and answers with
/// what the test's function returns for the request's number (1-based), path and body.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener;

    public LoopbackServer(Func<int, string, string, (int Status, string Body)> answer)
    {
        // The probed port can be taken before the listener binds it (tests run in parallel), so try another.
        while (true)
        {
            Address = FreeAddress();
            _listener = new HttpListener();
            _listener.Prefixes.Add(Address.ToString());
            try
            {
                _listener.Start();
                break;
            }
            catch (HttpListenerException)
            {
                _listener.Close();
            }
        }
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                int number;
                lock (Requests)
                {
                    Requests.Add((context.Request.Url!.AbsolutePath, body));
                    number = Requests.Count;
                }
                var (status, text) = answer(number, context.Request.Url!.AbsolutePath, body);
                var bytes = Encoding.UTF8.GetBytes(text);
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    public Uri Address { get; }

    public List<(string Path, string Body)> Requests { get; } = [];

    /// <summary>
    /// An address on a port nobody listens on, so a connection is refused.
    /// </summary>
    public static Uri FreeAddress()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new Uri($"http://127.0.0.1:{port}/");
    }

    public void Dispose() => _listener.Close();
}
