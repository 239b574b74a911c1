namespace TriMusiqueFacile;

using System.IO.Compression;
using Microsoft.VisualBasic.FileIO;
using SharpCompress.Archives;
using SharpCompress.Common;

// Le trieur : un tour d'un dossier, chaque fichier à sa place, chaque geste noté au journal
// pour pouvoir tout défaire d'un clic.
public sealed class Trieur
{
    private const string DejaRanges = "Déjà rangés";
    private const string Attente = "attend la fin du téléchargement";
    private readonly Reglages R;
    private readonly Journal J;
    public bool SansAttente;   // rangement à la main : un karaoké n'attend pas son partenaire
    public event Action<Evenement>? Signal;
    // Ce que la fenêtre lit toutes les 3 s pendant qu'un tour tourne ailleurs : sous verrou.
    private readonly object verrou = new();
    private readonly Dictionary<string, string> etats = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> ignores = new(StringComparer.OrdinalIgnoreCase);

    public Trieur(Reglages r, Journal j) { R = r; J = j; }

    public string? Etat(string chemin) { lock (verrou) return etats.TryGetValue(chemin, out string? e) ? e : null; }
    public void Ignorer(string chemin) { lock (verrou) ignores.Add(chemin); }

    // Un tour : tout ce qui est dans le dossier et ses sous-dossiers, en un seul lot du journal.
    public int Ranger(string dossier, Func<string, bool> pret)
    {
        if (!Directory.Exists(dossier)) return 0;
        List<string> fichiers = Directory.EnumerateFiles(dossier, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
            .Where(f => !Outils.EstDans(f, Path.Combine(dossier, DejaRanges)) && !Outils.EstDans(f, R.DossierKaraoke) && !Outils.EstDans(f, R.DossierMusique))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        int profondeur = J.Profondeur;
        J.Debut($"Rangement de {Path.GetFileName(Path.GetFullPath(dossier).TrimEnd(Path.DirectorySeparatorChar))} ({DateTime.Now:dd/MM HH:mm})");
        try { return Traiter(fichiers, dossier, pret, false); }
        finally { J.Ramener(profondeur); }
    }

    // cree : les fichiers sortent d'une archive, dans un dossier de travail ; ce qu'ils deviennent
    // est noté « Cree », et une erreur remonte à l'archive.
    private int Traiter(List<string> fichiers, string dossier, Func<string, bool> pret, bool cree)
    {
        int n = 0;
        var parDossier = fichiers.ToLookup(f => Path.GetDirectoryName(f)!, StringComparer.OrdinalIgnoreCase);
        var pris = new HashSet<string>(StringComparer.OrdinalIgnoreCase);        // emportés avec un autre
        var musique = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // dossier → où sa musique est allée
        var accompagnements = new List<string>();
        foreach (string f in fichiers)
        {
            if (pris.Contains(f)) continue;
            bool ignore;
            lock (verrou) ignore = ignores.Contains(f);
            if (ignore) { Noter(f, "remis en place par « Annuler » : il reste là"); continue; }
            if (Outils.Ignores.Contains(Path.GetExtension(f)) || !pret(f)) { Noter(f, Attente); continue; }
            // Les pochettes et compagnie suivent leur musique : une fois toute la musique placée.
            if (Outils.Accompagnement.Contains(Path.GetExtension(f)) && !(Outils.Ext(f) == ".txt" && Marques.EstListe(f))) { accompagnements.Add(f); continue; }
            n += Essayer(f, cree, () => Un(f, parDossier[Path.GetDirectoryName(f)!].ToList(), dossier, pret, cree, pris, musique));
        }
        foreach (string f in accompagnements.Where(a => !pris.Contains(a)))
        {
            if (!musique.TryGetValue(Path.GetDirectoryName(f)!, out string? cible)) { Noter(f, "pas de musique rangée à côté : il reste là"); continue; }
            n += Essayer(f, cree, () =>
            {
                string? fin = Poser(f, Path.Combine(cible, Path.GetFileName(f)), dossier, cree);
                if (fin is not null && Outils.Image.Contains(Path.GetExtension(f))) Signaler(Genre.Image, f, fin);
                return 1;
            });
        }
        return n;
    }

    // Un échec ne touche que son fichier : il reste là, avec son problème, annoncé une seule fois.
    private int Essayer(string f, bool cree, Func<int> travail)
    {
        try { return travail(); }
        catch (Exception e) when (!cree)
        {
            string etat = "problème : " + e.Message;
            bool nouveau;
            lock (verrou) { nouveau = Etat(f) != etat; etats[f] = etat; }
            if (nouveau) Signaler(Genre.Erreur, f, "", e.Message);
            return 0;
        }
    }

    private int Un(string f, List<string> voisins, string dossier, Func<string, bool> pret, bool cree, HashSet<string> pris, Dictionary<string, string> musique)
    {
        string ext = Outils.Ext(f), nom = Path.GetFileNameWithoutExtension(f);
        bool son = Outils.Audio.Contains(ext);
        if (son || Outils.PartenaireKaraoke.Contains(ext))
        {
            // Le partenaire : même nom, même dossier, le son pour un .cdg et le .cdg pour un son.
            string? partenaire = voisins.FirstOrDefault(v => v != f && Path.GetFileNameWithoutExtension(v).Equals(nom, StringComparison.OrdinalIgnoreCase)
                && (son ? Outils.PartenaireKaraoke : Outils.Audio).Contains(Path.GetExtension(v)));
            if (son && partenaire is null && !Marques.ResembleKaraoke(nom)) return Musique(f, voisins, dossier, cree, pris, musique);
            if (partenaire is not null)
            {
                if (!pret(partenaire)) { Noter(f, Attente); return 0; }
                pris.Add(partenaire);
                return son ? Karaoke(f, partenaire, dossier, cree) : Karaoke(partenaire, f, dossier, cree);
            }
            if (!SansAttente && !cree && DateTime.Now - File.GetLastWriteTime(f) < TimeSpan.FromMinutes(10))
            {
                Noter(f, son ? "karaoké : attend son .cdg" : "karaoké : attend son .mp3");
                return 0;
            }
            return Karaoke(f, null, dossier, cree);
        }
        if (Outils.KaraokeSeul.Contains(ext) || (Outils.Video.Contains(ext) && Marques.ResembleKaraoke(nom))) return Karaoke(f, null, dossier, cree);
        if (Outils.Video.Contains(ext)) { Noter(f, "vidéo qui ne ressemble pas à un karaoké : elle reste là"); return 0; }
        if (Outils.Archive.Contains(ext)) return Archive(f, dossier, cree);
        if (ext == ".txt")
        {
            // Une liste de serveur : ses dossiers sont appris, elle part dans « Déjà rangés ».
            int appris = Marques.ApprendreDe(f);
            string fin = DeCote(f, Path.Combine(dossier, DejaRanges), cree);
            Signaler(Genre.Liste, f, fin, $"{appris} disques de karaoké appris");
            return 1;
        }
        Noter(f, "ni musique ni karaoké : il reste là");
        return 0;
    }

    // Un karaoké va sous sa marque et son disque ; un son et son .cdg partent ensemble, en un .zip
    // quand les réglages le demandent.
    private int Karaoke(string f, string? partenaire, string dossier, bool cree)
    {
        NomKaraoke k = Marques.Decouper(Path.GetFileNameWithoutExtension(f));
        string cible = Path.Combine(R.DossierKaraoke, Marques.Chemin(k).Replace('\\', Path.DirectorySeparatorChar));
        string nom = Outils.NomValide(k.NomPropre);
        string[] paire = partenaire is null ? [f] : [f, partenaire];
        if (partenaire is null || !R.ZipperKaraokesSeuls)
        {
            string? fin = null;
            foreach (string x in paire)
            {
                string? ici = Poser(x, Path.Combine(cible, nom + Path.GetExtension(x)), dossier, cree);
                fin ??= ici;
            }
            if (fin is not null) Signaler(Genre.Karaoke, f, fin);
            return paire.Length;
        }
        return Temporaire(t =>
        {
            string zip = Path.Combine(t, nom + ".zip");
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (string x in paire) z.CreateEntryFromFile(x, nom + Path.GetExtension(x));
            string? fin = Placer(zip, Path.Combine(cible, nom + ".zip"), true);
            foreach (string x in paire)
                if (fin is null) Doublon(x, dossier, cree); else Original(x, dossier, cree);
            if (fin is not null) Signaler(Genre.Karaoke, f, fin);
            return 2;
        });
    }

    // La musique va sous l'artiste et l'album ; un FLAC est converti, un album d'un seul fichier
    // est coupé en ses morceaux.
    private int Musique(string f, List<string> voisins, string dossier, bool cree, HashSet<string> pris, Dictionary<string, string> musique)
    {
        Infos i = Tags(f, out int piste, out int total);
        string? cue = Decoupage.CuePour(f, voisins);
        AlbumUnFichier? album = Decoupage.Lire(f, cue);
        if (album is not null) return Album(f, cue, album, i, dossier, cree, pris, musique);
        bool convertir = Outils.Ext(f) == ".flac" && R.ConvertitLesFlac;
        if (convertir) FfmpegPresent();
        string cible = Path.Combine(R.DossierMusique, Outils.NomValide(Premier(i.ArtisteAlbum, i.Artiste, "Artiste inconnu")), Outils.NomValide(Premier(i.Album, "Sans album")));
        musique[Path.GetDirectoryName(f)!] = cible;
        if (convertir)
        {
            return Temporaire(t =>
            {
                string mp3 = Decoupage.Extraire(f, new PisteAlbum { Numero = piste }, total, i, R.QualiteMp3, t, out string erreur) ?? throw new IOException(erreur);
                string? fin = Placer(mp3, Path.Combine(cible, Path.GetFileNameWithoutExtension(f) + ".mp3"), true);
                if (fin is null) { Doublon(f, dossier, cree); return 1; }
                Signaler(Genre.Musique, f, fin, "converti en " + R.QualiteCourte);
                Original(f, dossier, cree);
                return 1;
            });
        }
        string? place = Poser(f, Path.Combine(cible, Path.GetFileName(f)), dossier, cree);
        if (place is not null) Signaler(Genre.Musique, f, place);
        return 1;
    }

    private int Album(string f, string? cue, AlbumUnFichier album, Infos i, string dossier, bool cree, HashSet<string> pris, Dictionary<string, string> musique)
    {
        FfmpegPresent();
        // Le CUE d'abord, les tags ensuite.
        string artiste = Premier(album.Artiste, i.ArtisteAlbum, i.Artiste, "Artiste inconnu"), titre = Premier(album.Titre, i.Album, "Sans album");
        string cible = Path.Combine(R.DossierMusique, Outils.NomValide(artiste), Outils.NomValide(titre));
        musique[Path.GetDirectoryName(f)!] = cible;
        int annee = int.TryParse(album.Annee, out int a) ? a : i.Annee;
        int places = Temporaire(t =>
        {
            int n = 0;
            for (int k = 0; k < album.Pistes.Count; k++)
            {
                PisteAlbum p = album.Pistes[k];
                Noter(f, $"morceau {k + 1} sur {album.Pistes.Count}…");
                Infos ip = new() { Titre = Premier(p.Titre, $"Piste {p.Numero}"), Artiste = Premier(p.Artiste, artiste), ArtisteAlbum = artiste, Album = titre, Annee = annee };
                string morceau = Decoupage.Extraire(f, p, album.Pistes.Count, ip, R.QualiteMp3, t, out string erreur) ?? throw new IOException(erreur);
                string? fin = Placer(morceau, Path.Combine(cible, $"{p.Numero:00} - {Outils.NomValide(ip.Titre)}{Path.GetExtension(morceau)}"), true);
                if (fin is not null) { Signaler(Genre.Musique, f, fin); n++; }
            }
            return n;
        });
        // Tous les morceaux étaient déjà là : c'est l'album entier qui est en double.
        if (places == 0) Doublon(f, dossier, cree); else Original(f, dossier, cree);
        if (cue is null) return 1;
        pris.Add(cue);
        Original(cue, dossier, cree);
        return 2;
    }

    // Une archive de karaoké part entière ; une archive de musique est gardée telle quelle ou
    // ouverte, et ce qui en sort est rangé comme le reste.
    private int Archive(string f, string dossier, bool cree)
    {
        List<string> contenu;
        using (IArchive a = ArchiveFactory.Open(f))
            contenu = a.Entries.Where(e => !e.IsDirectory).Select(e => Outils.Ext(e.Key ?? "")).ToList();
        string nom = Path.GetFileNameWithoutExtension(f);
        if (Marques.ResembleKaraoke(nom) || contenu.Any(e => Outils.PartenaireKaraoke.Contains(e) || Outils.KaraokeSeul.Contains(e)))
            return Karaoke(f, null, dossier, cree);
        if (!contenu.Any(Outils.Audio.Contains)) { Noter(f, "archive sans musique ni karaoké : elle reste là"); return 0; }
        if (R.GarderAlbumsEnArchive)
        {
            string? fin = Poser(f, Path.Combine(R.DossierMusique, Outils.NomValide(Premier(Marques.Decouper(nom).Artiste, "Artiste inconnu")), Path.GetFileName(f)), dossier, cree);
            if (fin is not null) Signaler(Genre.Musique, f, fin);
            return 1;
        }
        if (R.ConvertitLesFlac && contenu.Contains(".flac")) FfmpegPresent();
        Temporaire(t =>
        {
            using (IArchive a = ArchiveFactory.Open(f)) a.WriteToDirectory(t, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
            return Traiter(Directory.GetFiles(t, "*", System.IO.SearchOption.AllDirectories).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(), dossier, _ => true, true);
        });
        Original(f, dossier, cree);
        return 1;
    }

    private static Infos Tags(string f, out int piste, out int total)
    {
        Infos i = new();
        piste = total = 0;
        try
        {
            using TagLib.File t = TagLib.File.Create(f);
            i.Titre = t.Tag.Title ?? ""; i.Artiste = t.Tag.FirstPerformer ?? ""; i.ArtisteAlbum = t.Tag.FirstAlbumArtist ?? "";
            i.Album = t.Tag.Album ?? ""; i.Annee = (int)t.Tag.Year;
            piste = (int)t.Tag.Track; total = (int)t.Tag.TrackCount;
        }
        catch { }
        // Sans tags, le nom « Artiste - Titre » en tient lieu.
        NomKaraoke n = Marques.Decouper(Path.GetFileNameWithoutExtension(f));
        if (i.Artiste.Length == 0) i.Artiste = n.Artiste;
        if (i.Titre.Length == 0) i.Titre = n.Titre;
        return i;
    }

    private static string Premier(params string[] valeurs) => valeurs.First(v => v.Length > 0);

    private static void FfmpegPresent()
    {
        if (Outils.Ffmpeg is null) throw new InvalidOperationException("ffmpeg manque : installe-le dans Réglages");
    }

    // Un dossier de travail, effacé quoi qu'il arrive.
    private static int Temporaire(Func<string, int> travail)
    {
        string d = Path.Combine(Path.GetTempPath(), "TriMusiqueFacile", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        try { return travail(d); }
        finally { try { Directory.Delete(d, true); } catch { } }
    }

    // Déplace et note au journal ; un fichier qui part n'a plus d'état.
    private string Deplacer(string source, string cible, bool cree)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(cible)!);
        File.Move(source, cible);
        J.Ajouter(cree ? "Cree" : "Deplace", cree ? "" : source, cible);
        lock (verrou) etats.Remove(source);
        return cible;
    }

    // Un nom déjà pris devient « (2) » ; le même fichier déjà là : null.
    private string? Placer(string source, string cible, bool cree)
    {
        if (File.Exists(cible))
        {
            if (Outils.Identiques(source, cible)) return null;
            cible = Outils.Unique(cible);
        }
        return Deplacer(source, cible, cree);
    }

    // Un téléchargement à sa place, ou dans les doublons s'il y est déjà.
    private string? Poser(string f, string cible, string dossier, bool cree)
    {
        string? fin = Placer(f, cible, cree);
        if (fin is null) Doublon(f, dossier, cree);
        return fin;
    }

    // Mis de côté dans « Déjà rangés » (ou ses Doublons), sous un nom libre.
    private string DeCote(string f, string dossier, bool cree) => Deplacer(f, Outils.Unique(Path.Combine(dossier, Path.GetFileName(f))), cree);

    private void Doublon(string f, string dossier, bool cree) =>
        Signaler(Genre.Doublon, f, DeCote(f, Path.Combine(dossier, DejaRanges, "Doublons"), cree));

    // Un original zippé, converti, coupé ou ouvert : « Déjà rangés », ou la corbeille.
    private void Original(string f, string dossier, bool cree)
    {
        if (cree) return;   // sorti d'une archive : il part avec le dossier de travail
        if (!R.OriginauxALaCorbeille) { DeCote(f, Path.Combine(dossier, DejaRanges), false); return; }
        FileSystem.DeleteFile(f, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        J.Ajouter("Corbeille", f, "");
        lock (verrou) etats.Remove(f);
    }

    private void Noter(string f, string etat) { lock (verrou) etats[f] = etat; }

    private void Signaler(Genre g, string fichier, string destination, string message = "") =>
        Signal?.Invoke(new Evenement { Genre = g, Fichier = fichier, Destination = destination, Message = message });
}
