/*
 * Runs PrineZa.exe as a child process with a mode and a log path, and judges each mode by the
 * trimmed log it leaves. Lancer returns that log only after the child exits with code 0 within 90
 * seconds, and Copier builds program copies from top-level files alone. The window test polls the
 * page through Page, which returns the script's JSON-encoded result, inside Attendre's loop of
 * about 30 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// The jobs run through the built program: a process under mono for the two modes, and the window
// on its own UI thread. One class, so that no two of them share Chromium's profile at once.
public class TestsPrineZa
{
    private static readonly string Dossier = AppDomain.CurrentDomain.BaseDirectory;

    private static string Lancer(string dossier, string mode, string path = null)
    {
        // GetTempFileName creates an empty file; the program is given that name plus .log, a
        // different path, as its log.
        string journal = Path.GetTempFileName() + ".log";
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dossier, "PrineZa.exe") + "\" " + mode + " \"" + journal + "\"");
        psi.UseShellExecute = false;
        if (path != null) psi.EnvironmentVariables["PATH"] = path;
        using (Process p = Process.Start(psi))
        {
            Assert.True(p.WaitForExit(90000));
            Assert.Equal(0, p.ExitCode);
        }
        return File.ReadAllText(journal).Trim();
    }

    private static void Copier(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (string f in Directory.GetFiles(source)) File.Copy(f, Path.Combine(destination, Path.GetFileName(f)), true);
    }

    [Fact]
    public void TesteLiensClasseLesQuatorzeAdresses()
    {
        string journal = Lancer(Dossier, "--test-links");
        // Fifteen lines, the last being the 14/14 summary checked next.
        Assert.Equal(15, journal.Split('\n').Length);
        Assert.EndsWith("OK test des liens : 14/14 OK", journal);
    }

    [Fact]
    public void VerifieLitLaPageDuSite()
    {
        string journal = Lancer(Dossier, "--verify");
        Assert.Matches(@"^OK ok \| webview2=\d+\.\d+\.\d+\.\d+ \| titre=""PrineZa"" \| details=\{", journal);
        Assert.Contains("\"p\":true", journal);
        Assert.Contains("\"ua\":true", journal);
    }

    [Fact]
    public void VerifieSignaleSesEchecs()
    {
        string copie = Path.Combine(Path.GetTempPath(), "PrineZa-sans-site");
        // Copier takes only the folder's own files, so this copy has no site subfolder and
        // navigation is expected to fail.
        Copier(Dossier, copie);
        Assert.StartsWith("ECHEC navigation echouee", Lancer(copie, "--verify"));
        // With PATH set to a folder that does not exist, chromium, which is started by name,
        // cannot be found.
        Assert.StartsWith("ECHEC demarrage impossible", Lancer(Dossier, "--verify", "/nonexistent"));
    }

    [Fact]
    public void FenetreGardeSesPagesEtRangeLesTelechargements()
    {
        string facture = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "facture.txt");
        if (File.Exists(facture)) File.Delete(facture);
        // Under the test runner the program's folder is the test host's: the site is put there.
        string site = Path.Combine(Programme.DossierApplication(), "site");
        // Only a site folder that this test created is deleted afterwards.
        bool copie = !Directory.Exists(site);
        Copier(Path.Combine(Dossier, "site"), site);
        Fenetre fenetre = null;
        // The form is created and run on its own STA thread, as WinForms needs, which leaves the
        // test thread free to block in Page.
        Thread ui = new Thread(() => { fenetre = new Fenetre(false, null); Application.Run(fenetre); });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        try
        {
            // ExecuteScriptAsync returns JSON, so the expected string keeps its quotes.
            Attendre(() => fenetre != null && fenetre.Controls[0] is WebView2 && Page(fenetre, "document.readyState + location.href")
                == "\"completehttps://prineza.example/index.html\"");
            foreach (string dehors in new[] { "https://wa.me/50900000000", "https://prineza.example/accueil.html" })
            {
                // A navigation that went through would load a new document without window.reste;
                // reading 1 after 1.5 s means it was refused.
                Page(fenetre, "window.reste = 1; location.href = '" + dehors + "'");
                Thread.Sleep(1500);
                Assert.Equal("1", Page(fenetre, "window.reste"));
            }
            Page(fenetre, "location.href = 'https://prineza.example/commande.html?boutique=demo'");
            Attendre(() => Page(fenetre, "location.href") == "\"https://prineza.example/commande.html?boutique=demo\"");
            // window.open is expected to load suivi.html in this same page.
            Page(fenetre, "window.open('https://prineza.example/suivi.html')");
            Attendre(() => Page(fenetre, "location.href") == "\"https://prineza.example/suivi.html\"");
            Page(fenetre, "var a = document.createElement('a'); a.href = 'data:text/plain,bonjour'; " +
                "a.download = 'facture.txt'; document.body.appendChild(a); a.click()");
            Attendre(() => File.Exists(facture));
            Assert.Equal("bonjour", File.ReadAllText(facture));
        }
        finally
        {
            if (File.Exists(facture)) File.Delete(facture);
            // Close has to run on the UI thread; it ends Application.Run, so the thread can then
            // be joined.
            if (fenetre != null) fenetre.Invoke(new Action(fenetre.Close));
            ui.Join(30000);
            if (copie) Directory.Delete(site, true);
        }
    }

    private static string Page(Form fenetre, string script)
    {
        WebView2 web = (WebView2)fenetre.Controls[0];
        // Null until the control's CoreWebView2 exists, which keeps Attendre polling; Result
        // blocks only this test thread.
        return web.CoreWebView2 == null ? null : web.ExecuteScriptAsync(script).Result;
    }

    private static void Attendre(Func<bool> condition)
    {
        // At most 150 checks 200 ms apart, about 30 seconds, before the assertion fails.
        for (int i = 0; !condition(); i++)
        {
            Assert.True(i < 150, "delai depasse ");
            Thread.Sleep(200);
        }
    }
}
