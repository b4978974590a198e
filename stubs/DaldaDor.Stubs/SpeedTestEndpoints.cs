// Stand-ins for the speed-test servers (Cloudflare-style, M-Lab NDT7 and Ookla-style) on this
// machine: each moves real bytes, so a speed test runs end to end over loopback.
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json;

namespace DaldaDor.Stubs;

internal static class SpeedTestEndpoints
{
    private const string Ndt7SubProtocol = "net.measurementlab.ndt.v7";
    private static readonly byte[] Zeros = new byte[64 * 1024];
    private static readonly TimeSpan MeasurementInterval = TimeSpan.FromMilliseconds(250);

    public static void Map(WebApplication app, TimeSpan ndt7Length)
    {
        // Cloudflare-style: the latency probe, N bytes down, any body up.
        app.MapMethods("/", ["GET", "HEAD"], () => Results.Ok());
        app.MapGet("/__down", (HttpContext c, long bytes) => bytes < 0
            ? Task.FromResult(Results.BadRequest())
            : SendZerosAsync(c, bytes, "application/octet-stream"));
        app.MapPost("/__up", async (HttpRequest request) =>
        {
            await CountBodyAsync(request);
            return Results.Ok();
        });

        // Ookla-style: a server list pointing here, random{N}x{N}.jpg of N*N bytes, upload.php, latency.txt.
        app.MapGet("/ookla/servers", (HttpRequest request) => new[]
        {
            new
            {
                Id = "1",
                Host = request.Host.Value,
                Url = StubServer.Origin(request) + "/ookla/upload.php",
                Name = "Loopback",
                Sponsor = "DaldaDor stand-in",
                Country = "Local",
                Lat = 0.0,
                Lon = 0.0,
            },
        });
        app.MapGet("/ookla/random{n:int}x{m:int}.jpg", (HttpContext c, int n, int m) => n == m && n is >= 100 and <= 8000
            ? SendZerosAsync(c, (long)n * n, "image/jpeg")
            : Task.FromResult(Results.NotFound()));
        app.MapPost("/ookla/upload.php", async (HttpRequest request) => $"size={await CountBodyAsync(request)}");
        app.MapGet("/ookla/latency.txt", () => "test=test");

        // M-Lab NDT7: the locate answer names this server's WebSockets under the keys the client looks up.
        app.MapGet("/v2/nearest/ndt/ndt7", (HttpRequest request) =>
        {
            // The socket URLs carry no access_token query, unlike M-Lab's Locate v2 answer, whose
            // NDT7 URLs each include one.
            var ws = (request.IsHttps ? "wss://" : "ws://") + request.Host + "/ndt/v7/";
            return new
            {
                Results = new[]
                {
                    new
                    {
                        Machine = request.Host.Value,
                        Location = new { City = "Loopback", Country = "Local" },
                        Urls = new Dictionary<string, string>
                        {
                            ["wss:///ndt/v7/download"] = ws + "download",
                            ["wss:///ndt/v7/upload"] = ws + "upload",
                        },
                    },
                },
            };
        });
        // A test here lasts ndt7Length, which is 3 s unless Ndt7Seconds is set, while an M-Lab
        // NDT7 server ends a test after about 10 s.
        app.Map("/ndt/v7/download", c => Ndt7Async(c, download: true, ndt7Length));
        app.Map("/ndt/v7/upload", c => Ndt7Async(c, download: false, ndt7Length));
    }

    private static async Task<IResult> SendZerosAsync(HttpContext c, long count, string contentType)
    {
        c.Response.ContentType = contentType;
        c.Response.ContentLength = count;
        for (var left = count; left > 0; left -= Zeros.Length)
        {
            await c.Response.Body.WriteAsync(Zeros.AsMemory(0, (int)Math.Min(Zeros.Length, left)), c.RequestAborted);
        }
        return Results.Empty;
    }

    private static async Task<long> CountBodyAsync(HttpRequest request)
    {
        var buffer = new byte[64 * 1024];
        long total = 0;
        int read;
        while ((read = await request.Body.ReadAsync(buffer, request.HttpContext.RequestAborted)) > 0)
        {
            total += read;
        }
        return total;
    }

    /// <summary>
    /// One NDT7 test: download sends binary messages, upload reads them; both send a text
    /// measurement message every 250 ms, and the server closes the socket once the length is up.
    /// </summary>
    private static async Task Ndt7Async(HttpContext c, bool download, TimeSpan length)
    {
        if (!c.WebSockets.IsWebSocketRequest || !c.WebSockets.WebSocketRequestedProtocols.Contains(Ndt7SubProtocol))
        {
            c.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        using var socket = await c.WebSockets.AcceptWebSocketAsync(Ndt7SubProtocol);
        var start = Stopwatch.GetTimestamp();
        long bytes = 0;
        // Reads until the client's close: upload messages are counted, and a download client sends none.
        var receiving = Task.Run(async () =>
        {
            var buffer = new byte[64 * 1024];
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer.AsMemory(), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    Interlocked.Add(ref bytes, result.Count);
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException) { }
        });
        try
        {
            var nextMeasurement = TimeSpan.Zero;
            while (Stopwatch.GetElapsedTime(start) < length && !receiving.IsCompleted)
            {
                if (Stopwatch.GetElapsedTime(start) >= nextMeasurement)
                {
                    // Each message has only AppInfo, Origin and Test, while a real NDT7 server's
                    // measurements can also carry ConnectionInfo, TCPInfo and BBRInfo.
                    var measurement = JsonSerializer.SerializeToUtf8Bytes(new
                    {
                        AppInfo = new
                        {
                            ElapsedTime = (long)Stopwatch.GetElapsedTime(start).TotalMicroseconds,
                            NumBytes = Interlocked.Read(ref bytes),
                        },
                        Origin = "server",
                        Test = download ? "download" : "upload",
                    });
                    await socket.SendAsync(measurement, WebSocketMessageType.Text, true, c.RequestAborted);
                    nextMeasurement += MeasurementInterval;
                }
                if (download)
                {
                    await socket.SendAsync(Zeros, WebSocketMessageType.Binary, true, c.RequestAborted);
                    Interlocked.Add(ref bytes, Zeros.Length);
                }
                else
                {
                    await Task.WhenAny(receiving, Task.Delay(MeasurementInterval));
                }
            }
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "test complete", c.RequestAborted);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException)
        {
            // The client went away early.
        }
        // Gives the client a moment to answer the close, then drops the connection.
        if (await Task.WhenAny(receiving, Task.Delay(TimeSpan.FromSeconds(2))) != receiving)
        {
            socket.Abort();
        }
        await receiving;
    }
}
