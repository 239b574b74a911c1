using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace TriMusiqueFacile;

/// <summary>
/// Un nom de fichier karaoké découpé : code du disque, marque,
/// artiste et titre.
/// </summary>
public sealed class NomKaraoke
{
    /// <summary>
    /// Left empty when the first part does not look like a disc code.
    /// </summary>
    public string Code = "";       // forme du disque (DKL-260)
    /// <summary>
    /// The key used to look up a learned folder; it can differ from Code, for example "SC-8125" for
    /// "SC-8125-05".
    /// </summary>
    public string Disque = "";     // disque physique
    public string Serie = "";      // la marque (DKL, VTIH, M-1)
    public string Artiste = "";
    public string Titre = "";
    public string NomPropre = "";  // CODE - Artiste - Titre, ou « Artiste - Titre »
}

/// <summary>
/// Où ranger un disque karaoké. Les listes (.txt) des archives notent le
/// dossier d'où les fichiers ont été pris : disque → dossier et marque →
/// dossier sont appris dans ces listes et mémorisés.
/// </summary>
public static class Marques
{
    /// <summary>
    /// Line format: "S|brand|folder" or "D|disc|folder", with folders relative and without a drive
    /// letter.
    /// </summary>
    private static string FichierAppris
    {
        get { return Path.Combine(Reglages.DossierAppli, "karaokes-appris.txt"); }
    }

