// Stand-in for the WebView2 SDK and runtime (Microsoft.Web.WebView2.Core): the work is handed to
// Debian's Chromium, driven over the DevTools protocol. Only what PrineZa.Windows.cs calls is here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Only DenyCors is defined here; the SDK's enum also has Deny and Allow.
    /// </summary>
    public enum CoreWebView2HostResourceAccessKind { DenyCors }

    /// <summary>
    /// Only Unknown is defined here, unlike the SDK's many error kinds, and nothing sets
    /// WebErrorStatus, so every completed navigation reports it.
    /// </summary>
    public enum CoreWebView2WebErrorStatus { Unknown }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        internal string DossierDonnees;
        internal int Port;
        // Null when Chromium was already serving the profile folder for another process.
        internal Process Chromium;

        /// <summary>
        /// Both arguments are ignored and the version is read from chromium --version, unlike the
        /// SDK, which reports the installed WebView2 Runtime or the one in browserExecutableFolder.
        /// </summary>
        public static string GetAvailableBrowserVersionString(
            string browserExecutableFolder, CoreWebView2EnvironmentOptions options)
        {
            Process p = Process.Start(new ProcessStartInfo("chromium", "--version")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            string sortie = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return Regex.Match(sortie, @"\d+(\.\d+)+").Value;
        }

        /// <summary>
        /// browserExecutableFolder and options are ignored, and a null userDataFolder makes the
        /// task fault, unlike the SDK, which falls back to a default folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(
            string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.Run(() =>
            {
                CoreWebView2Environment env = new CoreWebView2Environment { DossierDonnees = userDataFolder };
                // Chromium runs one browser per profile folder: one that already serves it is used.
                if (env.Joindre()) return env;
                File.Delete(env.FichierPort());
                env.Chromium = Process.Start(new ProcessStartInfo("chromium",
                    "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking " +
                    "--disable-component-update --disable-sync --remote-debugging-port=0 " +
                    "--user-data-dir=\"" + userDataFolder + "\" about:blank")
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
                });
                env.Chromium.BeginOutputReadLine();
                env.Chromium.BeginErrorReadLine();
                for (int i = 0; !env.Joindre(); i++)
                {
                    if (env.Chromium.HasExited || i == 300) throw new InvalidOperationException("Chromium ne repond pas");
                    Thread.Sleep(100);
                }
                return env;
            });
        }

        private string FichierPort()
        {
            return Path.Combine(DossierDonnees, "DevToolsActivePort");
        }

        private bool Joindre()
        {
            try
            {
                Port = int.Parse(File.ReadAllLines(FichierPort())[0]);
                Http("GET", "/json/version");
                return true;
            }
            catch (Exception) { return false; }
        }

        internal string Http(string methode, string chemin)
        {
            using (WebClient w = new WebClient { Proxy = null })
            {
                string url = "http://127.0.0.1:" + Port + chemin;
                return methode == "GET" ? w.DownloadString(url) : w.UploadString(url, methode, "");
            }
        }
    }

    public class CoreWebView2Settings
    {
        private readonly CoreWebView2 _vue;
        private string _userAgent;

        internal CoreWebView2Settings(CoreWebView2 vue, string userAgent)
        {
            _vue = vue;
            _userAgent = userAgent;
        }

        /// <summary>
        /// These five settings change nothing in the browser and start false, unlike the SDK, where
        /// each takes effect and starts true.
        /// </summary>
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }

        public string UserAgent
        {
            get { return _userAgent; }
            set
            {
                _userAgent = value;
                _vue.Appel("Network.setUserAgentOverride", new { userAgent = value });
            }
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        /// <summary>
        /// Only ResultFilePath is offered, with no Cancel, Handled or DownloadOperation as in the
        /// SDK's download arguments.
        /// </summary>
        public string ResultFilePath { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    // One Chromium page, over its own DevTools connection. Its events are raised on the thread that
    // opened it (the UI thread), in the order Chromium sent them.
    public class CoreWebView2
    {
        private readonly ClientWebSocket _ws = new ClientWebSocket();
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> _attentes =
            new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        private readonly Dictionary<string, string> _dossiers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, CoreWebView2DownloadStartingEventArgs> _telechargements =
            new Dictionary<string, CoreWebView2DownloadStartingEventArgs>();
        private CoreWebView2Environment _env;
        private SynchronizationContext _ui;
        private string _cible;
        private string _dossierTemp;
        private Task _envoi = Task.FromResult(0);
        private Task _reception;
        private int _id;
        // Status of the last main document served from a mapped folder.
        internal int Statut;
        internal Action<string, JObject> Evenement;

        public CoreWebView2Settings Settings { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        internal static async Task<CoreWebView2> Ouvrir(CoreWebView2Environment env)
        {
            JToken cible = env.Chromium != null
                ? JArray.Parse(env.Http("GET", "/json/list")).First(t => (string)t["type"] == "page")
                : JObject.Parse(env.Http("PUT", "/json/new?about:blank"));
            CoreWebView2 c = new CoreWebView2();
            c._env = env;
            c._ui = SynchronizationContext.Current;
            c._cible = (string)cible["id"];
            c._dossierTemp = Path.Combine(env.DossierDonnees, "Telechargements");
            Directory.CreateDirectory(c._dossierTemp);
            await c._ws.ConnectAsync(new Uri((string)cible["webSocketDebuggerUrl"]), CancellationToken.None);
            c._reception = Task.Run(c.Recevoir);
            JObject version = await c.Appel("Browser.getVersion");
            c.Settings = new CoreWebView2Settings(c, (string)version["userAgent"]);
            await c.Appel("Page.enable");
            await c.Appel("Fetch.enable", new { patterns = new[] { new { urlPattern = "*" } } });
            await c.Appel("Browser.setDownloadBehavior",
                new { behavior = "allowAndName", downloadPath = c._dossierTemp, eventsEnabled = true });
            return c;
        }

        /// <summary>
        /// accessKind is ignored here, unlike the SDK, which applies it to cross-origin access to
        /// the mapped host.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(
            string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            _dossiers[hostName] = folderPath;
        }

        internal Task<JObject> Appel(string methode, object parametres = null)
        {
            int id = Interlocked.Increment(ref _id);
            TaskCompletionSource<JObject> attente =
                new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            _attentes[id] = attente;
            JObject message = new JObject { ["id"] = id, ["method"] = methode };
            if (parametres != null) message["params"] = JObject.FromObject(parametres);
            ArraySegment<byte> octets = new ArraySegment<byte>(Encoding.UTF8.GetBytes(message.ToString(Formatting.None)));
            // Messages leave one after the other, in the order of the calls.
            lock (_attentes)
            {
                _envoi = _envoi.ContinueWith(
                    t => _ws.SendAsync(octets, WebSocketMessageType.Text, true, CancellationToken.None),
                    TaskScheduler.Default).Unwrap();
            }
            return attente.Task;
        }

        private async Task Recevoir()
        {
            byte[] tampon = new byte[65536];
            MemoryStream message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult r = await _ws.ReceiveAsync(new ArraySegment<byte>(tampon), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    message.Write(tampon, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    JObject m = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                    TaskCompletionSource<JObject> attente;
                    if (m["id"] == null) _ui.Post(delegate { Traiter((string)m["method"], (JObject)m["params"]); }, null);
                    else if (!_attentes.TryRemove((int)m["id"], out attente)) continue;
                    else if (m["error"] != null) attente.SetException(new InvalidOperationException((string)m["error"]["message"]));
                    else attente.SetResult((JObject)m["result"]);
                }
            }
            catch (Exception) { }
        }

        private void Traiter(string methode, JObject p)
        {
            if (_ws.State != WebSocketState.Open) return;
            if (methode == "Fetch.requestPaused") Intercepter(p);
            else if (methode == "Page.frameRequestedNavigation")
            {
                // http and https navigations are raised when their request reaches Fetch.
                string url = (string)p["url"];
                if ((string)p["frameId"] == _cible && !url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) Commencer(url);
            }
            else if (methode == "Page.windowOpen")
            {
                CoreWebView2NewWindowRequestedEventArgs e = new CoreWebView2NewWindowRequestedEventArgs { Uri = (string)p["url"] };
                if (NewWindowRequested != null) NewWindowRequested(this, e);
                // Chromium has already opened the window, so a handled request closes every target
                // this page opened, whereas the SDK never opens the window at all.
                if (e.Handled) FermerFenetres();
            }
            else if (methode == "Browser.downloadWillBegin")
            {
                CoreWebView2DownloadStartingEventArgs e = new CoreWebView2DownloadStartingEventArgs
                {
                    ResultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "Downloads", (string)p["suggestedFilename"])
                };
                if (DownloadStarting != null) DownloadStarting(this, e);
                _telechargements[(string)p["guid"]] = e;
            }
            else if (methode == "Browser.downloadProgress" && (string)p["state"] == "completed")
            {
                // The file lands in the temporary folder under the download's guid.
                string guid = (string)p["guid"];
                CoreWebView2DownloadStartingEventArgs e;
                if (!_telechargements.TryGetValue(guid, out e)) return;
                _telechargements.Remove(guid);
                File.Delete(e.ResultFilePath);
                File.Move(Path.Combine(_dossierTemp, guid), e.ResultFilePath);
            }
            else if (Evenement != null) Evenement(methode, p);
        }

        private bool Commencer(string url)
        {
            CoreWebView2NavigationStartingEventArgs e = new CoreWebView2NavigationStartingEventArgs { Uri = url };
            if (NavigationStarting != null) NavigationStarting(this, e);
            return e.Cancel;
        }

        // Every request stops here: main-frame documents raise NavigationStarting, mapped hosts are
        // answered from their folder, the rest goes on to the network.
        private void Intercepter(JObject p)
        {
            string id = (string)p["requestId"];
            Uri url = new Uri((string)p["request"]["url"]);
            bool document = (string)p["resourceType"] == "Document" && (string)p["frameId"] == _cible;
            string dossier;
            if (document && Commencer(url.AbsoluteUri)) Appel("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" });
            else if (url.Scheme != Uri.UriSchemeHttps || !_dossiers.TryGetValue(url.Host, out dossier))
                Appel("Fetch.continueRequest", new { requestId = id });
            else
            {
                string fichier = Path.Combine(dossier, Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/'));
                bool existe = File.Exists(fichier);
                if (document) Statut = existe ? 200 : 404;
                Appel("Fetch.fulfillRequest", new
                {
                    requestId = id,
                    responseCode = existe ? 200 : 404,
                    responseHeaders = new[] { new { name = "Content-Type", value = existe ? MimeMapping.GetMimeMapping(fichier) : "text/plain" } },
                    body = Convert.ToBase64String(existe ? File.ReadAllBytes(fichier) : Encoding.ASCII.GetBytes("404"))
                });
            }
        }

        // A new window that a handler took care of is closed in Chromium too.
        private async void FermerFenetres()
        {
            JObject r = await Appel("Target.getTargets");
            foreach (JToken t in r["targetInfos"])
            {
                if ((string)t["openerId"] == _cible) Appel("Target.closeTarget", new { targetId = (string)t["targetId"] });
            }
        }

        // Closes this page's connection: the Chromium this process started is closed with it,
        // one that another process started only loses this page.
        internal void Fermer()
        {
            Appel(_env.Chromium != null ? "Browser.close" : "Page.close");
            _reception.Wait(5000);
            if (_env.Chromium != null && !_env.Chromium.WaitForExit(5000)) _env.Chromium.Kill();
            _ws.Abort();
            _ws.Dispose();
        }
    }
}
