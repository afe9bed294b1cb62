/*
 * Tests the web panel server end to end through HttpClient. It covers the control endpoint's
 * enable and key checks, the JSON and XML dumps, the event stream, the scoreboard and remote
 * pages, output state with images and slides, port conflicts and the manual page. Each test
 * instance starts its own server in the constructor and stops it in DisposeAsync. Handlers and
 * providers are plain properties, set before the requests that use them.
 */
using System.Net;
using System.Net.Sockets;
using SelreNia.Models;
using SelreNia.Services;
using ValsaRo.Manual;

namespace SelreNia.Tests;

/// <summary>Each test runs its own server on a free loopback port.</summary>
public sealed class WebPanelServerTests : IAsyncDisposable
{
    readonly WebPanelServer _server = new();
    readonly HttpClient _http;

    public WebPanelServerTests()
    {
        // Binding port 0 lets the OS choose a free port; the probe stops at once so the server can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server.Start("127.0.0.1", port);
        _http = new HttpClient { BaseAddress = new Uri(_server.BoundAddress!) };
    }

    public async ValueTask DisposeAsync()
    {
        _http.Dispose();
        await _server.StopAsync();
    }

    /// <summary>
    /// GetStringAsync throws on a non-success status, so any check made through this helper also
    /// asserts success.
    /// </summary>
    Task<string> Get(string url) => _http.GetStringAsync(url, TestContext.Current.CancellationToken);

    [Fact]
    public async Task Control_NeedsEnableAndKey_ThenReachesHandler()
    {
        var calls = new List<string>();
        _server.ControlHandler = (t, m, a, v) =>
        {
            calls.Add($"{t}|{m}|{a}|{v}");
            return Task.FromResult<(bool, string?)>(a == "settext" ? (true, null) : (false, "unknown action"));
        };
        var ct = TestContext.Current.CancellationToken;
        // With control disabled the request gets 403 and an ok:false body.
        var off = await _http.GetAsync("/control?action=settext", ct);
        Assert.Equal(HttpStatusCode.Forbidden, off.StatusCode);
        Assert.Contains("\"ok\":false", await off.Content.ReadAsStringAsync(ct));

        _server.ControlEnabled = true;
        _server.ControlKey = "k1";
        var noKey = await _http.GetAsync("/control?action=settext", ct);
        Assert.Equal(HttpStatusCode.Forbidden, noKey.StatusCode);
        // Neither refused request reached the handler.
        Assert.Empty(calls);

        // The %20 arrives decoded. The handler's pair is written as ok and error, and a null error
        // becomes JSON null.
        Assert.Equal("{\"ok\":true,\"error\":null}",
            await Get("/control?template=Lower%20third&module=Name&action=settext&value=Ann&key=k1"));
        Assert.Equal("{\"ok\":false,\"error\":\"unknown action\"}", await Get("/control?action=bogus&key=k1"));
        // Parameters left out of the URL show as empty in the recorded calls.
        Assert.Equal(new[] { "Lower third|Name|settext|Ann", "||bogus|" }, calls);
    }

    [Fact]
    public async Task JsonAndXml_DumpTheInspectProvider()
    {
        _server.InspectProvider = () => new List<InspectTemplate>
        {
            new() { Name = "Score", Visible = true, Elements = { new TextBlockElement { Name = "Home", Text = "3" } } }
        };
        var json = await Get("/json");
        Assert.Contains("\"name\": \"Score\"", json);
        Assert.Contains("\"name\": \"Home\"", json);
        Assert.Contains("<template name=\"Score\"", await Get("/xml"));
    }

    [Fact]
    public async Task Events_CarryClockBroadcast()
    {
        var ct = TestContext.Current.CancellationToken;
        // ResponseHeadersRead returns once headers arrive; reading the whole body would not finish
        // on an open event stream.
        using var res = await _http.GetAsync("/events", HttpCompletionOption.ResponseHeadersRead, ct);
        Assert.Equal("text/event-stream", res.Content.Headers.ContentType?.MediaType);
        using var reader = new StreamReader(await res.Content.ReadAsStreamAsync(ct));
        _server.BroadcastClockControl("start", "Game clock");
        Assert.Equal("data: clock:start:Game clock", await reader.ReadLineAsync(ct));
    }

    [Fact]
    public async Task ScoreboardAndRemoteTemplates_ServeTheirPages()
    {
        _server.ScoreboardGroupNamesProvider = () => new List<string> { "Home", "Away \"B\"" };
        Assert.Contains("<title>Basic Scoreboard</title>", await Get("/BasicScoreboard?key=k1"));
        // Quotes inside group names are escaped in the JSON.
        Assert.Equal("{\"groups\":[\"Home\",\"Away \\\"B\\\"\"]}", await Get("/BasicScoreboard/names"));

        _server.ControlEnabled = true;
        // Both the page and its options endpoint reflect ControlEnabled at request time.
        Assert.Contains("var controlApiEnabled=true", await Get("/RemoteTemplates"));
        Assert.StartsWith("{\"controlApiEnabled\":true,", await Get("/RemoteTemplates/options"));
    }