    // Rangements connus d'avance, par marque. Relatif = sans lettre de lecteur.
    private static readonly Dictionary<string, string> Connues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "AMHTZ", @"A-Major Digital Sets\AMHTZ A-Major Hitz" },
        { "AMAMS", @"A-Major Digital Sets\AMAMS A-Major Ameri-Sing" },
        { "AMKK",  @"A-Major Digital Sets\AMKK A-Major Kurrents" },
        { "SC",    @"Sound Choice" },
        { "SCG",   @"Sound Choice\SCG Sound Choice Gold" },
        { "CB",    @"Chart Busters" },
        { "BS",    @"Backstage" },
        { "AH",    @"AH All Hits (AH, AHVP)" },
        { "AYR",   @"AYR At Your Request" },
        { "CC",    @"cc karaoke" },
        { "SF",    @"Sunfly" },
        { "SFG",   @"Sunfly\SFG Sunfly Gold" },
        { "SFMW",  @"Sunfly\SFMW Sunfly Most Wanted" },
        { "ZM",    @"Zoom Karaoke" },
        { "PHM",   @"Pop Hits Monthly" },
        { "THM",   @"Top Hits Monthly" },
        { "PI",    @"Priddis" },
        { "DK",    @"DK Karaoke" },
        { "LG",    @"Legends" },
        { "NT",    @"Nutech" },
        { "PS",    @"Pocket Songs" },
        { "ASK",   @"all star digital library" },
        { "MM",    @"Music Maestro" },
        { "KV",    @"Karaoke Version" },
        { "SK",    @"Sing King" }
    };

    // Disques (disque → dossier relatif) et marques (marque → plus grand
    // dossier commun), appris dans les listes.
    private static readonly Dictionary<string, string> Disques = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> Series = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static readonly object Verrou = new object();
    // Le fichier appris existe mais n'a pas pu être lu : il n'est pas remplacé.
    private static bool FichierIllisible;

    // Suffixe de doublon en fin de nom : « ... - Titre (2) ».
    private static readonly Regex Copie = new Regex(@"\s*\((\d{1,2})\)\s*$");
    /// <summary>
    /// One or more alphanumeric groups joined by a single "-", "_", space or ".".
    /// </summary>
    private static readonly Regex CodeRx = new Regex(@"^[A-Za-z0-9]+(?:[-_ .][A-Za-z0-9]+)*$");
    /// <summary>
    /// Group 1 is everything before the trailing run of digit groups, for example "DKL-260" gives
    /// "DKL" and "SC-8125-05" gives "SC".
    /// </summary>
    private static readonly Regex SerieRx = new Regex(@"^(.*?)(?:[-_ .]?\d+)+$");
    private static readonly Regex NumeroFin = new Regex(@"[-_ .]\d+$");
    private static readonly Regex EnteteDossier = new Regex(@"^\s*[A-Za-z]:\\.+$");
    /// <summary>
    /// A "!" token, then the file name, with any "::INFO::" tail left out of group 1.
    /// </summary>
    private static readonly Regex LigneFichier = new Regex(@"^\s*!\S+\s+(.+?)(?:\s+::INFO::.*)?$");

    public static int NombreAppris { get { lock (Verrou) return Disques.Count; } }
    public static int SeriesApprises { get { lock (Verrou) return Series.Count; } }

    public static void Charger()
    {
        lock (Verrou)
        {
            // The tables are cleared before reading, so a missing or unreadable file leaves them
            // empty and only the built-in brands are used; an unreadable one is not overwritten.
            Disques.Clear(); Series.Clear(); FichierIllisible = false;
            try
            {
                if (!File.Exists(FichierAppris)) return;
                foreach (var ligne in File.ReadLines(FichierAppris, Encoding.UTF8))
                {
                    var c = ligne.Split('|');
                    // Lines with a "|" inside the folder split into more than three fields and are
                    // skipped.
                    if (c.Length == 3 && c[1].Length != 0)
                    {
                        if (c[0] == "D") Disques[c[1]] = c[2];
                        else if (c[0] == "S") Series[c[1]] = c[2];
                    }
                }
            }
            catch { FichierIllisible = true; /* pas de table apprise, on repart de la sienne */ }
        }
    }

    // Appelé avec le verrou pris.
    private static void Sauver()
    {
        if (FichierIllisible) throw new IOException("karaokes-appris.txt n'a pas pu être lu : il n'est pas remplacé.");
        var sb = new StringBuilder();
        foreach (var kv in Series.OrderBy(k => k.Key)) sb.Append("S|").Append(kv.Key).Append('|').Append(kv.Value).Append('\n');
        foreach (var kv in Disques.OrderBy(k => k.Key)) sb.Append("D|").Append(kv.Key).Append('|').Append(kv.Value).Append('\n');
        // Écrit à côté puis renomme : un plantage en plein milieu ne doit pas
        // laisser un fichier vide (il serait pris pour la vérité).
        var tmp = FichierAppris + ".tmp";
        File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
        // Passing true overwrites the existing file, so the old contents are replaced in one step.
        File.Move(tmp, FichierAppris, true);
    }

    private static string Propre(string rel)
    {
        // Each folder name is cleaned on its own, and empty segments from doubled backslashes are
        // dropped.
        return string.Join("\\", rel.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Select(c => Outils.NomValide(c, 120)));
    }

    public static string Chemin(NomKaraoke n)
    {
        if (n.Serie.Length == 0)
            return Path.Combine("Sans numéro de disque", Outils.NomValide(n.Artiste.Length > 0 ? n.Artiste : "Inconnu", 120));

        lock (Verrou)
        {
            // 1. Le disque exact.
            string rel;
            // Order of lookup: exact learned disc, then learned brand folder, then built-in brand
            // folder. A learned brand wins over the built-in one.
            if (Disques.TryGetValue(n.Disque, out rel)) return Propre(rel);

            // 2. La maison, un cran sous le sien quand c'est un autre disque…
            bool autreNum = !n.Disque.Equals(n.Serie, StringComparison.OrdinalIgnoreCase);
            string maison;
            if (Series.TryGetValue(n.Serie, out maison))
                return Propre(autreNum ? maison + "\\" + n.Disque : maison);
            if (Connues.TryGetValue(n.Serie, out maison))
                return Propre(autreNum ? maison + "\\" + n.Disque : maison);
        }

        // 3. Une maison inconnue : rangée sous son nom, jusqu'à ce qu'une liste
        //    dise où elle met ses CD.
        return Path.Combine("Autres marques", Outils.NomValide(n.Serie, 120));
    }

    public static NomKaraoke Decouper(string nomSansExtension)
    {
        // Certains noms séparent par « _ » au lieu d'espaces.
        string s = nomSansExtension.Replace('_', ' ');

        // Espaces multiples ramenés à un seul.
        s = Regex.Replace(s, @"\s+", " ").Trim();

        // Le suffixe de doublon « (2) » est ôté AVANT de chercher les parties,
        // sans quoi il resterait collé au titre.
        s = Copie.Replace(s, "").Trim();

        // Splits only on a dash with spaces on both sides, so "AC-DC" or "DKL-260" stay whole.
        var parties = Regex.Split(s, @"\s+-\s+")
                           .Select(p => p.Trim())
                           .Where(p => p.Length > 0)
                           .ToList();

        // If there are fewer than two parts, only NomPropre is filled and Serie stays empty, so
        // Chemin files it under "Sans numéro de disque".
        var n = new NomKaraoke { NomPropre = s };
        // With a code, every part after the artist is joined back into the title, so "CB-1 - A - B
        // - C" gives the title "B - C".
        if (parties.Count >= 3 && EstCode(parties[0]))
        {
            n.Code = parties[0];
            n.Serie = SerieDe(parties[0]);
            n.Disque = DisqueDe(parties[0], n.Serie);
            n.Artiste = parties[1];
            n.Titre = string.Join(" - ", parties.Skip(2));
            n.NomPropre = n.Code + " - " + n.Artiste + " - " + n.Titre;
        }
        else if (parties.Count >= 2)
        {
            // Pas de code de disque : « Artiste - Titre ».
            n.Artiste = parties[0];
            n.Titre = string.Join(" - ", parties.Skip(1));
            n.NomPropre = n.Artiste + " - " + n.Titre;
        }
        return n;
    }

    /// <summary>Un premier champ ressemble-t-il à un code de disque ?</summary>
    public static bool EstCode(string p)
    {
        // The length limits 3 to 24 only reject very short or very long first fields before the
        // regex runs.
        if (p.Length < 3 || p.Length > 24) return false;
        if (!CodeRx.IsMatch(p)) return false;
        // Un code se termine par son numéro ; « Gypsy - Stevie Nicks » non.
        if (!char.IsDigit(p[p.Length - 1])) return false;
        // « 1260 - Metallica » : que des chiffres, ce n'est pas une marque.
        if (!p.Any(char.IsLetter)) return false;
        // Rejects codes whose brand part trims down to nothing, such as "-1".
        return SerieDe(p).Length > 0;
    }

    /// <summary>« DKL-260 » → « DKL ».</summary>
    public static string SerieDe(string code)
    {
        var m = SerieRx.Match(code.Trim());
        string s = m.Success ? m.Groups[1].Value : code;
        // A failed match keeps the whole code. The brand is always upper-case with the separator
        // characters trimmed from its ends.
        return s.Trim(' ', '-', '_', '.').ToUpperInvariant();
    }

    /// <summary>
    /// Le disque physique : le code sans son dernier numéro quand il en
    /// reste un (« SC-8125-05 » → « SC-8125 »), sinon la marque
    /// (« DKL-260 » → « DKL »).
    /// </summary>
    public static string DisqueDe(string code, string serie)
    {
        string u = code.Trim().ToUpperInvariant();
        string fin = NumeroFin.Replace(u, "");
        // The last number is removed only if what remains still has a digit: "SC-8125-05" gives
        // "SC-8125", but "DKL-260" gives "DKL", which has no digit, so the brand is used.
        if (fin.Length < u.Length && fin.Any(char.IsDigit)) return fin;
        return serie;
    }

    /// <summary>Le nom ressemble-t-il à un disque karaoké ?</summary>
    public static bool ResembleKaraoke(string nomSansExtension)
    {
        if (nomSansExtension.Contains("karaok", StringComparison.OrdinalIgnoreCase))
            return true; // « KARAOKE-4195 - ... »
        return Decouper(nomSansExtension).Code.Length > 0;
    }

    /// <summary>
    /// Lit les listes d'une archive (ou d'un fichier liste directement)
    /// et mémorise les rangements qu'elles décrivent. Retourne le nombre
    /// de disques nouveaux.
    /// </summary>
    public static int ApprendreDe(string chemin, bool remplacer = false)
    {
        int avant = NombreAppris;
        bool ajoute = false;
        try
        {
            // In a .zip, every .txt entry is read, so one archive can teach from several lists.
            if (chemin.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using (var zip = ZipFile.OpenRead(chemin))
                    foreach (var e in zip.Entries)
                        if (e.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                            using (var r = new StreamReader(e.Open(), Encoding.UTF8, true))
                                ajoute |= Apprendre(r, remplacer);
            }
            else
            {
                // The true argument lets a byte-order mark override UTF-8.
                using (var r = new StreamReader(chemin, Encoding.UTF8, true))
                    ajoute = Apprendre(r, remplacer);
            }
        }
        catch { /* liste illisible : tant pis, on continue */ }

        // Saved once after the whole archive, and only if something changed.
        if (ajoute) lock (Verrou) { try { Sauver(); } catch { } }
        // Nouveaux disques, ou au moins 1 quand un remplacement a changé
        // des dossiers sans en ajouter.
        return Math.Max(0, NombreAppris - avant) + (remplacer && ajoute && NombreAppris == avant ? 1 : 0);
    }

    /// <summary>
    /// Un .txt est-il une liste d'archive : des entêtes de dossier
    /// (« C:\… ») et des lignes de fichier (« !… ») ?
    /// </summary>
    public static bool EstListe(string cheminTxt)
    {
        try
        {
            using (var r = new StreamReader(cheminTxt, Encoding.UTF8, true))
            {
                int dossiers = 0, fichiers = 0;
                // Only the first 400 lines are checked. A list is accepted only if it has at least
                // one folder header and at least one file line.
                for (int i = 0; i < 400; i++)
                {
                    string l = r.ReadLine();
                    if (l == null) break;
                    if (EnteteDossier.IsMatch(l)) dossiers++;
                    else if (LigneFichier.IsMatch(l)) fichiers++;
                }
                return dossiers > 0 && fichiers > 0;
            }
        }
        catch { return false; }
    }

    private static string Relatif(string entete)
    {
        // Ce qui suit le dossier « karaok… » d'une entête « C:\… ».
        var parties = entete.Trim().TrimEnd('\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        int i = -1;
        // Looks only at path segments 1 to 3, after the drive. The last match wins, so
        // "C:\Karaoke\Karaoke Discs\X" keeps "X".
        for (int k = 1; k < Math.Min(parties.Length, 4); k++)
            if (parties[k].Contains("karaok", StringComparison.OrdinalIgnoreCase)) i = k;
        // Returns null when no "karaok" segment is found or when nothing follows it. File lines
        // under that header are then ignored until the next header.
        if (i < 0 || i >= parties.Length - 1) return null; // rien derrière le dossier « karaok… »
        return string.Join("\\", parties.Skip(i + 1));
    }

    private static bool Apprendre(TextReader r, bool remplacer)
    {
        string racine = null;
        bool change = false;
        // Marque → dossier commun, et disques déjà vus sous l'entête en cours.
        var maisons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var vus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string l;
        while ((l = r.ReadLine()) != null)
        {
            // Entête de dossier : « C:\… ».
            if (EnteteDossier.IsMatch(l))
            {
                racine = Relatif(l);
                vus.Clear();
            }
            else if (racine != null && l.TrimStart().StartsWith("!", StringComparison.Ordinal))
            {
                var m = LigneFichier.Match(l);
                if (!m.Success) continue;
                var cn = Decouper(Path.GetFileNameWithoutExtension(m.Groups[1].Value.Trim()));
                if (cn.Serie.Length == 0) continue;
                // Each disc is counted once per header, so hundreds of tracks from one disc do not
                // widen the brand folder again and again.
                if (vus.Add(cn.Disque))
                {
                    lock (Verrou)
                    {
                        // Without remplacer, a disc already known keeps its folder. A write
                        // happens only when the value really differs, so change stays false
                        // otherwise.
                        if ((remplacer || !Disques.ContainsKey(cn.Disque)) &&
                            (!Disques.TryGetValue(cn.Disque, out string av) || av != racine))
                        { Disques[cn.Disque] = racine; change = true; }
                    }
                    // The first folder seen for a brand is taken as is, and later ones narrow it
                    // to the shared folder prefix. The result can become "" when the paths share
                    // nothing, and such values are skipped below.
                    maisons[cn.Serie] = maisons.TryGetValue(cn.Serie, out string avant)
                        ? Commun(avant, racine) : ParentSiDisque(racine, cn);
                }
            }
        }

        lock (Verrou)
        {
            foreach (var kv in maisons)
                if (kv.Value.Length > 0 && (remplacer || !Series.ContainsKey(kv.Key))
                    && (!Series.TryGetValue(kv.Key, out string av) || av != kv.Value))
                { Series[kv.Key] = kv.Value; change = true; }
        }
        return change;
    }

    /// <summary>
    /// Le dossier de la maison : quand le dossier porte le nom du disque,
    /// la maison est le dossier au-dessus ; sinon c'est le dossier lui-même.
    /// </summary>
    private static string ParentSiDisque(string rel, NomKaraoke n)
    {
        // A disc equal to its brand, as in "DKL-260", sits directly in the brand folder.
        if (n.Disque.Equals(n.Serie, StringComparison.OrdinalIgnoreCase)) return rel;
        int i = rel.LastIndexOf('\\');
        string dossier = i >= 0 ? rel.Substring(i + 1) : rel;
        // Example: the folder "SC Gold\SC-8125 Hits" with disc "SC-8125" gives the brand folder
        // "SC Gold".
        if (!dossier.StartsWith(n.Disque, StringComparison.OrdinalIgnoreCase)) return rel;
        return i >= 0 ? rel.Substring(0, i) : "";
    }

    // Le plus grand dossier commun à deux chemins relatifs.
    private static string Commun(string a, string b)
    {
        var x = a.Split('\\'); var y = b.Split('\\');
        int n = 0;
        while (n < x.Length && n < y.Length && x[n].Equals(y[n], StringComparison.OrdinalIgnoreCase)) n++;
        return string.Join("\\", x.Take(n));
    }
}
