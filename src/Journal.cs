using System.Text;

namespace TriMusiqueFacile;

/// <summary>
/// Le carnet d'annulation : ce que l'appli a fait sur le disque.
/// Déplacements, fichiers créés, originaux envoyés à la corbeille,
/// regroupés par « lot » (un nettoyage = un lot = un seul clic pour tout défaire).
///
/// Si le fichier du carnet manque ou est illisible, l'appli démarre
/// tout de même. Et l'annulation ne casse rien : un fichier qui n'est
/// plus là, on le compte et on passe.
/// </summary>
public sealed class Journal
{
    /// <summary>
    /// One recorded disk action. A and B are stored as empty strings rather than null, so they
    /// write back cleanly to the tab-separated file.
    /// </summary>
    private sealed class Op
    {
        public string Type; // Deplace / Cree / Corbeille
        public string A;    // Deplace : où était le fichier
        public string B;    // Deplace : où il est allé · Cree : le fichier créé
    }

    private sealed class Lot
    {
        /// <summary>
        /// Taken from DateTime.Now.Ticks when the outermost Debut runs.
        /// </summary>
        public long Id;
        public string Titre;
        public List<Op> Ops = new List<Op>();
    }

    private Lot courant;
    private readonly List<Lot> lots = new List<Lot>();
    private readonly string Fichier;
    private readonly object verrou = new object();
    private int profondeur;

    public Journal(string fichier = null)
    {
        Fichier = fichier ?? Path.Combine(Reglages.DossierAppli, "journal.txt");
        try
        {
            if (!File.Exists(Fichier)) return;
            Lot l = null;
            foreach (var ligne in File.ReadAllLines(Fichier, Encoding.UTF8))
            {
                var c = ligne.Split('\t');
                // An "O" line read before any "L" line is dropped, because there is no lot to
                // attach it to.
                if (c[0] == "L" && c.Length >= 3)
                {
                    // If this parse fails, the catch below stops the whole load, and the lots read
                    // before the bad line are kept.
                    l = new Lot { Id = long.Parse(c[1]), Titre = c[2] };
                    lots.Add(l);
                }
                else if (c[0] == "O" && c.Length >= 4 && l != null)
                    l.Ops.Add(new Op { Type = c[1], A = c[2], B = c[3] });
            }
            // Pas besoin de garder des semaines d'historique pour annuler.
            if (lots.Count > 500)
            {
                // Keeps the newest 500 lots, since the oldest ones are at the front of the list.
                lots.RemoveRange(0, lots.Count - 500);
                Reecrire();
            }
        }
        catch { /* journal muet, l'appli tourne quand même */ }
    }

    public int Nombre { get { lock (verrou) return lots.Count; } }
    public string DernierTitre { get { lock (verrou) return lots.Count > 0 ? lots[lots.Count - 1].Titre : null; } }
    public int Profondeur { get { lock (verrou) return profondeur; } }

    // Les lots peuvent s'imbriquer : seul l'appel le plus extérieur ouvre
    // un lot, et seul le Fin qui lui répond l'enregistre. L'annulation
    // défait ainsi tout le nettoyage d'un coup.
    public void Debut(string titre)
    {
        lock (verrou)
        {
            // Only the move from depth 0 to 1 creates a lot; nested calls only count. Tabs in the
            // title are replaced because a tab is the field separator on disk.
            if (profondeur++ == 0)
                courant = new Lot { Id = DateTime.Now.Ticks, Titre = titre.Replace('\t', ' ') };
        }
    }

    // Referme les lots ouverts jusqu'à revenir à la profondeur p.
    public void Ramener(int p)
    {
        while (Profondeur > p) Fin();
    }

    public void Ajouter(string type, string a, string b)
    {
        lock (verrou)
        {
            // With no lot open, the action is not recorded and so cannot be undone.
            var l = courant; if (l == null) return;
            l.Ops.Add(new Op { Type = type, A = a ?? "", B = b ?? "" });
        }
    }

    public void Fin()
    {
        lock (verrou)
        {
            // Stays at zero when Fin is called too many times, so the next Debut still opens a new
            // lot.
            if (profondeur > 0) profondeur--;
            if (profondeur > 0) return;             // lot encore ouvert au-dessus
            var l = courant;
            // An empty lot is thrown away, so no "undo" entry exists for a clean-up that changed
            // nothing.
            if (l == null || l.Ops.Count == 0) { courant = null; return; }
            lots.Add(l);
            try { File.AppendAllText(Fichier, Texte(l), new UTF8Encoding(false)); }
            catch { /* pas grave, l'action est déjà faite */ }
            courant = null;
        }
    }