    [Fact]
    public async Task OutputPage_StateFollowsNotifyClients()
    {
        var ct = TestContext.Current.CancellationToken;
        Assert.Contains("new EventSource('/events')", await Get("/"));
        using var res = await _http.GetAsync("/events", HttpCompletionOption.ResponseHeadersRead, ct);
        using var reader = new StreamReader(await res.Content.ReadAsStreamAsync(ct));

        var top = new TextBlockElement { Text = "On air", X = 10, Y = 20, Width = 300, Height = 50, FontWeight = "Bold" };
        var box = new RectangleElement { Width = 100, Height = 40, Fill = new BrushInfo { Color = "#80FF0000" } };
        _server.OutputEnabled = true;
        _server.Elements = new List<VisualElement> { top, box, new TextBlockElement { Text = "hidden", IsVisible = false } };
        _server.ShowElements = true;
        _server.BackgroundColor = "#00FF00";
        _server.NotifyClients();
        // NotifyClients sends only a bare state signal; the content is read from /state, as the
        // next step does.
        Assert.Equal("data: state", await reader.ReadLineAsync(ct));

        var state = await Get("/state");
        // The fill #80FF0000 appears as rgba with alpha 0x80/255 = 128/255, rounded to 0.502.
        Assert.Contains("\"enabled\":true,\"show\":true,\"dir\":\"in\",\"w\":1920,\"h\":1080,\"bg\":\"#00FF00\"", state);
        // The first element is on top, so it comes last; hidden elements are left out.
        Assert.True(state.IndexOf("rgba(255,0,0,0.502)") < state.IndexOf("\"text\":\"On air\""));
        // Bold is written as the CSS weight 700.
        Assert.Contains("\"weight\":700", state);
        Assert.DoesNotContain("hidden", state);

        var png = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        File.WriteAllBytes(png, new byte[] { 9, 8, 7 });
        try
        {
            var img = new ImageElement { ImagePath = png };
            _server.Elements.Add(img);
            // The cache is rebuilt after adding the element, and this rebuild makes /state report
            // img:true and /img/{Uid} serve the file.
            _server.BuildImageCache();
            Assert.Contains("\"img\":true", await Get("/state"));
            var served = await _http.GetAsync($"/img/{img.Uid}", ct);
            Assert.Equal("image/png", served.Content.Headers.ContentType?.MediaType);
            Assert.Equal(new byte[] { 9, 8, 7 }, await served.Content.ReadAsByteArrayAsync(ct));
        }
        finally
        {
            File.Delete(png);
        }

        // The slide arrives as Base64, and /slide serves the decoded bytes.
        _server.SetSlideImage(Convert.ToBase64String(new byte[] { 1, 2, 3 }), "Fade", 1000);
        _server.NotifyClients(false);
        Assert.Contains("\"slide\":1,\"slideFade\":1000", await Get("/state"));
        Assert.Equal(new byte[] { 1, 2, 3 }, await _http.GetByteArrayAsync("/slide", ct));
        // Clearing resets slide to 0 and reports the clear's own fade of 500.
        _server.ClearSlideWithFade(500);
        Assert.Contains("\"slide\":0,\"slideFade\":500", await Get("/state"));
    }

    [Fact]
    public void Start_ThrowsWhenThePortIsTaken()
    {
        var other = new WebPanelServer();
        // This instance's server already holds the port, so binding fails with an IOException or
        // subclass, and the second server does not report running.
        Assert.ThrowsAny<IOException>(() => other.Start("127.0.0.1", _http.BaseAddress!.Port));
        Assert.False(other.IsRunning);
    }

    [Fact]
    public void ManualHtml_WithAndWithoutTheFile()
    {
        // The manual file is renamed to trigger the fallback text, then renamed back in finally so
        // later runs still find it.
        var file = Path.Combine(ManualService.ExeDirectory, "VU_Titler_User_Manual.md");
        var html = WebPanelServer.ManualHtml("http://10.0.0.5:5005");
        // Links in the manual page are built from the base URL passed in.
        Assert.Contains("<a href=\"http://10.0.0.5:5005/json\" target=\"_blank\">", html);
        File.Move(file, file + ".off");
        try
        {
            Assert.Contains("was not found next to the application", WebPanelServer.ManualHtml("http://10.0.0.5:5005"));
        }
        finally
        {
            File.Move(file + ".off", file);
        }
    }
}
