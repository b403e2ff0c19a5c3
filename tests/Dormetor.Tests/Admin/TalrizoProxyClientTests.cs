/*
 * Checks TalrizoProxyClient against FakeProxy, a local HTTP listener. The tests cover the method
 * and path each call sends, how the route value is escaped, and how JSON answers are read. A JSON
 * null throws for the pricing snapshot but is returned as null for an EAIV submission. A failing
 * status becomes a TalrizoProxyException that carries the status, the raw body and a message. Each
 * test starts its own listener and disposes it. FakeProxy keeps only the last request, which is
 * enough because each test makes one call.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dormetor.Admin;
using Dormetor.Data.Talrizo;
using Xunit;

namespace Dormetor.Tests.Admin;

public class TalrizoProxyClientTests
{
    [Fact]
    public async Task PricingSnapshot_GetsTheEscapedRcnPath_AndReadsTheSnapshot()
    {
        using var proxy = new FakeProxy(200,
            """{"pricePromotions":[],"loyaltyFundAllowances":[],"skippedOperatingCompanies":[{"operatingCompany":"1077","reason":"no data"}]}""");

        // The trailing slash on the base URL still gives a single slash in the path. The space and
        // slash in "R 1/2" are sent as %20 and %2F, so the value stays one path segment.
        var snapshot = await new TalrizoProxyClient().GetPricingSnapshotAsync(proxy.BaseUrl + "/", "R 1/2");

        Assert.Equal("GET /api/pricing-snapshot/R%201%2F2", proxy.Request);
        Assert.Equal("1077", Assert.Single(snapshot.SkippedOperatingCompanies).OperatingCompany);
    }

    [Fact]
    public async Task PricingSnapshot_JsonNull_Throws()
    {
        // The body null is valid JSON but yields no snapshot object, and the client turns that
        // into InvalidOperationException.
        using var proxy = new FakeProxy(200, "null");

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => new TalrizoProxyClient().GetPricingSnapshotAsync(proxy.BaseUrl, "R1"));
    }

    [Fact]
    public async Task StoreProfile_AppendsTheProductCodeQuery()
    {
        using var proxy = new FakeProxy(200,
            """{"storeProfile":[{"storeNumber":"7","storeName":"Main St","address":"1 Main","city":"Town","state":"NC","zip":"27000"}]}""");

        var result = await new TalrizoProxyClient().GetStoreProfileAsync(proxy.BaseUrl, "R1");

        // The client adds the apiProductCode query itself; the test passes only the base URL and
        // R1.
        Assert.Equal("GET /api/store-profile/R1?apiProductCode=0001", proxy.Request);
        Assert.NotNull(result.StoreProfile);
        Assert.Single(result.StoreProfile);
    }

    /// <summary>
    /// "match" posts to the match route and "Off" to the choice route; in both cases a null body
    /// comes back as a null response.
    /// </summary>
    [Theory]
    [InlineData("match", "/api/eaiv/match/R1")]
    [InlineData("Off", "/api/eaiv/choice/R1")]
    public async Task Eaiv_PostsTheRecordToMatchOnlyForMatch_AndANullBodyIsReturned(string api, string path)
    {
        using var proxy = new FakeProxy(200, "null");
        var record = new TalrizoEaivRecordDto("S1", "Ann", "Lee",
            new TalrizoEaivAddressDto("1 Main", "", "Town", "NC", "27000"),
            "1980-01-02", "ann@example.com", "Y", "L-42");

        var response = await new TalrizoProxyClient().SubmitEaivRecordAsync(proxy.BaseUrl, "R1", api, record);

        Assert.Null(response);
        Assert.Equal("POST " + path, proxy.Request);
        // Only the record's last field is looked for, which is enough to show the record is
        // serialized into the POST body.
        Assert.Contains("\"L-42\"", proxy.RequestBody);
    }

    /// <summary>
    /// A non-empty body becomes the exception message. An empty body falls back to "Proxy returned
    /// 502.". ResponseBody keeps the raw body in both cases.
    /// </summary>
    [Theory]
    [InlineData("rcn not found", "rcn not found")]
    [InlineData("", "Proxy returned 502.")]
    public async Task FailingStatus_ThrowsTalrizoProxyException(string body, string message)
    {
        using var proxy = new FakeProxy(502, body);

        var ex = await Assert.ThrowsAsync<TalrizoProxyException>(
            () => new TalrizoProxyClient().GetPricingSnapshotAsync(proxy.BaseUrl, "R1"));

        Assert.Equal(502, ex.StatusCode);
        Assert.Equal(body, ex.ResponseBody);
        Assert.Equal(message, ex.Message);
    }

    /// <summary>
    /// An HTTP listener on a free loopback port that answers every request with one status and body
    /// and keeps the last request line and body.
    /// </summary>
    private sealed class FakeProxy : IDisposable
    {
        private readonly HttpListener _listener = new();

        public string BaseUrl { get; }
        public string? Request { get; private set; }
        public string RequestBody { get; private set; } = string.Empty;

        public FakeProxy(int status, string body)
        {
            // A TcpListener on port 0 lets the system pick a free loopback port. It is stopped
            // right away so HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            BaseUrl = $"http://127.0.0.1:{port}";
            // HttpListener requires each prefix to end with "/".
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            // The loop runs in the background, so the constructor returns once the listener has
            // started and the test's request is answered while the client awaits.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // Dispose closes the listener, which makes the pending GetContextAsync throw;
                    // the catch then ends the loop.
                    try { context = await _listener.GetContextAsync(); }
                    catch { return; }

                    // Both the body and the request line are recorded before the response is
                    // written, so they are set by the time the client's awaited call returns.
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        RequestBody = await reader.ReadToEndAsync();
                    }
                    Request = context.Request.HttpMethod + " " + context.Request.RawUrl;

                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    // The length is set before the first write because HttpListener sends the
                    // headers at that point.
                    context.Response.ContentLength64 = bytes.Length;
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
