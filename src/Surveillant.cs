namespace TriMusiqueFacile;

// Le veilleur : des yeux sur chaque dossier surveillé, et une minuterie comme filet
// qui relance un tour complet au moins chaque minute.
public sealed class Surveillant : IDisposable
{
    private readonly Reglages R;
    public volatile bool Bloque;     // pendant une réparation à la main
    private int demandeManuelle;
    public event Action<int>? TourDemandeFini;
    private int occupe;
    private DateTime dernierTourComplet = DateTime.MinValue;
    private readonly Trieur T;
    private readonly System.Threading.Timer minuterie;
    private readonly List<FileSystemWatcher> yeux = [];
    private volatile bool aFaire = true;  // True = le premier tour, tout de suite

    public Surveillant(Reglages r, Trieur t)
    {
        R = r; T = t;
        // Checks every 5 s after a first wait of 2 s; Tour itself decides whether there is work.
        minuterie = new System.Threading.Timer(_ => Tour(), null, 2000, 5000);
        Reprendre();
    }

    // Les surveillances reposent sur les réglages : rejouées à chaque changement.
    public void Reprendre()
    {
        foreach (var f in yeux) f.Dispose();
        yeux.Clear();
        foreach (string d in R.DossiersSurveilles.Where(Directory.Exists))
        {
            try
            {
                // A folder that cannot be watched is skipped, and the timer still covers it.
                FileSystemWatcher w = new(d) { IncludeSubdirectories = true, EnableRaisingEvents = true };
                // Handlers only raise the flag; the sorting is done on the timer thread.
                w.Created += (_, _) => aFaire = true;
                w.Renamed += (_, _) => aFaire = true;
                w.Changed += (_, _) => aFaire = true;
                yeux.Add(w);
            }
            catch { }
        }
        aFaire = true;
    }

    public void Maintenant() => aFaire = true;
    public void Demander() { Interlocked.Exchange(ref demandeManuelle, 1); aFaire = true; }  // une demande à la main : elle range même en veille

    private void Tour()
    {
        if (Bloque || !R.PremierLancementFait) return;
        bool manuel = Volatile.Read(ref demandeManuelle) == 1;
        if (!R.SurveillanceActive && !manuel) return;         // en veille, rien ne se range tout seul
        // Rien de signalé : un tour complet au plus chaque minute.
        if (!aFaire && DateTime.Now - dernierTourComplet < TimeSpan.FromMinutes(1)) return;
        // Keeps passes from overlapping when one runs longer than the 5 s tick.
        if (Interlocked.Exchange(ref occupe, 1) == 1) return;
        int ramasse = 0;
        // Flags are cleared before the work, so events that come in during a pass cause another
        // pass.
        try { aFaire = false; manuel |= Interlocked.Exchange(ref demandeManuelle, 0) == 1; dernierTourComplet = DateTime.Now;
            foreach (string d in R.DossiersSurveilles.ToList())
                ramasse += T.Ranger(d, Pret);
        }
        catch { }
        finally { Interlocked.Exchange(ref occupe, 0); }
        // Raised even if the pass threw, with the count reached so far.
        if (manuel) TourDemandeFini?.Invoke(ramasse);
    }

    private static bool Pret(string f)
    {
        try
        {
            if (f.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) return false;
            FileInfo fi = new(f);
            // A file written less than 3 s ago is counted as still downloading.
            if (!fi.Exists || DateTime.Now - fi.LastWriteTime < TimeSpan.FromSeconds(3)) return false;
            return Outils.Libre(f);   // libre = plus personne ne l'écrit : téléchargement fini
        }
        catch { return false; }
    }
    public void Dispose() { minuterie.Dispose(); foreach (var f in yeux) f.Dispose(); }
}
