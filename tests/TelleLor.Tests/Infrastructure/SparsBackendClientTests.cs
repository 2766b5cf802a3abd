using System.Net;
using System.Net.Sockets;
using System.Text;
using TelleLor.Infrastructure.Cosmetics;

namespace TelleLor.Tests.Infrastructure;

public sealed class SparsBackendClientTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly HttpClient _http = new();
    private readonly Uri _address;
    private int _requests;

    public SparsBackendClientTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(_address.ToString());
        _listener.Start();
    }

    public void Dispose()
    {
        _listener.Close();
        _http.Dispose();
    }

    /// <summary>
    /// Answers each request with the next (status, body) pair; the last pair repeats.
    /// </summary>
    private void Serve(params (int Status, string Body)[] answers) => _ = Task.Run(async () =>
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            var (status, body) = answers[Math.Min(Interlocked.Increment(ref _requests) - 1, answers.Length - 1)];
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    });

    [Fact]
    public async Task A_server_error_is_retried()
    {
        Serve((503, "{}"), (500, "{}"), (200, "{\"cosmetics\":[{\"id\":\"cape-1\",\"type\":\"cape\",\"name\":\"Capa\"}],\"equipped\":[]}"));

        var sync = await new SparsBackendClient(_http, _address).GetSyncAsync("token", default);

        Assert.Equal("cape-1", sync.Cosmetics.Single().Id);
        Assert.Equal(3, _requests);
    }

    [Fact]
    public async Task A_client_error_is_not_retried()
    {
        Serve((401, "{\"code\":\"unauthorized\",\"message\":\"Sesión caducada.\"}"));

        var error = await Assert.ThrowsAsync<SparsBackendException>(() => new SparsBackendClient(_http, _address).GetSyncAsync("token", default));

        Assert.Equal("unauthorized", error.Code);
        Assert.Equal(1, _requests);
    }

    [Fact]
    public async Task An_oversized_answer_is_refused()
    {
        Serve((200, "\"" + new string('x', 2 * 1024 * 1024) + "\""));

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new SparsBackendClient(_http, _address).CreateDevelopmentSessionAsync(Guid.NewGuid(), "Steve", default));
    }

    [Fact]
    public void Plain_HTTP_is_refused_off_loopback()
    {
        Assert.Throws<ArgumentException>(() => new SparsBackendClient(_http, new Uri("http://backend.example.com/")));
    }
}
