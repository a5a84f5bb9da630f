using System.Net;
using System.Net.Sockets;
using CalbeRen.ApiServer;
using Microsoft.AspNetCore.Builder;

namespace CalbeRen.Tests;

// Runs the stand-in backend (stubs/ApiServer) in-process on a free loopback port. It can be stopped and
// started again on the same port; accounts and sessions survive that, as they would at the real service.
public sealed class ApiServerFixture : IAsyncLifetime, IAsyncDisposable
{
    readonly Backend _backend;
    WebApplication? _app;

    public ApiServerFixture() : this(60, 50) { }

    ApiServerFixture(int tokenMinutes, int freeTransforms)
    {
        _backend = new Backend(tokenMinutes, freeTransforms);
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://{IPAddress.Loopback}:{((IPEndPoint)probe.LocalEndpoint).Port}";
    }

    public string BaseUrl { get; }

    public static async Task<ApiServerFixture> StartNewAsync(int tokenMinutes = 60, int freeTransforms = 50)
    {
        var server = new ApiServerFixture(tokenMinutes, freeTransforms);
        await server.StartAsync();
        return server;
    }

    public async Task StartAsync() => _app ??= await _backend.StartAsync(BaseUrl);

    public async Task StopAsync()
    {
        if (_app == null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }

    // A silent 16 kHz mono 16-bit WAV of the given length, as the recorder writes it; returns its path.
    public static string WriteWav(double seconds)
    {
        var path = Path.Combine(Path.GetTempPath(), $"calberen-test-{Guid.NewGuid():N}.wav");
        var data = (int)Math.Round(seconds * 16000) * 2;
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + data); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(data); w.Write(new byte[data]);
        return path;
    }

    Task IAsyncLifetime.InitializeAsync() => StartAsync();
    Task IAsyncLifetime.DisposeAsync() => StopAsync();
    async ValueTask IAsyncDisposable.DisposeAsync() => await StopAsync();
}
