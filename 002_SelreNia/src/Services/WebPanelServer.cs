using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Media;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SelreNia.Models;
using ValsaRo.Manual;

namespace SelreNia.Services;

/// <summary>
/// The built-in web server (Kestrel): the control API, the JSON/XML dump, server-sent events, the
/// remote pages of <see cref="WebControlPanel"/> and the browser output at the base URL. The
/// callbacks are called on request threads; the main window marshals them to the UI thread.
/// </summary>
public sealed class WebPanelServer
{
    /// <summary>Held by CompositionRenderer.Render while it changes a canvas.</summary>
    public static readonly object ElementsRenderLock = new();

    /// <summary>
    /// The user manual's markdown beside the program; {{BASE_URL}} in it becomes the server's
    /// address.
    /// </summary>
    const string ManualFile = "VU_Titler_User_Manual.md";
    const string ManualTitle = "VU Titler User Manual";

    WebApplication? _app;
    /// <summary>One queue per open /events connection.</summary>
    readonly List<Channel<string>> _clients = new();
    /// <summary>Image bytes by element uid, replaced whole by BuildImageCache.</summary>
    Dictionary<int, (string Type, byte[] Data)> _images = new();
    byte[]? _slide;
    int _slideVersion, _slideFadeMs;

    public bool IsRunning => _app != null;
    /// <summary>The base URL, e.g. http://192.168.1.10:5005; null while stopped.</summary>
    public string? BoundAddress { get; private set; }

    public bool OutputEnabled { get; set; }
    public bool ShowElements { get; set; }
    public List<VisualElement>? Elements { get; set; }
    public int CompositionWidth { get; set; } = 1920;
    public int CompositionHeight { get; set; } = 1080;
    public string BackgroundColor { get; set; } = "#000000";
    /// <summary>"in" or "out"; "out" fades the elements out while they are still shown.</summary>
    public string AnimationDirection { get; set; } = "in";
    public bool ControlEnabled { get; set; }
    /// <summary>Null means /control needs no key.</summary>
    public string? ControlKey { get; set; }

    public Func<IReadOnlyList<InspectTemplate>>? InspectProvider { get; set; }
    public Func<IReadOnlyList<string>>? ScoreboardGroupNamesProvider { get; set; }
    /// <summary>(template, module, action, value) → result of the control command.</summary>
    public Func<string, string, string, string, Task<(bool ok, string? error)>>? ControlHandler { get; set; }

