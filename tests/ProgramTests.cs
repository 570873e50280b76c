/*
 * Runs the real program entry point against a scripted loopback HTTP server. Each test checks the
 * exit code, the logged output and how many requests reached the server; the server task records
 * the API key header of every request in _keys.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using calmeVan.Service.Services;
using Xunit;

namespace calmeVan.Service.Tests;

// Runs the program against a server on 127.0.0.1 that answers each request with the next reply:
// once the replies run out, requests get no answer.
public class ProgramTests
{
    private readonly List<string> _keys = new();

    private int Run(int timeoutSeconds, params string[] replies)
    {
        // Port 0 lets the system pick a free port, which is then passed to the program as ApiUrl.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            foreach (var reply in replies)
            {
                // Every reply closes its connection, so each request or retry arrives as a newly
                // accepted client.
                using var client = await listener.AcceptTcpClientAsync();
                var reader = new StreamReader(client.GetStream());
                for (var line = reader.ReadLine(); line != ""; line = reader.ReadLine())
                    if (line!.StartsWith("X-Api-Key: ")) _keys.Add(line[11..]);
                await client.GetStream().WriteAsync(System.Text.Encoding.ASCII.GetBytes(reply));
            }
        });
        // Command-line arguments in --Section:Key=value form override configuration, so the
        // program uses this server, key and timeout.
        string[] args = [$"--AppLockerSync:ApiUrl=http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/",
            "--AppLockerSync:ApiKey=clave", $"--AppLockerSync:TimeoutSeconds={timeoutSeconds}"];
        // Exceptions thrown by the program surface wrapped in TargetInvocationException.
        return (int)typeof(BlockedListClient).Assembly.EntryPoint!.Invoke(null, [args])!;
    }

    private static string Reply(int status, string body = "") =>
        $"HTTP/1.1 {status} X\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}";

    private static readonly string List = Reply(200, """{"blockedItems":[{"name":"uTorrent"},{"name":"Steam"}]}""");

    [Fact]
    public void ShowsEachBlockedItem()
    {
        var output = new StringWriter();
        Console.SetOut(output);
        Assert.Equal(0, Run(30, List));
        Assert.Equal(["clave"], _keys);
        Assert.Contains("Bloqueado: uTorrent", output.ToString());
        Assert.Contains("Bloqueado: Steam", output.ToString());
    }

    [Fact]
    public void RetriesNetworkErrors5xxAnd429After1And2And4Seconds()
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // The non-HTTP reply, the 503 and the 429 each trigger a retry. Waits of 1 + 2 + 4 = 7
        // seconds set the lower bound before the fourth request gets the list.
        Assert.Equal(0, Run(30, "no es HTTP\r\n\r\n", Reply(503), Reply(429), List));
        Assert.Equal(4, _keys.Count);
        Assert.InRange(clock.Elapsed.TotalSeconds, 7, 20);
    }

    [Fact]
    public void UnauthorizedStopsTheProgramWithoutRetry()
    {
        var error = Assert.Throws<TargetInvocationException>(() => Run(30, Reply(401), List));
        Assert.IsType<UnauthorizedAccessException>(error.InnerException);
        // Only one request arrives, so the queued list is never served.
        Assert.Single(_keys);
    }

    [Theory]
    [InlineData(404, "")]
    [InlineData(200, "no es json")]
    [InlineData(200, """{"blockedItems":null}""")]
    public void FailedAnswerGivesNoList(int status, string body)
    {
        Assert.Equal(1, Run(30, Reply(status, body)));
        Assert.Single(_keys);
    }

    [Fact]
    public void TimeoutGivesNoList()
    {
        // With no replies the request hangs until the 1-second timeout.
        Assert.Equal(1, Run(1));
    }
}