    /// <summary>
    /// Le dossier lui-même a bougé : toutes les entrées du journal qui
    /// mentionnaient l'ancien chemin sont réécrites, sans quoi l'annulation
    /// chercherait des fichiers qui ne sont plus là.
    /// </summary>
    public void RemplacerRacine(string ancien, string nouveau)
    {
        // The trailing separator stops "C:\Music" from matching "C:\Music2\...".
        string ba = Path.GetFullPath(ancien).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string nv = Path.GetFullPath(nouveau).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        lock (verrou)
        {
            string R(string p) => p.StartsWith(ba, StringComparison.OrdinalIgnoreCase) ? nv + p.Substring(ba.Length) : p;
            foreach (var l in lots)
                foreach (var o in l.Ops) { o.A = R(o.A); o.B = R(o.B); }
            // The paths in memory are already rewritten even if saving fails.
            try { Reecrire(); } catch { }
        }
    }

    private static string Texte(Lot l)
    {
        var sb = new StringBuilder();
        sb.Append("L\t").Append(l.Id).Append('\t').Append(l.Titre).Append('\n');
        foreach (var o in l.Ops)
            sb.Append("O\t").Append(o.Type).Append('\t').Append(o.A).Append('\t').Append(o.B).Append('\n');
        return sb.ToString();
    }

    private void Reecrire()
    {
        var sb = new StringBuilder();
        foreach (var l in lots) sb.Append(Texte(l));
        File.WriteAllText(Fichier, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Défait le dernier lot. Chaque fichier ramené à sa place est
    /// signalé à <paramref name="remisEnPlace"/>.
    /// </summary>
    /// <param name="racinesProtegees">Dossiers à ne jamais laisser partir, même vides.</param>
    public string AnnulerDernier(IEnumerable<string> racinesProtegees, Action<string> remisEnPlace = null)
    {
        // The lot is taken under the lock, but the undo work runs outside it. It is removed from
        // the list only at the end.
        Lot l;
        lock (verrou)
        {
            if (lots.Count == 0) return "Il n'y a rien à annuler.";
            l = lots[lots.Count - 1];
        }

        // One trash operation anywhere in the lot decides the fate of every created file in it.
        bool corbeille = l.Ops.Any(o => o.Type == "Corbeille");
        int moves = 0, ratees = 0;
        var dossiersTouches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // À l'envers : la dernière chose faite est la première à défaire.
        for (int i = l.Ops.Count - 1; i >= 0; i--)
        {
            var o = l.Ops[i];
            try
            {
                if (o.Type == "Deplace")
                {
                    // Nothing is moved back if the file is gone from its new place or if something
                    // already sits at its old place. Both cases count as failed.
                    if (File.Exists(o.B) && !File.Exists(o.A))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(o.A));
                        File.Move(o.B, o.A);
                        dossiersTouches.Add(Path.GetDirectoryName(o.B));
                        moves++;
                        remisEnPlace?.Invoke(o.A);
                    }
                    else ratees++; // déplacé depuis : on ne touche pas l'autre
                }
                else if (o.Type == "Cree" && !corbeille && File.Exists(o.B))
                {
                    // Si les originaux sont à la corbeille, on le garde : c'est
                    // la seule copie qui reste.
                    File.Delete(o.B);
                    dossiersTouches.Add(Path.GetDirectoryName(o.B));
                }
            }
            catch { ratees++; }
        }

        // Les dossiers devenus vides disparaissent aussi, en remontant.
        // D'abord les plus profonds : un sous-dossier encore là empêcherait
        // de retirer son parent.
        var protegees = new HashSet<string>(
            racinesProtegees.Where(r => !string.IsNullOrEmpty(r)).Select(r => Path.GetFullPath(r).TrimEnd('\\')),
            StringComparer.OrdinalIgnoreCase);
        // Longest paths first, so the deepest folders are handled first.
        foreach (var d in dossiersTouches.OrderByDescending(x => x.Length))
        {
            string dir = d;
            // Climbs from this folder toward the root while each folder exists, is empty and is
            // not protected. A failed delete stops the climb.
            while (!string.IsNullOrEmpty(dir) && !protegees.Contains(dir.TrimEnd('\\')) && Directory.Exists(dir)
                   && !Directory.EnumerateFileSystemEntries(dir).Any())
            {
                try { Directory.Delete(dir); } catch { break; }
                dir = Path.GetDirectoryName(dir);
            }
        }

        lock (verrou)
        {
            // The lot is dropped even when some operations failed, so a second undo moves on to
            // the lot before it.
            lots.Remove(l);
            try { Reecrire(); } catch { }
        }

        string rendu = "Annulé : " + l.Titre + " (" + moves + " fichier" + (moves > 1 ? "s" : "") + " remis à sa place).";
        if (corbeille)
            rendu += "\nLes originaux étaient partis à la corbeille : le .zip fabriqué est gardé.";
        if (ratees > 0)
            rendu += "\n" + ratees + " fichier(s) n'étaient plus là ou n'ont pas pu être remis.";
        return rendu;
    }
}
