using System.Net;
using System.Net.Sockets;
using System.Text;
using BelriFen;
using BelriFen.Model;

namespace BelriFen.Tests;

[Collection("MainForm")]
public class DataConnectorTests
{
    /// <summary>
    /// A server on a free loopback port that takes connections one after another and answers each
    /// request line with answer's text after its delay. Stop the listener to end it.
    /// </summary>
    internal static int Serve(Func<string, (int delayMs, string text)> answer, out TcpListener listener)
    {
        var l = listener = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                using var client = await l.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                string? line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    var (delayMs, text) = answer(line);
                    await Task.Delay(delayMs);
                    byte[] bytes = Encoding.ASCII.GetBytes(text);
                    await stream.WriteAsync(bytes, 0, bytes.Length);
                }
            }
        });
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    [Fact]
    public void RepliesAreReadWholeWhetherLateOrInOneRead()
    {
        int port = Serve(line => line.StartsWith("MENU: ")
            ? (0, "REQ1 1 STA1 EHZ XX -- 1.0 2.0 i4\nREQ1 2 STA2 EHZ XX -- 3.0 4.0 i4\n")
            : (400, "PONG " + line + "\n"), out var listener);
        var mainForm = new MainForm();
        DataConnector connector = mainForm.EarthwormDataSource;
        try
        {
            // On the pool: the form put a WinForms context on this thread that nothing pumps here.
            Task.Run(async () =>
            {
                Assert.True(await connector.ConnectToDataSource("127.0.0.1", port));

                // A reply that starts after 400 ms belongs to its own request, not to the next one.
                Assert.Equal("PONG 1\n", Encoding.ASCII.GetString(await connector.WriteGetResponse(Encoding.ASCII.GetBytes("1\n"), 2)));
                Assert.Equal("PONG 2\n", Encoding.ASCII.GetString(await connector.WriteGetResponse(Encoding.ASCII.GetBytes("2\n"), 2)));
                // Both menu lines arrive in one socket read.
                Assert.Equal(new[] { "REQ1 1 STA1 EHZ XX -- 1.0 2.0 i4", "REQ1 2 STA2 EHZ XX -- 3.0 4.0 i4" },
                             await connector.RequestAllMenuScnlLinesAsync("REQ1", 5000));
            }).GetAwaiter().GetResult();
        }
        finally
        {
            connector.DisconnectDataSource();
            listener.Stop();
        }
    }
}
