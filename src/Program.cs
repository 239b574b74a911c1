/*
 * Chooses one of three start modes from the command line: a test run that sorts a folder into a
 * report, a screenshot of the settings window, or the main window. Normal starts keep a single
 * running copy through a named mutex. Every path returns 0, including a failed test run.
 */
namespace TriMusiqueFacile;

using System.Text;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Four arguments are needed so that args[1] to args[3] exist: --essai, then the source
        // folder, the output folder and the report path.
        if (args.Length >= 4 && args[0] == "--essai") return Essai(args[1], args[2], args[3]);
        // --capture-reglages fait une image de la fenêtre des réglages.
        if (args.Contains("--capture-reglages"))
        {
            ApplicationConfiguration.Initialize();
            Marques.Charger();
        }
        int cr = Array.IndexOf(args, "--capture-reglages");
        if (cr >= 0 && cr + 1 < args.Length)
        {
            FenetreReglages f = new(Reglages.Charger());
            // The 800 ms delay lets the window finish drawing before DrawToBitmap copies it.
            // Closing the window afterwards ends Application.Run.
            f.Shown += async (_, _) => { await Task.Delay(800); using Bitmap bm = new(f.Width, f.Height); f.DrawToBitmap(bm, new(0, 0, f.Width, f.Height)); bm.Save(args[cr + 1]); f.Close(); };
            Application.Run(f);
            return 0;
        }
        // In capture mode the mutex name includes the process id, so a capture run never collides
        // with the running copy or with another capture.
        bool enCapture = args.Contains("--capture");
        using Mutex unique = new(true, enCapture ? "TriMusiqueFacile-capture-" + Environment.ProcessId : "TriMusiqueFacile-une-seule-fois", out bool premier);
        if (!premier)
        {
            // Sets the named event so the running copy can react. If no such event exists,
            // OpenExisting throws and this launch simply ends.
            try { using EventWaitHandle h = EventWaitHandle.OpenExisting("TriMusiqueFacile-montrer"); h.Set(); }
            catch { }
            return 0;
        }
        ApplicationConfiguration.Initialize();
        Marques.Charger();
        FenetrePrincipale f2 = new(args.Contains("--cache"));
        int i = Array.IndexOf(args, "--capture");
        if (i >= 0 && i + 1 < args.Length) f2.Capture = args[i + 1];
        Application.Run(f2);
        return 0;
    }

    // Les prouesses à vérifier une par une, sur un faux monde :
    //   TriMusiqueFacile --essai <dossier du monde> <dossier de sortie> <chemin du rapport>
    //   ESSAI_ANNULER=1  : dérouler ensuite l'annulation depuis le tout dernier.
    private static int Essai(string src, string sortie, string rapport)
    {
        StringBuilder sb = new();
        try
        {
            Marques.Charger();
            Reglages r = new()
            {
                DossierKaraoke = Path.Combine(sortie, "Karaoke"),
                DossierMusique = Path.Combine(sortie, "Musique"),
            };
            r.DossiersSurveilles.Add(src);
            r.QualiteMp3 = Environment.GetEnvironmentVariable("ESSAI_QUALITE") ?? "320";
            Trieur t = new(r, new Journal(Path.Combine(sortie, "journal-essai.txt"))) { SansAttente = true };
            // Each sorting event becomes one report line: the genre padded to eight columns, then
            // the file name, destination and message.
            t.Signal += e => sb.AppendLine($"{e.Genre,-8} {Path.GetFileName(e.Fichier)}  =>  {e.Destination}  {e.Message}");
            int avances = t.Ranger(src, f => !f.EndsWith(".part", StringComparison.OrdinalIgnoreCase));
            sb.AppendLine("Fichiers rangés : " + avances);
            if (Environment.GetEnvironmentVariable("ESSAI_ANNULER") == "1")
            {
                // A second Journal on the same file reads back what the sort recorded. Newlines in
                // each undo result are flattened so that each result stays on one report line.
                Journal j = new(Path.Combine(sortie, "journal-essai.txt"));
                while (j.Nombre > 0) sb.AppendLine(j.AnnulerDernier([r.DossierKaraoke, r.DossierMusique]).Replace('\n', ' '));
            }
        }
        catch (Exception e) { sb.AppendLine("ERREUR " + e); }
        // The report is written even after an exception, in UTF-8 without a byte order mark.
        File.WriteAllText(rapport, sb.ToString(), new UTF8Encoding(false));
        return 0;
    }
}

// Sur .NET Framework, le SDK ne génère pas ApplicationConfiguration : la voici à la main.
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