    /// <summary>Binds ip:port (0.0.0.0 = every adapter); throws when the address can't be bound.</summary>
    public void Start(string ip, int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Parse(ip), port));
        var app = builder.Build();
        app.MapGet("/", ctx => Write(ctx, "text/html", OutputPage));
        app.MapGet("/state", ctx => Write(ctx, "application/json", StateJson()));
        app.MapGet("/img/{uid:int}", (int uid) => _images.TryGetValue(uid, out var img)
            ? Results.Bytes(img.Data, img.Type) : Results.NotFound());
        app.MapGet("/slide", () => _slide is { } s ? Results.Bytes(s, "image/png") : Results.NotFound());
        app.MapGet("/events", ServeEvents);
        app.MapGet("/control", ServeControl);
        app.MapGet("/json", ctx => Write(ctx, "application/json", InspectRenderer.ToJson(Inspect())));
        app.MapGet("/xml", ctx => Write(ctx, "application/xml", InspectRenderer.ToXml(Inspect())));
        app.MapGet("/BasicScoreboard", ctx => WebControlPanel.ServeBasicScoreboard(ctx, this));
        app.MapGet("/BasicScoreboard/names", ctx => WebControlPanel.ServeBasicScoreboardNames(ctx, this));
        app.MapGet("/RemoteTemplates", ctx => WebControlPanel.ServeRemoteTemplates(ctx, this));
        app.MapGet("/RemoteTemplates/options", ctx => WebControlPanel.ServeRemoteTemplatesOptions(ctx, this));
        app.Start();
        _app = app;
        BoundAddress = $"http://{(ip == "0.0.0.0" ? GetDefaultAdapterIp() : ip)}:{port}";
    }

    public void Stop() => StopAsync().GetAwaiter().GetResult();

    public async Task StopAsync()
    {
        var app = _app;
        if (app == null) return;
        _app = null;
        BoundAddress = null;
        // Ending the event queues lets the open /events responses finish, so the stop is not held up.
        lock (_clients)
            foreach (var c in _clients) c.Writer.TryComplete();
        await app.StopAsync().ConfigureAwait(false);
        await app.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>Reads the images of the current Elements, so /img serves them without touching the UI.</summary>
    public void BuildImageCache()
    {
        var cache = new Dictionary<int, (string, byte[])>();
        foreach (var im in (Elements?.ToList() ?? new()).OfType<ImageElement>())
        {
            try
            {
                if (im.ImageBitmap != null)
                {
                    using var ms = new MemoryStream();
                    im.ImageBitmap.Save(ms, Avalonia.Media.Imaging.PngBitmapEncoderOptions.Default);
                    cache[im.Uid] = ("image/png", ms.ToArray());
                }
                else if (File.Exists(im.ImagePath))
                    cache[im.Uid] = (new FileExtensionContentTypeProvider().TryGetContentType(im.ImagePath, out var t)
                        ? t : "application/octet-stream", File.ReadAllBytes(im.ImagePath));
            }
            catch (Exception) { } // an unreadable image is left out and shows nothing
        }
        _images = cache;
    }

    /// <summary>
    /// Tells the output pages to fetch the state again. The page always gets the whole state and
    /// rebuilds only what changed, so an in-place update (includeElements) and a full one look alike.
    /// </summary>
    public void NotifyClients(bool includeElements = true) => Broadcast("state");
    public void NotifyClientsLayerRefresh(int layer) => Broadcast("layer:refresh:" + layer);
    public void NotifyClientsLayerRemove(int layer) => Broadcast("layer:remove:" + layer);
    public void NotifyClientsLayerAnim(int layer, bool animateIn) =>
        Broadcast($"layer:anim:{layer}:{(animateIn ? "in" : "out")}");
    public void BroadcastClockControl(string action, string moduleName) => Broadcast($"clock:{action}:{moduleName}");
    public void BroadcastTickerPending(int uid, string text) => Broadcast($"ticker:{uid}:{text}");

    /// <summary>
    /// base64 of a PNG; only the "Fade" transition fades, over fadeMs. Sent with the next
    /// NotifyClients.
    /// </summary>
    public void SetSlideImage(string base64, string transition, int fadeMs)
    {
        _slide = Convert.FromBase64String(base64);
        _slideFadeMs = transition == "Fade" ? fadeMs : 0;
        _slideVersion++;
    }

    public void ClearSlide() => ClearSlideWithFade(0);

    public void ClearSlideWithFade(int ms)
    {
        _slide = null;
        _slideFadeMs = ms;
    }

    public static string ManualHtml(string baseUrl)
    {
        var md = ManualService.ReadMarkdown(ManualFile);
        return md == null
            ? ManualRenderer.NotFoundPage(ManualFile, ManualTitle)
            : ManualRenderer.ToHtml(md.Replace("{{BASE_URL}}", baseUrl), ManualTitle);
    }

    /// <summary>The IPv4 addresses of the adapters that are up, loopback included.</summary>
    public static List<(string Name, string Ip)> GetNetworkAdapters()
    {
        var list = new List<(string Name, string Ip)>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            foreach (var a in ni.GetIPProperties().UnicastAddresses)
                if (a.Address.AddressFamily == AddressFamily.InterNetwork)
                    list.Add((ni.Name, a.Address.ToString()));
        }
        return list;
    }

    /// <summary>The IPv4 address of the first adapter with a gateway, else loopback.</summary>
    public static string GetDefaultAdapterIp()
    {
        var props = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .Select(n => n.GetIPProperties())
            .FirstOrDefault(p => p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork));
        return props?.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            ?.Address.ToString() ?? "127.0.0.1";
    }

    IReadOnlyList<InspectTemplate> Inspect() => InspectProvider?.Invoke() ?? new List<InspectTemplate>();

    static Task Write(HttpContext ctx, string type, string body)
    {
        ctx.Response.ContentType = type + ";charset=utf-8";
        ctx.Response.Headers.CacheControl = "no-cache,no-store";
        return ctx.Response.WriteAsync(body);
    }

    async Task ServeControl(HttpContext ctx)
    {
        var q = ctx.Request.Query;
        bool ok = false;
        string? error = null;
        if (!ControlEnabled || (ControlKey != null && q["key"] != ControlKey))
        {
            ctx.Response.StatusCode = 403;
            error = ControlEnabled ? "Invalid key" : "Control API is disabled";
        }
        else if (ControlHandler == null) error = "Not ready";
        else (ok, error) = await ControlHandler(q["template"].ToString(), q["module"].ToString(),
            q["action"].ToString(), q["value"].ToString()).ConfigureAwait(false);
        await Write(ctx, "application/json", Json(w =>
        {
            w.WriteBoolean("ok", ok);
            w.WriteString("error", error);
        })).ConfigureAwait(false);
    }

    async Task ServeEvents(HttpContext ctx)
    {
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
        var ch = Channel.CreateUnbounded<string>();
        lock (_clients) _clients.Add(ch);
        try
        {
            await ctx.Response.Body.FlushAsync(ctx.RequestAborted).ConfigureAwait(false);
            await foreach (var msg in ch.Reader.ReadAllAsync(ctx.RequestAborted).ConfigureAwait(false))
            {
                // A line break inside a message goes on as a further data line; the browser joins them with \n.
                await ctx.Response.WriteAsync("data: " + msg.Replace("\r", "").Replace("\n", "\ndata: ") + "\n\n",
                    ctx.RequestAborted).ConfigureAwait(false);
                await ctx.Response.Body.FlushAsync(ctx.RequestAborted).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { } // the browser went away
        finally
        {
            lock (_clients) _clients.Remove(ch);
        }
    }

    void Broadcast(string msg)
    {
        lock (_clients)
            foreach (var c in _clients) c.Writer.TryWrite(msg);
    }

    static string Json(Action<Utf8JsonWriter> body)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            body(w);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    static string Rgba(string? color)
    {
        var c = CompositionRenderer.ParseColor(color);
        return $"rgba({c.R},{c.G},{c.B},{(c.A / 255.0).ToString("0.###", CultureInfo.InvariantCulture)})";
    }

    /// <summary>A brush as CSS: a colour, or a linear/radial gradient of its stops.</summary>
    static string? Css(BrushInfo? b)
    {
        if (b == null) return null;
        if (b.Stops.Count == 0 || !(b.IsLinearGradient || b.IsRadialGradient)) return Rgba(b.Color);
        var stops = string.Join(",", b.Stops.Select(s =>
            Rgba(s.Color) + " " + (s.Position * 100).ToString("0.##", CultureInfo.InvariantCulture) + "%"));
        if (b.IsRadialGradient) return $"radial-gradient({stops})";
        var deg = Math.Atan2(b.EndPointX - b.StartPointX, b.StartPointY - b.EndPointY) * 180 / Math.PI;
        return $"linear-gradient({deg.ToString("0.#", CultureInfo.InvariantCulture)}deg,{stops})";
    }

    /// <summary>The output page's state, read live: size, background, slide and the shown elements.</summary>
    string StateJson() => Json(w =>
    {
        w.WriteBoolean("enabled", OutputEnabled);
        w.WriteBoolean("show", ShowElements);
        w.WriteString("dir", AnimationDirection);
        w.WriteNumber("w", CompositionWidth);
        w.WriteNumber("h", CompositionHeight);
        w.WriteString("bg", BackgroundColor);
        w.WriteNumber("slide", _slide == null ? 0 : _slideVersion);
        w.WriteNumber("slideFade", _slideFadeMs);
        w.WriteStartArray("elements");
        var list = Elements?.ToList() ?? new();
        // The first element is on top (CompositionRenderer counts ZIndex down), so it is written last.
        for (int i = list.Count - 1; i >= 0; i--)
        {
            var e = list[i];
            if (!e.IsVisible) continue;
            w.WriteStartObject();
            w.WriteNumber("uid", e.Uid);
            w.WriteNumber("layer", e.LayerId);
            w.WriteNumber("x", e.X);
            w.WriteNumber("y", e.Y);
            w.WriteNumber("w", e.Width);
            w.WriteNumber("h", e.Height);
            w.WriteNumber("rot", e.Rotation);
            switch (e)
            {
                case RectangleElement r:
                    w.WriteString("fill", Css(r.Fill));
                    w.WriteString("radius", FormattableString.Invariant(
                        $"{r.CornerRadiusTopLeft}px {r.CornerRadiusTopRight}px {r.CornerRadiusBottomRight}px {r.CornerRadiusBottomLeft}px"));
                    break;
                case EllipseElement el:
                    w.WriteString("fill", Css(el.Fill));
                    w.WriteString("radius", "50%");
                    break;
                case TriangleElement t:
                    w.WriteString("fill", Css(t.Fill));
                    w.WriteBoolean("tri", true);
                    break;
                case ImageElement im:
                    w.WriteBoolean("img", _images.ContainsKey(im.Uid));
                    break;
                case TextBlockElement tb:
                    var text = tb is ClockElement c ? ClockTextFormatter.FormatClockElementLive(c)
                        : tb is TickerElement tk ? tk.PendingText ?? tk.Text : tb.Text;
                    w.WriteString("text", tb.TextTransform == "Uppercase" ? text.ToUpperInvariant() : text);
                    w.WriteBoolean("clock", tb is ClockElement);
                    w.WriteString("fill", Css(tb.TextBoxBackground));
                    // Text takes a plain colour: a gradient's first stop.
                    w.WriteString("color", tb.Fill == null ? "#fff"
                        : Rgba(tb.Fill.Stops.FirstOrDefault()?.Color ?? tb.Fill.Color));
                    w.WriteString("font", tb.FontFamily);
                    w.WriteNumber("size", tb.FontSize);
                    w.WriteNumber("weight", Enum.TryParse<FontWeight>(tb.FontWeight, true, out var fw) ? (int)fw : 400);
                    w.WriteString("style", tb.FontStyle.ToLowerInvariant());
                    w.WriteString("align", tb.TextAlign.ToLowerInvariant());
                    break;
            }
            w.WriteEndObject();
        }
        w.WriteEndArray();
    });

    /// <summary>
    /// The browser output: the composition scaled to the window, following /events. The in/out
    /// direction and layer animations are plain fades; tickers and clocks are plain text, clocks
    /// re-read every second.
    /// </summary>
    const string OutputPage = @"<!DOCTYPE html><html><head><meta charset=""utf-8""><title>Output</title><style>
html,body{margin:0;height:100%;overflow:hidden;background:#000;}
#stage{position:absolute;left:0;top:0;transform-origin:0 0;overflow:hidden;visibility:hidden;}
#els,.slide{position:absolute;left:0;top:0;width:100%;height:100%;}
#els{opacity:0;transition:opacity .5s;}
.slide{object-fit:contain;opacity:0;}
.el{position:absolute;box-sizing:border-box;overflow:hidden;white-space:pre-wrap;object-fit:contain;transition:opacity .5s;}
</style></head><body><div id=""stage""><div id=""els""></div><img id=""s0"" class=""slide""><img id=""s1"" class=""slide""></div><script>
(function(){
  var stage=document.getElementById('stage'),els=document.getElementById('els');
  var imgs=[document.getElementById('s0'),document.getElementById('s1')],cur=0,slide=0,st=null,last='';
  function fit(){if(st)stage.style.transform='scale('+Math.min(innerWidth/st.w,innerHeight/st.h)+')';}
  function node(e){
    var d=document.createElement(e.img?'img':'div'),c=d.style;
    d.className='el';d.setAttribute('data-layer',e.layer);d.setAttribute('data-uid',e.uid);
    c.left=e.x+'px';c.top=e.y+'px';c.width=e.w+'px';c.height=e.h+'px';
    if(e.rot)c.transform='rotate('+e.rot+'deg)';
    if(e.fill)c.background=e.fill;
    if(e.radius)c.borderRadius=e.radius;
    if(e.tri)c.clipPath='polygon(50% 0,100% 100%,0 100%)';
    if(e.img)d.src='/img/'+e.uid;
    if(e.text!=null){d.textContent=e.text;c.color=e.color;c.fontFamily=e.font;c.fontSize=e.size+'px';
      c.fontWeight=e.weight;c.fontStyle=e.style;c.textAlign=e.align;}
    return d;
  }
  function draw(s){
    st=s;stage.style.width=s.w+'px';stage.style.height=s.h+'px';stage.style.background=s.bg;
    stage.style.visibility=s.enabled?'visible':'hidden';fit();
    var j=JSON.stringify(s.elements);
    if(j!==last){last=j;els.innerHTML='';s.elements.forEach(function(e){els.appendChild(node(e));});}
    els.style.opacity=s.show&&s.dir==='in'?1:0;
    if(s.slide!==slide){
      slide=s.slide;var t='opacity '+s.slideFade+'ms',old=imgs[cur];
      old.style.transition=t;old.style.opacity=0;
      if(slide){cur=1-cur;var nw=imgs[cur];nw.style.transition=t;nw.src='/slide?v='+slide;nw.style.opacity=1;}
    }
  }
  function load(){return fetch('/state').then(function(r){return r.json();}).then(draw).catch(function(){});}
  function layer(n){return els.querySelectorAll('[data-layer=""'+n+'""]');}
  function fadeLayer(n,on){
    if(on)load().then(function(){layer(n).forEach(function(d){d.style.opacity=0;d.offsetWidth;d.style.opacity=1;});});
    else{layer(n).forEach(function(d){d.style.opacity=0;});setTimeout(load,500);}
  }
  var es=new EventSource('/events');
  es.onopen=load;
  es.onmessage=function(ev){
    var p=(ev.data||'').split(':');
    if(p[0]==='ticker'){var d=els.querySelector('[data-uid=""'+p[1]+'""]');if(d)d.textContent=p.slice(2).join(':');}
    else if(p[0]==='layer'&&p[1]==='anim')fadeLayer(p[2],p[3]==='in');
    else load();
  };
  setInterval(function(){if(st&&st.enabled&&st.elements.some(function(e){return e.clock;}))load();},1000);
  addEventListener('resize',fit);
  load();
})();
</script></body></html>";
}
