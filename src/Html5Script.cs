using System;
using System.Linq;
using System.Text;
using System.Globalization;

namespace BelbeFen
{
    public static class Html5Script
    {
        // id of the style that hides the launcher's portal window while the
        // game's login screen loads.
        public const string HideStyleId = "fm_oculta_portao";

        // fps presets: 120, 60, 45, 35 and 30; any other value snaps down to the nearest preset
        // (below 35 gives 30).
        public static string MapFps(int launcherFps)
        {
            // For example, 50 gives "45" and 10 gives "30".
            if (launcherFps >= 120) return "120";
            if (launcherFps >= 60) return "60";
            if (launcherFps >= 45) return "45";
            if (launcherFps >= 35) return "35";
            return "30";
        }

        // launcher quality (low/medium/high) -> "leve"/"media"/"alta".
        public static string MapQuality(string q)
        {
            if (q == "low") return "leve";
            if (q == "medium") return "media";
            // Any other value, null included, gives "alta".
            return "alta";
        }

        // Hides the page while it is the launcher portal ("/" or "/index.html") so the
        // scripted login does not flash; the style removes itself after 20 seconds.
        public static string HidePortalScript()
        {
            // The 20000 ms timer removes the style even if the login never reveals the page.
            return "(function(){try{var p=location.pathname;if(p==='/'||p==='/index.html'){" +
                "var s=document.createElement('style');s.id='" + HideStyleId + "';s.textContent='html{visibility:hidden!important;background:#000!important}';" +
                "(document.head||document.documentElement).appendChild(s);" +
                "setTimeout(function(){var e=document.getElementById('" + HideStyleId + "');if(e)e.parentNode.removeChild(e)},20000)}}catch(e){}})();";
        }

        public static string RevealScript()
        {
            // Does nothing when the style is already gone.
            return "(function(){try{var e=document.getElementById('" + HideStyleId + "');if(e)e.parentNode.removeChild(e)}catch(e){}})();";
        }

        public static string FpsScript(int launcherFps)
        {
            var fps = MapFps(launcherFps);
            // The value is written to localStorage before the gancho call, so it is kept even when
            // the result is 'sem-gancho'.
            return "(function(){" +
                "var v=" + Js(fps) + ";" +
                "try{localStorage.setItem('forja_fps',v)}catch(e){}" +
                "var f=window.__forjaFps;" +
                "if(typeof f==='function'){try{return f(parseInt(v,10))?'hook':'hook-recusou'}catch(e){return 'hook-erro'}}" +
                "return 'sem-gancho'" +
                "})()";
        }

        // background fps request: stored on the window for the gancho and passed to it
        // right away when it is already bound.
        public static string FpsFundoScript(bool fundo)
        {
            var v = fundo ? "true" : "false";
            return "(function(){" +
                "var b=" + v + ";" +
                "try{window.__forjaFpsFundoPedido=b}catch(e){}" +
                "var f=window.__forjaFpsFundo;" +
                "if(typeof f==='function'){try{f(b);return 'hook'}catch(e){return 'hook-erro'}}" +
                "return 'sem-gancho'" +
                "})()";
        }

        // applies a zoom step when one is given, then returns the gancho's current zoom
        // (null when the gancho is not bound yet or the value is invalid).
        public static string ZoomScript(int? step)
        {
            var apply = step.HasValue
                ? "if(typeof window.__forjaZoom==='function')window.__forjaZoom(" + step.Value.ToString(CultureInfo.InvariantCulture) + ");"
                : "";
            return "(function(){try{" + apply + "var z=window.__forjaZoomAtual;if(typeof z!=='function')return null;var v=+z();return (isFinite(v)&&v>0)?v:null}catch(e){return null}})()";
        }

