/*
 * Serves test files over HTTP from a temp folder. Put and PutJson write under Root/patch, and
 * ServeAsync maps each request path straight onto Root, so a request for /patch/a.bin returns
 * Root/patch/a.bin or a 404. The constructor starts the listener loop in the background, and it
 * runs until Dispose closes the listener.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace FreeJackLauncher.Tests;

/// <summary>
/// A static file server on 127.0.0.1 over a temp folder; Requests holds each path it was asked
/// for. BaseUrl has a path and no trailing slash, as a player's patch_url may.
/// </summary>
public sealed class PatchServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Root { get; } = Directory.CreateTempSubdirectory().FullName;
    public string BaseUrl { get; }
    public ConcurrentQueue<string> Requests { get; } = new();

    public PatchServer()
    {
        var port = FreePort();
        BaseUrl = $"http://127.0.0.1:{port}/patch";
        // The prefix is the port root rather than /patch, so a request that misses the /patch path
        // is still logged in Requests and answered with 404.
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        // The probe frees the port so that HttpListener can bind it next.
        probe.Stop();
        return port;
    }

    public static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>Serves data at BaseUrl + "/" + path.</summary>
    public void Put(string path, byte[] data)
    {
        var full = Path.Combine(Root, "patch", path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, data);
    }

    public void PutJson(string path, object value) => Put(path, JsonSerializer.SerializeToUtf8Bytes(value));

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Dispose closes the listener, which makes GetContextAsync throw and ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var path = ctx.Request.Url!.AbsolutePath.TrimStart('/');
            Requests.Enqueue(path);
            // The trimmed path keeps its leading "patch/" segment, so it lands where Put wrote the
            // file.
            var file = Path.Combine(Root, path);
            if (File.Exists(file))
            {
                var data = File.ReadAllBytes(file);
                ctx.Response.ContentLength64 = data.Length;
                await ctx.Response.OutputStream.WriteAsync(data);
            }
            else ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>Keeps every report, in order, on the reporting thread.</summary>
public sealed class ProgressLog<T> : IProgress<T>
{
    public List<T> Items { get; } = new();
    /// <summary>
    /// The lock lets Report calls from several threads add to the list at once.
    /// </summary>
    public void Report(T value) { lock (Items) Items.Add(value); }
}
