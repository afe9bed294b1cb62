/*
 * Builds two self-contained HTML control pages as strings, plus the small JSON endpoints their
 * scripts poll. The scoreboard page shows four group cards from settings and sends reset, increase
 * and decrease commands to /control, refreshing the card names every two seconds. The templates
 * page is served with an empty grid; its script polls /json and the options endpoint every three
 * seconds and rebuilds the cards each time. It also keeps a client-side clock model, fed by those
 * polls and by "clock:" messages from /events, and sends play, stop and clock commands to
 * /control. Settings are reloaded through AppSettings.Load on each request, and the pages forward
 * their own "key" query value on every control call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using SelreNia.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace SelreNia.Services;

/// <summary>Embedded HTML control panels served by <see cref="WebPanelServer"/>.</summary>
public static class WebControlPanel
{
    /// <summary>
    /// The no-cache headers make every load render fresh, so the page always reflects the current
    /// group names and the ControlEnabled flag.
    /// </summary>
    public static async Task ServeBasicScoreboard(HttpContext ctx, WebPanelServer server)
    {
        ctx.Response.ContentType = "text/html;charset=utf-8";
        ctx.Response.Headers.CacheControl = "no-cache,no-store";
        await ctx.Response.WriteAsync(RenderBasicScoreboardPage(server)).ConfigureAwait(false);
    }

    public static async Task ServeBasicScoreboardNames(HttpContext ctx, WebPanelServer server)
    {
        // A non-null result from the server's provider takes priority. Otherwise the names come
        // from settings, which always yields four entries. Array index i is read by the page
        // script as group i+1 (data.groups[g-1]).
        var names = server.ScoreboardGroupNamesProvider?.Invoke()
            ?? LoadGroupNames().Select(g => g.Name).ToList();
        ctx.Response.ContentType = "application/json;charset=utf-8";
        ctx.Response.Headers.CacheControl = "no-cache,no-store";
        // The JSON is assembled by hand. With names A and B the output is {"groups":["A","B"]}. An
        // empty list gives {"groups":[]}, and the page then leaves every card name unchanged.
        var sb = new StringBuilder(128);
        sb.Append("{\"groups\":[");
        for (int i = 0; i < names.Count; i++)
        {
            if (i > 0) sb.Append(',');
            // Each name is passed through JsonStr so that quotes and control characters inside a
            // group name cannot break the array.
            sb.Append(JsonStr(names[i]));
        }
        sb.Append("]}");
        await ctx.Response.WriteAsync(sb.ToString()).ConfigureAwait(false);
    }

    /// <summary>
    /// Routes escaping through InspectRenderer.JsonString, so this file quotes strings the same way
    /// that renderer does.
    /// </summary>
    private static string JsonStr(string s) => InspectRenderer.JsonString(s);

    /// <summary>
    /// Only the page shell and the initial flags are rendered here. The template list itself is
    /// fetched by the page script from /json after load.
    /// </summary>
    public static async Task ServeRemoteTemplates(HttpContext ctx, WebPanelServer server)
    {
        ctx.Response.ContentType = "text/html;charset=utf-8";
        ctx.Response.Headers.CacheControl = "no-cache,no-store";
        await ctx.Response.WriteAsync(RenderRemoteTemplatesPage(server)).ConfigureAwait(false);
    }

    /// <summary>Возможности control-режимов для polling страниц.</summary>
    public static async Task ServeRemoteTemplatesOptions(HttpContext ctx, WebPanelServer server)
    {
        // Settings are read on every call, so a change in settings reaches an open page at its
        // next 3-second poll. controlEnabled repeats RemoteTemplatesEnabled. The script reads
        // templatesControlEnabled first and uses controlEnabled only when the first is missing.
        // Example output:
        // {"controlApiEnabled":true,"templatesControlEnabled":false,"controlEnabled":false,"showClockValues":true}.
        var s = AppSettings.Load();
        ctx.Response.ContentType = "application/json;charset=utf-8";
        ctx.Response.Headers.CacheControl = "no-cache,no-store";
        await ctx.Response.WriteAsync(
                $"{{\"controlApiEnabled\":{(server.ControlEnabled ? "true" : "false")}," +
                $"\"templatesControlEnabled\":{(s.RemoteTemplatesEnabled ? "true" : "false")}," +
                $"\"controlEnabled\":{(s.RemoteTemplatesEnabled ? "true" : "false")}," +
                $"\"showClockValues\":{(s.RemoteTemplatesShowClockValues ? "true" : "false")}}}")
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The initial card names always come from settings, even when a names provider is set. The
    /// script's first refreshNames call replaces them with the names endpoint's answer, and so with
    /// the provider's names when it returns a list.
    /// </summary>
    private static string RenderBasicScoreboardPage(WebPanelServer server)
    {
        var names = LoadGroupNames();
        var sb = new StringBuilder(4096);
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
        sb.Append("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1,maximum-scale=1,user-scalable=no\">");
        sb.Append("<title>Basic Scoreboard</title><style>");
        sb.Append(@"*{box-sizing:border-box;-webkit-tap-highlight-color:transparent;}
body{margin:0;background:#0F131E;color:#CDD6F4;font-family:'Segoe UI',system-ui,sans-serif;min-height:100vh;}
.hdr{padding:16px 16px 8px;text-align:center;}
.hdr h1{margin:0;font-size:20px;font-weight:700;}
.warn{margin:8px 0 0;color:#FAB387;font-size:13px;}
.status{margin:6px 0 0;min-height:1.2em;font-size:12px;color:#A6ADC8;}
.status.err{color:#F38BA8;}
.status.ok{color:#A6E3A1;}
.reset-all-row{padding:0 12px 8px;max-width:1200px;margin:0 auto;}
.btn.reset-all{width:100%;height:44px;min-height:44px;font-size:15px;font-weight:700;}
.grid{display:grid;gap:12px;padding:12px 12px 24px;max-width:1200px;margin:0 auto;}
@media (orientation:portrait){.grid{grid-template-columns:1fr 1fr;}}
@media (orientation:landscape){.grid{grid-template-columns:repeat(4,1fr);}}
@media (max-width:380px) and (orientation:portrait){.grid{grid-template-columns:1fr;}}
.card{background:#1E1E2E;border:1px solid #45475A;border-radius:10px;padding:12px;display:flex;flex-direction:column;gap:10px;min-width:0;}
.name{text-align:center;font-weight:700;font-size:15px;line-height:1.3;word-break:break-word;min-height:2.6em;display:flex;align-items:center;justify-content:center;padding:0 4px;}
.btns{display:flex;flex-direction:column;gap:8px;}
.btn{border:2px solid #6C7086;border-radius:8px;background:#45475A;color:#CDD6F4;cursor:pointer;touch-action:manipulation;user-select:none;display:flex;align-items:center;justify-content:center;padding:0;}
.btn:active{background:#313244;transform:scale(0.97);}
.btn:disabled{opacity:0.45;cursor:not-allowed;transform:none;}
.btn.reset{height:40px;min-height:40px;font-size:14px;font-weight:700;}
.btn.plus,.btn.minus{height:72px;min-height:72px;font-size:36px;font-weight:800;line-height:1;}
.btn.plus{background:#2D6A4F;border-color:#40916C;}
.btn.minus{background:#5C3D3D;border-color:#8B5E5E;}");
        sb.Append("</style></head><body>");
        sb.Append("<header class=\"hdr\"><h1>Basic Scoreboard</h1>");
        // The warning is fixed when the page is rendered. Unlike the templates page, nothing on
        // this page re-checks the flag, so a reload is needed to show or hide it.
        if (!server.ControlEnabled)
        {
            sb.Append("<p class=\"warn\">Control API is disabled in settings.</p>");
        }
        // The status line is written by the script's setStatus. Adding the ok or err class colours
        // it according to the outcome of the last request.
        sb.Append("<p id=\"status\" class=\"status\" aria-live=\"polite\"></p></header>");
        sb.Append("<div class=\"reset-all-row\">");
        // The "Reset all" handler takes group numbers 1 to 4 from a list inside the script, not
        // from the rendered cards.
        sb.Append("<button type=\"button\" id=\"btnResetAll\" class=\"btn reset-all\">Reset all values</button>");
        sb.Append("</div>");
        sb.Append("<div class=\"grid\">");
        // There is exactly one card per entry from LoadGroupNames, so four cards numbered 1 to 4.
        // The group is an int and is written raw into data-group. The name comes from settings and
        // is HTML-encoded.
        foreach (var (group, name) in names)
        {
            sb.Append("<section class=\"card\" data-group=\"").Append(group).Append("\">");
            sb.Append("<div class=\"name\">").Append(System.Net.WebUtility.HtmlEncode(name)).Append("</div>");
            sb.Append("<div class=\"btns\">");
            // The data-cmd values are passed unchanged as the command in the request value
            // "<group>/<cmd>", for example value=2/increase.
            sb.Append("<button type=\"button\" class=\"btn reset\" data-cmd=\"reset\">Reset</button>");
            sb.Append("<button type=\"button\" class=\"btn plus\" data-cmd=\"increase\">+</button>");
            sb.Append("<button type=\"button\" class=\"btn minus\" data-cmd=\"decrease\">−</button>");
            sb.Append("</div></section>");
        }
        sb.Append("</div>");
        // The "Reset all" handler sends the four reset requests in parallel and reports failure if
        // any response body lacks ok:true. refreshNames polls every 2 seconds and ignores failures
        // silently. It only rewrites cards numbered 1 to 4 whose array entry is not null or
        // undefined, so a shorter array leaves the remaining names as they are.
        sb.Append("<script>");
        // Each button is disabled while its own request is in flight, which prevents repeated taps
        // from queuing duplicate commands. A request counts as successful only when the JSON body
        // has ok:true, whatever the HTTP status. If the response is not JSON, r.json() rejects and
        // the status shows "Network error". The finally handler re-enables the button in every
        // case.
        sb.Append(@"(function(){
  var statusEl=document.getElementById('status');
  var pageKey=new URLSearchParams(location.search).get('key')||'';
  function setStatus(msg,ok){statusEl.textContent=msg||'';statusEl.className='status'+(ok===true?' ok':ok===false?' err':'');}
  function controlUrl(group,cmd){
    var url='/control?action=scoreboard&value='+group+'/'+encodeURIComponent(cmd);
    if(pageKey)url+='&key='+encodeURIComponent(pageKey);
    return url;
  }
  function send(group,cmd,btn){
    if(btn.disabled)return;
    btn.disabled=true;
    fetch(controlUrl(group,cmd))
      .then(function(r){return r.json().then(function(j){return{ok:r.ok,body:j};});})
      .then(function(res){
        if(res.body&&res.body.ok)setStatus('Group '+group+': '+cmd,true);
        else setStatus((res.body&&res.body.error)||'Request failed',false);
      })
      .catch(function(){setStatus('Network error',false);})
      .finally(function(){btn.disabled=false;});
  }
  document.getElementById('btnResetAll').addEventListener('click',function(){
    var btn=this;
    if(btn.disabled)return;
    btn.disabled=true;
    Promise.all([1,2,3,4].map(function(g){
      return fetch(controlUrl(g,'reset')).then(function(r){return r.json().then(function(j){return{ok:r.ok,body:j};});});
    })).then(function(results){
      var bad=results.some(function(r){return!r.body||!r.body.ok;});
      setStatus(bad?'Reset all failed':'All values reset',!bad);
    }).catch(function(){setStatus('Network error',false);})
      .finally(function(){btn.disabled=false;});
  });
  document.querySelectorAll('.card').forEach(function(card){
    var g=card.getAttribute('data-group');
    card.querySelectorAll('.btn').forEach(function(btn){
      btn.addEventListener('click',function(){send(g,btn.getAttribute('data-cmd'),btn);});
    });
  });
  function refreshNames(){
    fetch('/BasicScoreboard/names').then(function(r){return r.json();})
      .then(function(data){
        if(!data||!data.groups)return;
        document.querySelectorAll('.card').forEach(function(card){
          var g=parseInt(card.getAttribute('data-group'),10);
          if(g<1||g>4)return;
          var el=card.querySelector('.name');
          if(el&&data.groups[g-1]!=null)el.textContent=data.groups[g-1];
        });
      }).catch(function(){});
  }
  refreshNames();
  setInterval(refreshNames,2000);
})();");
        sb.Append("</script></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Only the initial state is rendered here. The flags are embedded as script globals, and all
    /// template cards are built in the browser from the /json response.
    /// </summary>
    private static string RenderRemoteTemplatesPage(WebPanelServer server)
    {
        var sb = new StringBuilder(4096);
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
        sb.Append("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1,maximum-scale=1,user-scalable=no\">");
        sb.Append("<title>Templates</title><style>");
        sb.Append(@"*{box-sizing:border-box;-webkit-tap-highlight-color:transparent;}
body{margin:0;background:#0F131E;color:#CDD6F4;font-family:'Segoe UI',system-ui,sans-serif;min-height:100vh;}
.hdr{padding:16px 16px 8px;text-align:center;}
.hdr h1{margin:0;font-size:20px;font-weight:700;}
.warn{margin:8px 0 0;color:#FAB387;font-size:13px;}
.status{margin:6px 0 0;min-height:1.2em;font-size:12px;color:#A6ADC8;}
.status.err{color:#F38BA8;}
.status.ok{color:#A6E3A1;}
.all-stop-row{display:grid;grid-template-columns:repeat(auto-fit,minmax(min(284px,100%),284px));gap:12px;justify-content:center;padding:0 12px 8px;}
.all-stop-row .btn.all-stop{grid-column:1/-1;}
.btn.all-stop{width:100%;height:48px;min-height:48px;border:2px solid #8B5E5E;border-radius:8px;background:#5C3D3D;color:#CDD6F4;cursor:pointer;touch-action:manipulation;user-select:none;font-size:16px;font-weight:700;}
.btn.all-stop:active{background:#4A3232;transform:scale(0.98);}
.btn.all-stop:disabled{opacity:0.45;cursor:not-allowed;transform:none;}
.empty{text-align:center;color:#A6ADC8;font-size:14px;padding:24px 16px;}
.grid{display:grid;gap:12px;padding:12px 12px 24px;grid-template-columns:repeat(auto-fit,minmax(min(284px,100%),284px));justify-content:center;}
.card{background:#1E1E2E;border:2px solid #45475A;border-radius:10px;padding:12px;display:flex;flex-direction:column;gap:10px;min-width:0;}
.card.playing{border-color:#40916C;}
.state{text-align:center;font-size:11px;font-weight:700;letter-spacing:0.06em;text-transform:uppercase;color:#A6ADC8;}
.card.playing .state{color:#A6E3A1;}
.tpl-btn{width:100%;min-height:64px;border:2px solid #6C7086;border-radius:8px;background:#45475A;color:#CDD6F4;cursor:pointer;touch-action:manipulation;user-select:none;font-size:16px;font-weight:700;line-height:1.25;padding:10px 12px;word-break:break-word;}
.tpl-btn:active{transform:scale(0.98);}
.tpl-btn:disabled{opacity:0.45;cursor:not-allowed;transform:none;}
.card.playing .tpl-btn{background:#2D6A4F;border-color:#40916C;}
.card.stopped .tpl-btn{background:#45475A;border-color:#6C7086;}
.clock-btn{width:100%;min-height:48px;border:2px solid #6C7086;border-radius:8px;background:#45475A;color:#CDD6F4;cursor:pointer;touch-action:manipulation;user-select:none;font-size:15px;font-weight:700;padding:8px 12px;}
.clock-btn:active{transform:scale(0.98);}
.clock-btn:disabled{opacity:0.45;cursor:not-allowed;transform:none;}
.clock-btn.running{background:#5C3D3D;border-color:#8B5E5E;}
.clock-display{text-align:center;font-size:20px;font-weight:700;font-variant-numeric:tabular-nums;min-height:1.4em;color:#CDD6F4;line-height:1.45;word-break:break-word;white-space:pre-line;}
.clock-display.hidden{display:none;}");
        sb.Append("</style></head><body>");
        sb.Append("<header class=\"hdr\"><h1>Templates</h1>");
        // This warning starts hidden when ControlEnabled is true. applyRemoteOptions later toggles
        // it from the controlApiEnabled value returned by the options endpoint.
        sb.Append("<p id=\"controlApiWarn\" class=\"warn\"").Append(server.ControlEnabled ? " hidden" : "")
          .Append(">Enable control is off in Settings — turn on <b>Enable control</b> to use Play/Stop.</p>");
        // This warning always starts hidden. The script's first applyRemoteOptions call shows it
        // when Remote Templates control is off.
        sb.Append("<p id=\"rtDisabledWarn\" class=\"warn\" hidden>Remote Templates control is disabled in settings.</p>");
        sb.Append("<p id=\"status\" class=\"status\" aria-live=\"polite\"></p></header>");
        sb.Append("<div class=\"all-stop-row\">");
        // applyRemoteOptions enables this button only while canControl() is true, meaning both the
        // control API and Remote Templates control are on.
        sb.Append("<button type=\"button\" id=\"btnAllStop\" class=\"btn all-stop\">All Stop</button>");
        sb.Append("</div>");
        // render() clears this grid and rebuilds every card on each refresh. Per-card state such
        // as _clocks therefore lives only until the next poll, while clock timing is kept in
        // clockStore.
        sb.Append("<div id=\"tplGrid\" class=\"grid\" aria-live=\"polite\"></div>");
        // Shown by render() when /json returns no templates array or an empty one. Hidden again
        // once at least one template arrives.
        sb.Append("<p id=\"empty\" class=\"empty\" hidden>No templates loaded on the active output.</p>");
        var rtSettings = AppSettings.Load();
        // These globals sit outside the function so that applyRemoteOptions can overwrite them
        // from later polls. Their starting values match what the options endpoint would return at
        // render time.
        sb.Append("<script>var controlApiEnabled=")
          .Append(server.ControlEnabled ? "true" : "false")
          .Append(";var remoteTemplatesEnabled=")
          .Append(rtSettings.RemoteTemplatesEnabled ? "true" : "false")
          .Append(";var showClockValues=")
          .Append(rtSettings.RemoteTemplatesShowClockValues ? "true" : "false")
          .Append(";");
        // clockStore holds one record per clock under the key "template|module". baseSec is the
        // time already elapsed, and anchorMs is when Running began. Example: baseSec 10 with an
        // anchor 5 s ago gives an elapsed time of 15. A countdown of "00:01:00" then displays
        // "00:00:45". parseHms("1:05") returns 65 and ignores AM or PM. On a state change,
        // syncClockFromModule recalculates baseSec from the server's display. While the clock
        // runs, it resyncs only when drift exceeds 1.5 s, so the 250 ms ticks stay smooth. The
        // shared busy flag allows only one play, clock or All Stop request at a time.
        sb.Append(@"(function(){
  var statusEl=document.getElementById('status');
  var gridEl=document.getElementById('tplGrid');
  var emptyEl=document.getElementById('empty');
  var pageKey=new URLSearchParams(location.search).get('key')||'';
  var busy=false;
  var animRefreshTimer=null; // gyorsított lekérdezés, amíg valamelyik template animál
  var clockStore={};
  function setStatus(msg,ok){statusEl.textContent=msg||'';statusEl.className='status'+(ok===true?' ok':ok===false?' err':'');}
  function applyRemoteOptions(opts){
    if(!opts)return;
    if(typeof opts.templatesControlEnabled==='boolean')remoteTemplatesEnabled=opts.templatesControlEnabled;
    else if(typeof opts.controlEnabled==='boolean')remoteTemplatesEnabled=opts.controlEnabled;
    if(typeof opts.controlApiEnabled==='boolean')controlApiEnabled=opts.controlApiEnabled;
    if(typeof opts.showClockValues==='boolean')showClockValues=opts.showClockValues;
    var apiWarn=document.getElementById('controlApiWarn');
    if(apiWarn)apiWarn.hidden=!!controlApiEnabled;
    var warn=document.getElementById('rtDisabledWarn');
    if(warn)warn.hidden=remoteTemplatesEnabled;
    var allStop=document.getElementById('btnAllStop');
    if(allStop)allStop.disabled=!canControl();
  }
  function canControl(){return remoteTemplatesEnabled&&controlApiEnabled;}
  function controlUrl(name,act){
    var url='/control?template='+encodeURIComponent(name)+'&action='+encodeURIComponent(act);
    if(pageKey)url+='&key='+encodeURIComponent(pageKey);
    return url;
  }
  function clockControlUrl(tpl,mod,act){
    var url='/control?template='+encodeURIComponent(tpl)+'&module='+encodeURIComponent(mod)+'&action='+encodeURIComponent(act);
    if(pageKey)url+='&key='+encodeURIComponent(pageKey);
    return url;
  }
  function allStopUrl(){
    var url='/control?action=alltemplatestop';
    if(pageKey)url+='&key='+encodeURIComponent(pageKey);
    return url;
  }
  function controllableClocks(mods){
    return(mods||[]).filter(function(m){
      return m.type==='clock'&&(m.clockType==='Stopwatch'||m.clockType==='CountdownValue');
    });
  }
  function clockKey(tpl,mod){return tpl+'|'+mod;}
  function parseHms(str){
    if(!str)return 0;
    var p=(''+str).trim().replace(/\s*(AM|PM)\s*/ig,'').split(':');
    var h=0,m=0,s=0;
    if(p.length>=3){h=parseInt(p[0],10)||0;m=parseInt(p[1],10)||0;s=parseInt(p[2],10)||0;}
    else if(p.length===2){m=parseInt(p[0],10)||0;s=parseInt(p[1],10)||0;}
    else if(p.length===1)s=parseInt(p[0],10)||0;
    return h*3600+m*60+s;
  }
  function formatHms(total){
    total=Math.max(0,Math.floor(total));
    var h=Math.floor(total/3600),m=Math.floor((total%3600)/60),sec=total%60;
    function p2(n){return n<10?('0'+n):(''+n);}
    return p2(h)+':'+p2(m)+':'+p2(sec);
  }
  function elapsedFromDisplay(m){
    if(m.clockType==='Stopwatch')return parseHms(m.display);
    var total=parseHms(m.countdown||'0:0:0');
    return total-parseHms(m.display);
  }
  function getElapsed(s){
    if(!s||s.runState!=='Running'||!s.anchorMs)return s?(s.baseSec||0):0;
    return(s.baseSec||0)+(Date.now()-s.anchorMs)/1000;
  }
  function displayForClock(s,m){
    if(!s||s.runState==='Stopped'){
      if(m.clockType==='CountdownValue')return m.countdown||'00:00:00';
      return '00:00:00';
    }
    if(s.runState==='Paused')return m.display||formatHms(s.baseSec||0);
    var e=getElapsed(s);
    if(m.clockType==='CountdownValue'){
      var total=parseHms(m.countdown||s.countdown||'0:0:0');
      return formatHms(total-e);
    }
    return formatHms(e);
  }
  function applyClockAction(s,action){
    if(!s)return;
    var cur=s.runState||'Stopped';
    if(action==='start'){
      if(cur!=='Running'){if(cur==='Stopped')s.baseSec=0;s.anchorMs=Date.now();}
      s.runState='Running';
    }else if(action==='pause'){
      if(cur==='Running')s.baseSec=(s.baseSec||0)+(Date.now()-(s.anchorMs||Date.now()))/1000;
      s.anchorMs=null;s.runState='Paused';
    }else if(action==='stop'){
      s.baseSec=0;s.anchorMs=null;s.runState='Stopped';
    }
  }
  function syncClockFromModule(tpl,m){
    var key=clockKey(tpl,m.name);
    var s=clockStore[key]||{};
    s.clockType=m.clockType;s.countdown=m.countdown;s.modName=m.name;
    var newState=m.runState||'Stopped';
    if(newState!==s.runState){
      if(newState==='Running'){s.baseSec=elapsedFromDisplay(m);s.anchorMs=Date.now();}
      else if(newState==='Paused'){s.baseSec=elapsedFromDisplay(m);s.anchorMs=null;}
      else{s.baseSec=0;s.anchorMs=null;}
      s.runState=newState;
    }else if(newState==='Running'&&m.display){
      var drift=Math.abs(elapsedFromDisplay(m)-getElapsed(s));
      if(drift>1.5){s.baseSec=elapsedFromDisplay(m);s.anchorMs=Date.now();}
    }else if(newState==='Paused'&&m.display){
      s.baseSec=elapsedFromDisplay(m);
    }
    clockStore[key]=s;
  }
  function isClockRunning(tpl,clocks){
    return clocks.some(function(m){return(clockStore[clockKey(tpl,m.name)]||{}).runState==='Running';});
  }
  function updateClockDisplayEl(tpl,el,clocks){
    if(!showClockValues){el.classList.add('hidden');el.textContent='';return;}
    el.classList.remove('hidden');
    var lines=clocks.map(function(m){
      var s=clockStore[clockKey(tpl,m.name)]||{};
      var txt=displayForClock(s,m);
      return clocks.length>1?(m.name+': '+txt):txt;
    });
    el.textContent=lines.join('\n');
  }
  function updateClockUi(card,tpl,clocks){
    if(!clocks||!clocks.length)return;
    var running=isClockRunning(tpl,clocks);
    var btn=card.querySelector('.clock-btn');
    if(btn){btn.textContent=running?'Stop clock':'Start clock';btn.classList.toggle('running',running);}
    var disp=card.querySelector('.clock-display');
    if(disp)updateClockDisplayEl(tpl,disp,clocks);
  }
  function updateAllClockUi(){
    document.querySelectorAll('.card[data-tpl]').forEach(function(card){
      var tpl=card.getAttribute('data-tpl');
      if(tpl&&card._clocks)updateClockUi(card,tpl,card._clocks);
    });
  }
  function onClockSse(action,modName){
    Object.keys(clockStore).forEach(function(key){
      if(key.split('|')[1]===modName)applyClockAction(clockStore[key],action);
    });
    updateAllClockUi();
  }
  function scheduleAnimRefresh(){
    if(animRefreshTimer)return;
    animRefreshTimer=setTimeout(function(){animRefreshTimer=null;refresh();},300);
  }
  function render(templates){
    gridEl.innerHTML='';
    if(!templates||!templates.length){emptyEl.hidden=false;return;}
    emptyEl.hidden=true;
    if(templates.some(function(t){return !!t.animating;}))scheduleAnimRefresh();
    templates.forEach(function(t){
      var clocks=controllableClocks(t.modules);
      clocks.forEach(function(m){syncClockFromModule(t.name,m);});
      var card=document.createElement('section');
      card.className='card '+(t.visible?'playing':'stopped');
      card.setAttribute('data-tpl',t.name||'');
      card._clocks=clocks;
      var state=document.createElement('div');
      state.className='state';
      state.textContent=t.animating?'Animating...':(t.visible?'Playing':'Stopped');
      var btn=document.createElement('button');
      btn.type='button';
      btn.className='tpl-btn';
      btn.textContent=t.name||'(unnamed)';
      btn.disabled=!canControl()||!!t.animating;
      btn.addEventListener('click',function(){send(t.name,t.visible,btn,card);});
      card.appendChild(state);
      card.appendChild(btn);
      if(clocks.length){
        var clockBtn=document.createElement('button');
        clockBtn.type='button';
        clockBtn.className='clock-btn'+(isClockRunning(t.name,clocks)?' running':'');
        clockBtn.textContent=isClockRunning(t.name,clocks)?'Stop clock':'Start clock';
        clockBtn.disabled=!t.visible||!canControl();
        clockBtn.addEventListener('click',function(){sendClockToggle(t.name,clocks,clockBtn);});
        var disp=document.createElement('div');
        disp.className='clock-display'+(showClockValues?'':' hidden');
        disp.setAttribute('data-tpl',t.name||'');
        if(showClockValues)updateClockDisplayEl(t.name,disp,clocks);
        card.appendChild(clockBtn);
        card.appendChild(disp);
      }
      gridEl.appendChild(card);
    });
  }
  function refresh(){
    return Promise.all([
      fetch('/json').then(function(r){return r.json();}),
      fetch('/RemoteTemplates/options').then(function(r){return r.json();}).catch(function(){return null;})
    ]).then(function(res){
      applyRemoteOptions(res[1]);
      render((res[0]&&res[0].templates)||[]);
    }).catch(function(){setStatus('Failed to load templates',false);});
  }
  function send(name,visible,btn,card){
    if(busy||!canControl())return;
    busy=true;
    btn.disabled=true;
    var act=visible?'templatestop':'templatestart';
    fetch(controlUrl(name,act))
      .then(function(r){return r.json().then(function(j){return{ok:r.ok,body:j};});})
      .then(function(res){
        if(res.body&&res.body.ok){
          setStatus(name+': '+(visible?'stop':'play'),true);
          return refresh();
        }
        setStatus((res.body&&res.body.error)||'Request failed',false);
      })
      .catch(function(){setStatus('Network error',false);})
      .finally(function(){busy=false;if(canControl()&&btn.isConnected)btn.disabled=false;});
  }
  function sendClockToggle(tplName,clocks,btn){
    if(busy||btn.disabled||!canControl())return;
    busy=true;
    btn.disabled=true;
    var running=isClockRunning(tplName,clocks);
    var act=running?'clockstop':'clockstart';
    Promise.all(clocks.map(function(m){
      return fetch(clockControlUrl(tplName,m.name,act))
        .then(function(r){return r.json().then(function(j){return{ok:r.ok,body:j};});});
    })).then(function(results){
      var bad=results.some(function(r){return!r.body||!r.body.ok;});
      if(!bad)setStatus(tplName+': clock '+(running?'stop':'start'),true);
      else setStatus((results.find(function(r){return!r.body||!r.body.ok;})||{body:{}}).body.error||'Clock request failed',false);
    }).catch(function(){setStatus('Network error',false);})
      .finally(function(){busy=false;if(canControl()&&!btn.closest('.card.stopped'))btn.disabled=false;});
  }
  document.getElementById('btnAllStop').addEventListener('click',function(){
    var btn=this;
    if(busy||btn.disabled||!canControl())return;
    busy=true;
    btn.disabled=true;
    fetch(allStopUrl())
      .then(function(r){return r.json().then(function(j){return{ok:r.ok,body:j};});})
      .then(function(res){
        if(res.body&&res.body.ok){
          setStatus('All templates stopped',true);
          return refresh();
        }
        setStatus((res.body&&res.body.error)||'Request failed',false);
      })
      .catch(function(){setStatus('Network error',false);})
      .finally(function(){busy=false;btn.disabled=false;});
  });
  try{
    var es=new EventSource('/events');
    es.onmessage=function(ev){
      var msg=ev.data||'';
      if(msg.indexOf('clock:')!==0)return;
      var parts=msg.split(':');
      onClockSse(parts[1]||'',parts.slice(2).join(':'));
    };
  }catch(e){}
  setInterval(function(){
    if(!showClockValues)return;
    document.querySelectorAll('.clock-display').forEach(function(disp){
      var tpl=disp.getAttribute('data-tpl');
      var card=disp.closest('.card');
      if(tpl&&card&&card._clocks)updateClockDisplayEl(tpl,disp,card._clocks);
    });
  },250);
  applyRemoteOptions({controlApiEnabled:controlApiEnabled,templatesControlEnabled:remoteTemplatesEnabled,showClockValues:showClockValues});
  refresh();
  setInterval(refresh,3000);
})();");
        // The end of the script wires up the schedules: "clock:<action>:<module>" events from
        // /events apply to every template's clock with that module name. Module names may contain
        // colons, because the remaining parts are joined back together. Displays tick every 250
        // ms, the list refreshes every 3 s, and while any template is animating render() adds an
        // extra refresh 300 ms later.
        sb.Append("</script></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Always returns four entries, numbered 1 to 4. A settings entry is used only when it exists
    /// and is not blank, and it is trimmed. For example, groups ["Red", " "] produce Red, Group 2,
    /// Group 3, Group 4. Null settings or a null group list produce all four default names.
    /// </summary>
    private static List<(int Group, string Name)> LoadGroupNames()
    {
        var settings = AppSettings.Load().BasicScoreboard;
        var list = new List<(int, string)>(4);
        for (int i = 0; i < 4; i++)
        {
            var name = $"Group {i + 1}";
            if (settings?.Groups != null && i < settings.Groups.Count
                && !string.IsNullOrWhiteSpace(settings.Groups[i].GroupName))
                name = settings.Groups[i].GroupName.Trim();
            list.Add((i + 1, name));
        }
        return list;
    }
}
