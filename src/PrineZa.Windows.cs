/*
 * Hosts a local web application in a WebView2 window and keeps its own pages inside the window,
 * sending every other link to the system's default handler. Main reads the command line and picks
 * one of three runs: a link-classification self-test with no window, a hidden verification run, or
 * a normal run guarded by a named mutex so that a second launch exits at once. The window path
 * goes Main, then Fenetre, then Demarrer on Shown, then navigation, then NavigationCompleted, then
 * VerifierPage, then Close. The self-test and verification runs write their results as OK or ECHEC
 * lines to the console and to an optional log file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class Programme
{
    /// <summary>
    /// Virtual host name that Demarrer maps to the local site folder, so requests to it are served
    /// from disk.
    /// </summary>
    public const string HOTE = "prineza.example";
    /// <summary>
    /// Start page for the window and first self-test case; its path /index.html is in
    /// PAGES_APPLICATION, so it counts as internal.
    /// </summary>
    public const string PAGE = "https://prineza.example/index.html";

    [STAThread]
    private static int Main(string[] args)
    {
        bool verifie = false;
        bool tester = false;
        string journal = null;
        // Flags are accepted in either spelling, unknown arguments are ignored, and only the first
        // argument ending in .log (any case) becomes the log path; for example, "--verify run.log"
        // gives verifie true and journal "run.log".
        foreach (string a in args)
        {
            if (a == "--verifie" || a == "--verify") verifie = true;
            else if (a == "--teste-liens" || a == "--test-links") tester = true;
            else if (journal == null && a.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) journal = a;
        }

        // Mode autonome : vérifie quelles adresses restent dans l'application
        // et lesquelles sont ouvertes dans le navigateur du système.
        if (tester) return TesterLiens(journal);

        Mutex instance = null;
        // Verification runs skip the mutex so they can run beside a normal instance.
        if (!verifie)
        {
            bool createdNew;
            // The mutex is created already owned and held until the finally block disposes it
            // after the window closes.
            instance = new Mutex(true, "PrineZa.Desktop.SingleInstance", out createdNew);
            if (!createdNew) return 0;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            // Run blocks until the window closes, and a verification run closes its window itself.
            Application.Run(new Fenetre(verifie, journal));
        }
        finally
        {
            if (instance != null) instance.Dispose();
        }
        // Window runs return 0 even when verification logged ECHEC; only the link self-test
        // reports failure through the exit code.
        return 0;
    }

    private static int TesterLiens(string journal)
    {
        // Each case pairs a URL with its expected class, and only EstPageApplication is exercised
        // here.
        string[][] cas = new string[][]
        {
            new string[] { Programme.PAGE, "INTERNE" },
            new string[] { "https://" + Programme.HOTE + "/", "INTERNE" },
            new string[] { "https://" + Programme.HOTE + "/commande.html?boutique=demo", "INTERNE" },
            new string[] { "https://" + Programme.HOTE + "/index.html#rapports", "INTERNE" },
            new string[] { "https://" + Programme.HOTE + "/accueil.html", "EXTERNE" },
            new string[] { "https://" + Programme.HOTE + "/accueil.html#tarifs", "EXTERNE" },
            new string[] { "https://" + Programme.HOTE + "/telecharger.html", "EXTERNE" },
            new string[] { "https://" + Programme.HOTE + "/conditions.html", "EXTERNE" },
            new string[] { "https://" + Programme.HOTE + "/confidentialite.html", "EXTERNE" },
            new string[] { "https://" + Programme.HOTE + "/verifier.html", "EXTERNE" },
            new string[] { "https://" + Programme.HOTE + "/approuve.html", "EXTERNE" },
            new string[] { "https://" + Programme.HOTE + "/telechargement/PrineZa-Setup-x64.exe", "EXTERNE" },
            new string[] { "https://wa.me/50900000000", "EXTERNE" },
            new string[] { "mailto:contact@" + Programme.HOTE, "EXTERNE" }
        };
        int echecs = 0;
        foreach (string[] c in cas)
        {
            string attendu = c[1];
            // For example, ".../accueil.html#tarifs" reduces to "/accueil.html", which is not
            // listed, so it gives EXTERNE as expected.
            string obtenu = EstPageApplication(c[0]) ? "INTERNE" : "EXTERNE";
            bool ok = obtenu == attendu;
            if (!ok) echecs++;
            EcrireLigne(journal, ok, c[0] + " -> " + obtenu + (ok ? "" : " (attendu " + attendu + ")"));
        }
        // With one mismatch among the 14 cases this prints "13/14 OK" as ECHEC, and the method
        // returns 1.
        EcrireLigne(journal, echecs == 0, "test des liens : " + (cas.Length - echecs) + "/" + cas.Length + " OK");
        return echecs == 0 ? 0 : 1;
    }

    /// <summary>
    /// Appends the line to the log when one is given, then echoes it to the console; any exception
    /// is swallowed so logging can never stop the test.
    /// </summary>
    private static void EcrireLigne(string journal, bool ok, string texte)
    {
        try
        {
            string ligne = (ok ? "OK" : "ECHEC") + " " + texte + Environment.NewLine;
            if (!string.IsNullOrEmpty(journal)) File.AppendAllText(journal, ligne);
            Console.WriteLine(ligne);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Exact paths compared case-insensitively after the query and fragment are stripped; any other
    /// path on the same host is external.
    /// </summary>
    private static readonly string[] PAGES_APPLICATION = new string[]
    {
        "/", "/index.html", "/commande.html", "/cuisine.html", "/suivi.html"
    };

    public static bool EstPageApplication(string uri)
    {
        if (string.IsNullOrEmpty(uri)) return false;
        const string prefixe = "https://" + HOTE;
        if (!uri.StartsWith(prefixe, StringComparison.OrdinalIgnoreCase)) return false;

        // On isole le chemin en retirant la requête (?...) et l'ancre (#...).
        string chemin = uri.Substring(prefixe.Length);
        int coupe = chemin.IndexOfAny(new char[] { '?', '#' });
        if (coupe >= 0) chemin = chemin.Substring(0, coupe);
        if (chemin.Length == 0) chemin = "/";

        foreach (string page in PAGES_APPLICATION)
        {
            if (string.Equals(chemin, page, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Engine-generated URLs (about:, blob:, data:) may load in place; this check is used only in
    /// NavigationStarting.
    /// </summary>
    public static bool EstInterneMoteur(string uri)
    {
        return uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
            || uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)
            || uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase);
    }

    public static string DossierApplication()
    {
        return Path.GetDirectoryName(Application.ExecutablePath);
    }

    /// <summary>
    /// Passes the URL to the shell so the default browser or mail client opens it. Launch errors
    /// are ignored.
    /// </summary>
    public static void OuvrirDehors(string url)
    {
        if (!EstLienOuvrable(url)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    /// <summary>
    /// Only absolute http, https and mailto URIs are opened; anything else is silently dropped.
    /// </summary>
    private static bool EstLienOuvrable(string url)
    {
        Uri u;
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
        return u.Scheme == Uri.UriSchemeHttps
            || u.Scheme == Uri.UriSchemeHttp
            || u.Scheme == Uri.UriSchemeMailto;
    }
}

/// <summary>
/// One form serves both normal and verification runs. In a verification run, _fini makes sure only
/// the first outcome (timeout, navigation result or page check) is reported.
/// </summary>
sealed class Fenetre : Form
{
    private readonly bool _verifie;
    private readonly string _journal;
    private readonly WebView2 _web;
    private readonly System.Windows.Forms.Timer _minuteur;
    /// <summary>
    /// Set by whichever comes first, the timer tick or NavigationCompleted. Both run on the UI
    /// thread, so no lock is needed.
    /// </summary>
    private bool _fini;

    public Fenetre(bool verifie, string journal)
    {
        _verifie = verifie;
        _journal = journal;

        Text = "PrineZa";
        Width = 1280;
        Height = 860;
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(34, 64, 52);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch (Exception) { }
        // If no icon can be taken from the executable, a PrineZa.ico next to it is tried instead.
        if (Icon == null)
        {
            try
            {
                string ico = Path.Combine(Programme.DossierApplication(), "PrineZa.ico");
                if (File.Exists(ico)) Icon = new Icon(ico);
            }
            catch (Exception) { }
        }
        ShowIcon = true;

        _web = new WebView2();
        _web.Dock = DockStyle.Fill;
        _web.DefaultBackgroundColor = Color.FromArgb(34, 64, 52);
        Controls.Add(_web);

        // The verification window is still shown, but minimized, fully transparent and kept off
        // the taskbar, so Shown fires and Demarrer runs unseen.
        if (_verifie)
        {
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
            Opacity = 0;
        }

        // Demarrer is async void, so it must handle its own exceptions; the catch there covers all
        // of start-up.
        Shown += delegate { Demarrer(); };
        FormClosing += delegate
        {
            // The control is disposed only if its core was ever created.
            if (_web != null && _web.CoreWebView2 != null)
            {
                try { _web.Dispose(); }
                catch (Exception) { }
            }
        };

        _minuteur = new System.Windows.Forms.Timer();
        // A one-shot 30-second timeout that is started only in verification runs; stopping it on
        // the first tick keeps it from firing again.
        _minuteur.Interval = 30000;
        _minuteur.Tick += delegate
        {
            _minuteur.Stop();
            if (_fini) return;
            _fini = true;
            Ecrire(false, "delai depasse : la page ne s'est pas chargee");
            if (_verifie) Close();
        };
    }

    private async void Demarrer()
    {
        try
        {
            string dossierDonnees = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PrineZa", "Donnees");
            // The profile folder is created before the environment uses it, so cookies and storage
            // persist between runs.
            Directory.CreateDirectory(dossierDonnees);

            // This version string is reported only in the verification success line.
            string version = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, dossierDonnees, null);
            await _web.EnsureCoreWebView2Async(env);

            CoreWebView2 c = _web.CoreWebView2;
            c.Settings.IsStatusBarEnabled = false;
            c.Settings.AreDevToolsEnabled = false;
            // VerifierPage's "ua" field checks the page's user agent for this suffix. If setting
            // the agent fails, start-up continues without it.
            try { c.Settings.UserAgent = c.Settings.UserAgent + " PrineZaWindows/1.0"; }
            catch (Exception) { }
            c.Settings.AreDefaultContextMenusEnabled = true;
            c.Settings.IsZoomControlEnabled = true;
            c.Settings.AreBrowserAcceleratorKeysEnabled = true;

            string dossierSite = Path.Combine(Programme.DossierApplication(), "site");
            // Serves the "site" folder beside the executable under HOTE, with cross-origin access
            // denied.
            c.SetVirtualHostNameToFolderMapping(
                Programme.HOTE, dossierSite, CoreWebView2HostResourceAccessKind.DenyCors);

            c.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                // App pages and engine URLs proceed; every other navigation is cancelled and
                // handed to OuvrirDehors.
                if (Programme.EstPageApplication(e.Uri) || Programme.EstInterneMoteur(e.Uri)) return;
                e.Cancel = true;
                Programme.OuvrirDehors(e.Uri);
            };
            c.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
            {
                // No second WebView window is ever opened: app pages replace the current page, and
                // other links go outside.
                e.Handled = true;
                if (Programme.EstPageApplication(e.Uri)) { _web.Source = new Uri(e.Uri); return; }
                Programme.OuvrirDehors(e.Uri);
            };
            c.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e)
            {
                try
                {
                    // When the engine suggests no file name, a timestamp name such as
                    // "PrineZa-20240131-142005" is used; the file always lands in the user's
                    // Downloads folder.
                    string nom = string.IsNullOrEmpty(e.ResultFilePath)
                        ? "PrineZa-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")
                        : Path.GetFileName(e.ResultFilePath);
                    // The Downloads folder is built from the user profile path and created if
                    // missing. If this fails, the engine's suggested path is kept.
                    string dossier = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    Directory.CreateDirectory(dossier);
                    e.ResultFilePath = Path.Combine(dossier, nom);
                }
                catch (Exception) { }
            };

            _web.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
            {
                // Only the first completion counts, and only in a verification run; in a normal
                // run this handler does nothing.
                if (_verifie && !_fini)
                {
                    _fini = true;
                    // On success VerifierPage closes the window itself.
                    if (e.IsSuccess) VerifierPage(version);
                    else
                    {
                        Ecrire(false, "navigation echouee : " + e.WebErrorStatus);
                        Close();
                    }
                }
            };

            // The timer starts before Source is set, so the timeout covers the whole load.
            if (_verifie) _minuteur.Start();
            _web.Source = new Uri(Programme.PAGE);
        }
        catch (Exception ex)
        {
            // A verification run logs the error and closes so it ends, while a normal run explains
            // the error in a dialog first.
            if (_verifie)
            {
                Ecrire(false, "demarrage impossible : " + ex.Message);
                Close();
            }
            else
            {
                MessageBox.Show(
                    "Impossible de démarrer PrineZa.\n\n" + ex.Message +
                    "\n\nWindows 10/11 doit être à jour. Si le message parle de WebView2, installez " +
                    "« Microsoft Edge WebView2 Runtime » (gratuit) puis relancez PrineZa.",
                    "PrineZa", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }
    }

    /// <summary>
    /// ExecuteScriptAsync returns JSON text, so titre is a quoted string and details is an object
    /// literal or a quoted error message.
    /// </summary>
    private async void VerifierPage(string version)
    {
        try
        {
            string titre = await _web.ExecuteScriptAsync("document.title");
            // Attend que la page de l'application soit prête (document chargé et
            // champ de connexion présent).
            for (int i = 0; i < 12; i++)
            {
                // Polls up to 12 times, 500 ms apart (about 6 seconds), then continues whether or
                // not the page became ready.
                string pret = await _web.ExecuteScriptAsync(
                    "document.readyState + '|' + !!document.getElementById('authLoginEmail')");
                // The JSON result is quoted, for example "\"complete|true\"", so a substring test
                // is used instead of equality.
                if (pret.IndexOf("complete|true", StringComparison.OrdinalIgnoreCase) >= 0) break;
                await Task.Delay(500);
            }
            // Opens the about dialog if the page defines openModal, then waits 1.8 s for it to
            // fill in before reading its text.
            await _web.ExecuteScriptAsync("try{if(typeof openModal==='function')openModal('about');}catch(e){}");
            await Task.Delay(1800);
            // Collects the page state in one call; any script error is returned as a string
            // instead of failing the call.
            string details = await _web.ExecuteScriptAsync(
                "(function(){try{\n" +
                "  function el(i){var e=document.getElementById(i);return e?e.textContent:null;}\n" +
                "  var info=document.getElementById('aboutInfoList');\n" +
                "  var v=(window.ZV_VERSION||{});\n" +
                "  return {u:location.href,s:typeof supabase,p:!!document.getElementById('authLoginEmail')," +
                "i:!!document.getElementById('zvCaiComptesWrap'),e:(window.__zvEnvNative||'')," +
                "ua:(navigator.userAgent.indexOf('PrineZaWindows')>=0),inst:!!window.__zvAppInstalleeInstalled," +
                "que:(navigator.userAgent.split(' ').slice(-2).join(' ')),dl:!!document.getElementById('zvDlWindowsTile')," +
                "ico:(document.querySelector('link[rel=icon]')||{}).href||'',ver:(v.numero||null),date:(v.dateLongue?v.dateLongue():null)," +
                "about:el('aboutAppVersion'),maj:(info?info.textContent.replace(/\\s+/g,' ').slice(-70):null)," +
                "notes:(el('aboutChangelogText')||'').slice(0,45)};\n" +
                "}catch(e){return String(e);}})()");
            Ecrire(true, "ok | webview2=" + version + " | titre=" + titre + " | details=" + details);
        }
        catch (Exception ex)
        {
            Ecrire(false, "verification impossible : " + ex.Message);
        }
        finally
        {
            // The finally block closes the window on every path, so a verification run always ends
            // once the check starts.
            Close();
        }
    }

    /// <summary>
    /// Uses the same line format as EcrireLigne and swallows write errors in the same way.
    /// </summary>
    private void Ecrire(bool ok, string texte)
    {
        try
        {
            string ligne = (ok ? "OK" : "ECHEC") + " " + texte + Environment.NewLine;
            if (!string.IsNullOrEmpty(_journal)) File.AppendAllText(_journal, ligne);
            Console.WriteLine(ligne);
        }
        catch (Exception) { }
    }
}
