/*
 * Example host for H2Client: serves a few paths on 127.0.0.1, drives Debian's Chromium through
 * PuppeteerSharp with request interception on, and settles every request through the adapters.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using H2Client.Adapters;
using H2Client.Interfaces;
using H2Client.Models;
using PuppeteerSharp;
using ResponseData = H2Client.Interfaces.ResponseData;

// Binding port 0 lets the OS pick a free loopback port; the probe is stopped once the port is
// read, so the HttpListener below can take that port.
var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
var root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/"; probe.Stop();
using var server = new HttpListener(); server.Prefixes.Add(root); server.Start();
// Background loop that answers every request with its method, path and query, body and x-example
// header, so the printed responses show what the interception changed.
_ = Task.Run(async () =>
{
    while (server.IsListening)
    {
        var context = await server.GetContextAsync();
        var request = context.Request; var response = context.Response;
        var body = $"{request.HttpMethod} {request.Url!.PathAndQuery} {new StreamReader(request.InputStream).ReadToEnd()} x-example={request.Headers["x-example"]}";
        if (request.Url.AbsolutePath == "/cookie") response.AppendHeader("Set-Cookie", "session=abc123; Path=/");
        // /data.json swaps the echo for a JSON body, so JsonAsync below has something it can
        // parse.
        if (request.Url.AbsolutePath == "/data.json") { response.ContentType = "application/json"; body = "{\"name\":\"h2\",\"count\":2}"; }
        await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body)); response.Close();
    }
});

await using var browser = await Puppeteer.LaunchAsync(new LaunchOptions
{
    ExecutablePath = "/usr/bin/chromium", Headless = true,
    UserDataDir = Directory.CreateTempSubdirectory("h2client-").FullName,
    Args = ["--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking"]
});
await using var page = await browser.NewPageAsync();
// With interception on, each request waits until the handler below aborts, continues or responds
// to it, so every path must end in one of these calls.
await page.SetRequestInterceptionAsync(true);
page.Request += async (_, e) =>
{
    var request = new PuppeteerRequestAdapter(e.Request);
    Console.WriteLine($"request: {JsonSerializer.Serialize(request.ToH2Request())}");
    // /blocked is aborted, which makes its navigation fail and lands in the catch below; /rewrite
    // reaches /echo as a POST instead; /bytes is answered with four bytes that never reach the
    // server; any other path continues unchanged.
    switch (new Uri(request.Url).AbsolutePath)
    {
        case "/blocked": await request.AbortAsync(); break;
        case "/rewrite":
            await request.ContinueAsync(new ContinueRequestOverrides
            {
                Url = root + "echo", Method = "post", PostData = "changed=1",
                Headers = new Dictionary<string, string>(request.Headers) { ["x-example"] = "override" }
            });
            break;
        case "/bytes": await request.RespondAsync(new ResponseData { ContentType = "image/png", BodyBytes = [0, 255, 128, 65] }); break;
        default: await request.ContinueAsync(); break;
    }
};

foreach (var path in new[] { "cookie", "data.json", "rewrite", "bytes", "blocked" })
{
    Console.WriteLine($"== {path}");
    try
    {
        // GoToAsync can give a null response; the null-forgiving operator assumes every navigation
        // here gets one.
        var response = new PuppeteerResponseAdapter((await page.GoToAsync(root + path))!);
        Console.WriteLine($"response: {JsonSerializer.Serialize(await response.ToH2ResponseAsync())}");
        Console.WriteLine($"cookies: {JsonSerializer.Serialize(response.Cookies)}");
        Console.WriteLine($"bytes: {Convert.ToHexString(await response.BufferAsync())}");
        Console.WriteLine($"json: {JsonSerializer.Serialize(await response.JsonAsync<JsonElement?>())}");
    }
    catch (NavigationException e) { Console.WriteLine($"failed: {e.Message}"); }
}

// Round-trips one BrowserType value through JSON and prints both the serialized text and the value
// read back from it.
var browserType = JsonSerializer.Serialize(BrowserType.SafariIos185);
Console.WriteLine($"browser type: {browserType} -> {JsonSerializer.Deserialize<BrowserType>(browserType)}");
