/*
 * Exercises TobaccoCatalogClient.LookupAsync against a real HttpListener on a loopback port, so
 * the request path and JSON body it sends can be inspected. Serve starts listening before it
 * returns, and the test awaits the served task after the client call to collect what arrived. A
 * failed response and a missing base URL both give an empty result rather than an exception.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dormetor.Data.TobaccoCatalog;
using Xunit;

namespace Dormetor.Tests.Data;

public class TobaccoCatalogClientTests
{
    [Fact]
    public async Task LookupAsync_PostsTheCodes_AndReturnsTheEntriesFound()
    {
        const string answer = """[{"upc":"000000000017","manufacturer":"PM USA","brand":"Red","description":"Red 100s","category":"CIG","unitOfMeasure":"Carton"}]""";
        var (baseUrl, served) = Serve(200, answer);

        var entries = (await new TobaccoCatalogClient().LookupAsync(baseUrl + "/", new[] { "000000000017", "99" })).ToList();

        // Awaiting the served task yields the path and raw body the listener saw; the body carries
        // both codes, including the one the answer has no entry for.
        var (path, body) = await served;
        Assert.Equal("/api/tobacco-catalog/lookup", path);
        Assert.Equal("""{"upcs":["000000000017","99"]}""", body);
        Assert.Equal(new TobaccoCatalogCacheEntry("000000000017", "PM USA", "Red", "Red 100s", "CIG", "Carton"), Assert.Single(entries));
    }

    [Fact]
    public async Task LookupAsync_ReturnsNothing_WhenTheCatalogFailsOrHasNoUrl()
    {
        var (baseUrl, served) = Serve(500, "down");

        // The 500 answer is read and dropped, leaving an empty sequence; the served task is then
        // awaited so the listener finishes and is disposed.
        Assert.Empty(await new TobaccoCatalogClient().LookupAsync(baseUrl, new[] { "17" }));
        await served;
        Assert.Empty(await new TobaccoCatalogClient().LookupAsync(null, new[] { "17" }));
    }

    /// <summary>Answers one request on a free loopback port and hands back its path and body.</summary>
    private static (string BaseUrl, Task<(string Path, string Body)> Served) Serve(int status, string body)
    {
        // Binding to port 0 lets the OS pick a free port; the probe is stopped at once so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var baseUrl = $"http://127.0.0.1:{port}";
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl + "/");
        listener.Start();
        // The single request is served on a background task so the caller can run the client
        // meanwhile; the listener is disposed once the response is sent.
        return (baseUrl, Task.Run(async () =>
        {
            using (listener)
            {
                var context = await listener.GetContextAsync();
                var received = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                context.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
                return (context.Request.Url!.AbsolutePath, received);
            }
        }));
    }
}