        // absent, unparsable or outside (0, 10) -> NaN.
        public static double ParseZoom(string r)
        {
            double z;
            // The quotes are trimmed because WebView2 returns script results as JSON text. A
            // script null arrives as "null", which fails to parse. !(z > 0) also rejects NaN.
            if (!double.TryParse((r ?? "").Trim().Trim('"'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out z) || !(z > 0) || !(z < 10))
                return double.NaN;
            return z;
        }

        // Character-selector decision, plain logic with no WebView/Form deps.
        // Returns true when the user must pick the server on the char-select page, and fills
        // server / preselect (server to mark as the default choice, 0 = none).
        public static bool DecideServer(int count, Func<long, bool> canPlay,
            long loginSel, long fixedServer, long preferred, bool forceAsk, bool hasChooser,
            out long server, out long preselect)
        {
            // Both outputs start at 0, so the early return means "no prompt, no server" when there
            // is at most one server or no canPlay test.
            server = 0;
            preselect = 0;
            if (count <= 1 || canPlay == null) return false;
            // The default choice goes to the preferred server, then the fixed server, each only if
            // canPlay accepts it, and otherwise to loginSel.
            preselect = (preferred > 0 && canPlay(preferred)) ? preferred
                : (fixedServer > 0 && canPlay(fixedServer)) ? fixedServer
                : loginSel;
            // forceAsk only counts when a chooser exists; without one a fixed or preselected
            // server is used.
            if (forceAsk && hasChooser) { return true; }
            // a fixed server overrides the in-game choice
            if (fixedServer > 0 && canPlay(fixedServer)) { server = fixedServer; return false; }
            if (hasChooser) { return true; }
            // For example, count 3, preferred 2 playable, no fixed server and no chooser gives
            // server 2 with no prompt.
            server = preselect > 0 ? preselect : loginSel;
            return false;
        }

        public static string Js(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (var c in s ?? "")
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 0x20 || c == '<' || c == '>' || c == '&' || c == 0x2028 || c == 0x2029 || c == '\'')
                    sb.Append("\\u" + ((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        // server = lobby's selected server to keep after sign-in (0 = default first)
        public static string LoginScript(string user, string password, long server, string fps, string nitidez, string lang)
        {
            // Math.Max makes a negative server 0, which means no 'servidor' field and no
            // 'fm_srv_ultimo' key. srv is written as a bare number, not a string.
            return "(function(){" +
                "var u=" + Js(user) + ",s=" + Js(password) + ",srv=" + Math.Max(0L, server).ToString() +
                ",fps=" + Js(fps) + ",nit=" + Js(nitidez) + ",lang=" + Js(lang) + ";" +
                "var post=function(o){try{window.chrome.webview.postMessage(JSON.stringify(o))}catch(e){}};" +
                // store the gancho settings and the login language, and clear the previous session's keys
                "try{if(fps)localStorage.setItem('forja_fps',fps);if(nit)localStorage.setItem('forja_nitidez3',nit);" +
                "if(lang){localStorage.setItem('forja_idioma',lang);document.cookie='fm_lang='+lang+'; path=/; max-age=31536000; SameSite=Lax'}" +
                "if(srv>0)localStorage.setItem('fm_srv_ultimo',String(srv));" +
                "['fm_sessao','fm_auto','fm_auto_senha','fm_reconexoes','fm_portao'].forEach(function(k){try{sessionStorage.removeItem(k)}catch(e){}})}catch(e){}" +
                "var msg=function(t){try{var m=document.getElementById('msg');if(m)m.textContent=t;" +
                // fill the user field when it is empty
                "var f=document.getElementById('user');if(f&&!f.value)f.value=u;" +
                "if(t!=='Aguarde...'){var e=document.getElementById('" + HideStyleId + "');if(e)e.parentNode.removeChild(e)}}catch(e){}};" +
                "msg('Aguarde...');" +
                "var b=new URLSearchParams();b.set('username',u);b.set('password',s);if(srv>0)b.set('servidor',String(srv));" +
                "fetch('/portao/entrar',{method:'POST',headers:{'Content-Type':'application/x-www-form-urlencoded'},body:b.toString(),credentials:'same-origin'})" +
                ".then(function(r){return r.json()}).then(function(r){" +
                "if(r&&r.ok&&!r.escolher){try{sessionStorage.setItem('fm_portao',JSON.stringify({u:u,s:s}))}catch(e){}var n=(r.servidor|0)||srv||1;post({tipo:'ok',servidor:n});location.replace('/s'+n);return}" +
                "var t=(r&&r.error)||(r&&r.escolher?'Escolha o servidor.':'Login recusado.');msg(t);post({tipo:'recusado',erro:String(t).slice(0,200)});" +
                "}).catch(function(e){msg('Sem conex\\u00e3o com o servidor.');post({tipo:'erro',erro:String(e).slice(0,200)})});" +
                "})();";
        }
    }
}
