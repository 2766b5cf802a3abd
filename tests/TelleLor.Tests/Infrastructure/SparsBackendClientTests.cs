using TelleLor.Infrastructure.Cosmetics;

namespace TelleLor.Tests.Infrastructure;

public sealed class SparsBackendClientTests : IDisposable
{
    private readonly HttpClient _http = new();

    public void Dispose() => _http.Dispose();

    [Fact]
    public async Task A_server_error_is_retried()
    {
        // Requests 1 and 2 get 501 and 502, and request 3 succeeds. Server errors are retried, for
        // three requests in total.
        using var server = new LoopbackServer((number, _, _) => number < 3
            ? (500 + number, "{}")
            : (200, "{\"cosmetics\":[{\"id\":\"cape-1\",\"type\":\"cape\",\"name\":\"Capa\"}],\"equipped\":[]}"));

        var sync = await new SparsBackendClient(_http, server.Address).GetSyncAsync("token", default);

        Assert.Equal("cape-1", sync.Cosmetics.Single().Id);
        Assert.Equal(3, server.Requests.Count);
    }

    [Fact]
    public async Task A_send_past_the_time_limit_is_retried()
    {
        using var http = new HttpClient(new AnsweringHandler(async (number, cancellationToken) =>
        {
            // The first send hangs until the client's time limit cancels it; the retry gets a
            // normal answer.
            if (number == 1) await Task.Delay(Timeout.Infinite, cancellationToken);
            return new HttpResponseMessage { Content = new StringContent("{\"cosmetics\":[],\"equipped\":[]}") };
        }));

        var sync = await new SparsBackendClient(http, new Uri("https://backend.test/")).GetSyncAsync("token", default);

        Assert.Empty(sync.Cosmetics);
    }

    [Fact]
    public async Task A_client_error_is_not_retried()
    {
        // A 4xx answer is sent once only. Its "code" field surfaces as SparsBackendException.Code.
        using var server = new LoopbackServer((_, _, _) => (401, "{\"code\":\"unauthorized\",\"message\":\"Sesión caducada.\"}"));

        var error = await Assert.ThrowsAsync<SparsBackendException>(() => new SparsBackendClient(_http, server.Address).GetSyncAsync("token", default));

        Assert.Equal("unauthorized", error.Code);
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task An_oversized_answer_is_refused()
    {
        // The answer is a JSON string of just over 2 MiB, which must be refused rather than read.
        using var server = new LoopbackServer((_, _, _) => (200, "\"" + new string('x', 2 * 1024 * 1024) + "\""));

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new SparsBackendClient(_http, server.Address).CreateDevelopmentSessionAsync(Guid.NewGuid(), "Steve", default));
    }

    [Fact]
    public void Plain_HTTP_is_refused_off_loopback()
    {
        Assert.Throws<ArgumentException>(() => new SparsBackendClient(_http, new Uri("http://backend.example.com/")));
    }
}
