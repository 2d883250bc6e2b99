/*
 * Drives a real headless Chromium against a loopback HttpListener to check the H2Client adapters
 * that wrap Puppeteer requests and responses. The listener records each request it receives in
 * LastSeen, so the override tests can see what the browser actually sent. Open makes a new page
 * and intercepts its requests. It passes only the navigation request to the test and returns the
 * wrapped navigation response. One fixture is shared by the whole class, whose tests xUnit runs
 * one after another, so LastSeen reflects the latest Open.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using H2Client.Adapters;
using H2Client.Interfaces;
using H2Client.Models;
using PuppeteerSharp;
using Xunit;
using ResponseData = H2Client.Interfaces.ResponseData;

/// <summary>One Chromium and one 127.0.0.1 listener that answers with what it received.</summary>
public sealed class BrowserFixture : IAsyncLifetime
{
    public IBrowser Browser = null!;
    public string Root = null!;
    public string LastSeen = "";
    readonly HttpListener server = new();

    public async Task InitializeAsync()
    {
        // Binding port 0 lets the OS pick a free port, and the probe is stopped at once so
        // HttpListener can take that port for Root.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        Root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/"; probe.Stop();
        server.Prefixes.Add(Root); server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                var request = context.Request; var response = context.Response;
                // Method, path, body and x-h2 header are joined by spaces, so an empty body and a
                // missing header leave two trailing spaces, as in "GET /page  ".
                LastSeen = $"{request.HttpMethod} {request.Url!.AbsolutePath} {new StreamReader(request.InputStream).ReadToEnd()} {request.Headers["x-h2"]}";
                var body = request.Url.AbsolutePath == "/json" ? "{\"count\":2}" : "hello";
                // The cookie value holds its own equals sign, and the cookie tests expect it to
                // come through parsing as "a=b".
                if (request.Url.AbsolutePath == "/cookie") response.AppendHeader("Set-Cookie", "session=a=b; Path=/");
                await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body)); response.Close();
            }
        });
        Browser = await Puppeteer.LaunchAsync(new LaunchOptions
        {
            ExecutablePath = "/usr/bin/chromium", Headless = true,
            UserDataDir = Directory.CreateTempSubdirectory("h2tests-").FullName,
            Args = ["--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking"]
        });
    }

    /// <summary>Opens path with every request settled by settle (continued unchanged by default).</summary>
    public async Task<PuppeteerResponseAdapter> Open(string path, Func<PuppeteerRequestAdapter, Task>? settle = null)
    {
        var page = await Browser.NewPageAsync();
        // With interception on, every request must be continued, aborted or answered, or the page
        // never finishes loading.
        await page.SetRequestInterceptionAsync(true);
        page.Request += async (_, e) =>
        {
            var request = new PuppeteerRequestAdapter(e.Request);
            // Only the navigation request reaches settle, and any other request is continued
            // unchanged.
            if (request.IsNavigationRequest && settle != null) await settle(request); else await request.ContinueAsync();
        };
        return new PuppeteerResponseAdapter((await page.GoToAsync(Root + path))!);
    }

    public async Task DisposeAsync() { await Browser.CloseAsync(); server.Stop(); }
}

public class H2ClientTests(BrowserFixture host) : IClassFixture<BrowserFixture>
{
    [Fact]
    public async Task ReadsTheInterceptedRequest()
    {
        H2Request? seen = null;
        await host.Open("page", async request => { seen = request.ToH2Request(); await request.ContinueAsync(); });
        Assert.Equal((host.Root + "page", "GET", "Document", true), (seen!.Url, seen.Method, seen.ResourceType, seen.IsNavigationRequest));
        Assert.NotEmpty(seen.Headers);
    }

    [Fact]
    public async Task AbortedRequest_FailsToLoad()
    {
        // Aborting the navigation makes GoToAsync throw, and Chromium reports the generic
        // net::ERR_FAILED.
        var failure = await Assert.ThrowsAsync<NavigationException>(() => host.Open("page", request => request.AbortAsync()));
        Assert.Contains("net::ERR_FAILED", failure.Message);
    }

    [Fact]
    public async Task ContinueWithOverrides_ReachesTheServer_AndUnknownMethodsGoAsGet()
    {
        // The lowercase method is expected to arrive as POST, and the copied headers plus x-h2
        // show up in LastSeen.
        await host.Open("page", request => request.ContinueAsync(new ContinueRequestOverrides {
            Url = host.Root + "echo", Method = "post", PostData = "a=1",
            Headers = new Dictionary<string, string>(request.Headers) { ["x-h2"] = "yes" } }));
        Assert.Equal("POST /echo a=1 yes", host.LastSeen);
        // TRACE is expected to reach the listener as a plain GET with no body and no x-h2 header.
        await host.Open("page", request => request.ContinueAsync(new ContinueRequestOverrides { Method = "TRACE" }));
        Assert.Equal("GET /page  ", host.LastSeen);
    }

    [Fact]
    public async Task Respond_SendsBytesAsTheyAre_AndTextAsPlain()
    {
        var bytes = await host.Open("page", request => request.RespondAsync(new ResponseData { ContentType = "image/png", BodyBytes = [0, 255, 128, 65] }));
        Assert.Equal(new byte[] { 0, 255, 128, 65 }, await bytes.BufferAsync());
        var text = await host.Open("page", request => request.RespondAsync(new ResponseData {
            Status = 201, Body = "made", Headers = new() { ["x-h2"] = "yes" } }));
        // With Body text and no ContentType, the response is expected to carry text/plain.
        Assert.Equal((201, "text/plain", "yes", "made"), (text.StatusCode, text.ContentType, text.Headers["x-h2"], await text.TextAsync()));
    }

    [Fact]
    public async Task ReadsTheResponse_AndParsesItsCookie()
    {
        var response = await host.Open("cookie");
        Assert.True(response.Ok && response.IsCompleted && !response.FromCache && !response.FromServiceWorker);
        Assert.Equal((HttpStatusCode.OK, "OK", "HTTP/2.0"), (response.Status, response.StatusText, response.Protocol));
        Assert.Equal(host.Root + "cookie", response.Request!.Url);
        // The value is split at its first equals sign, and the Path attribute is dropped.
        Assert.Equal(new Dictionary<string, string> { ["session"] = "a=b" }, response.Cookies);
    }

    [Fact]
    public async Task ReadsTheBodyOnce_AndJsonDefaultsOnText()
    {
        var json = await host.Open("json");
        // Content stays empty until TextAsync has read the body. A second BufferAsync returns the
        // same array, so the body is read only once.
        Assert.Equal("", json.Content);
        Assert.Equal("{\"count\":2}", await json.TextAsync());
        Assert.Equal("{\"count\":2}", json.Content);
        Assert.Same(await json.BufferAsync(), await json.BufferAsync());
        Assert.Equal(2, (await json.JsonAsync<Dictionary<string, int>>())!["count"]);
        // A body that is not JSON, such as "hello", yields null from JsonAsync instead of an
        // exception.
        Assert.Null(await (await host.Open("page")).JsonAsync<Dictionary<string, int>>());
    }

    [Fact]
    public async Task ToH2Response_HoldsHeaderListsAndBody()
    {
        var model = await (await host.Open("cookie")).ToH2ResponseAsync();
        var json = JsonSerializer.Serialize(model);
        // Header names are keyed in lowercase, and the raw Set-Cookie line is kept whole with its
        // attributes.
        Assert.Equal(["session=a=b; Path=/"], model.HeadersMultiValue["set-cookie"]);
        Assert.Equal("hello", JsonSerializer.Deserialize<H2Response>(json)!.Body);
    }

    [Fact]
    public void BrowserType_RoundTripsAsItsDescription_AndRefusesUnknownNames()
    {
        Assert.Equal("\"safari_ios_18_5\"", JsonSerializer.Serialize(BrowserType.SafariIos185));
        Assert.Equal(BrowserType.Chrome133Psk, JsonSerializer.Deserialize<BrowserType>("\"chrome_133_PSK\""));
        // A name outside the enum's descriptions is refused with a JsonException rather than
        // mapped to a default.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<BrowserType>("\"chrome_999\""));
    }
}
