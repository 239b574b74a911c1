namespace TriMusiqueFacile;

using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

// Reconnaître les fichiers, trouver ffmpeg, calculer une empreinte pour les doublons, trouver un nom libre.
public static class Outils
{
    /// <summary>
    /// Extensions are stored with their leading dot and compared without regard to case, so a set
    /// matches the result of Path.GetExtension directly.
    /// </summary>
    public static readonly HashSet<string> Audio = Ens("mp3 flac wav m4a aac ogg oga opus wma aiff aif ape wv alac dsf dff mka mpc mp2");
    public static readonly HashSet<string> PartenaireKaraoke = Ens("cdg kok");
    public static readonly HashSet<string> KaraokeSeul = Ens("kar mid midi kfn");
    public static readonly HashSet<string> Video = Ens("mp4 avi mkv mpg mpeg wmv webm mov vob flv m4v divx");
    public static readonly HashSet<string> Archive = Ens("zip rar 7z");
    public static readonly HashSet<string> Accompagnement = Ens("jpg jpeg png gif bmp webp lrc cue m3u m3u8 nfo log sfv txt pdf");
    public static readonly HashSet<string> Image = Ens("jpg jpeg png gif bmp webp");
    public static readonly HashSet<string> Ignores = Ens("part tmp crdownload partial lnk ini db");
    /// <summary>
    /// "mp3 flac" becomes ".mp3" and ".flac"; a double space would add a lone "." entry.
    /// </summary>
    private static HashSet<string> Ens(string s) => new(s.Split(' ').Select(x => "." + x), StringComparer.OrdinalIgnoreCase);

    // Le programme ffmpeg d'après Gyan, installé par winget à côté du nôtre ou dans PATH,
    // et en dernier recours caché dans le dossier Microsoft\WinGet qu'aucun lien ne montre.
    private static string? ffmpeg;
    private static bool ffmpegCherche;
    public static string? Ffmpeg
    {
        get
        {
            // The search runs once per process and remembers a null result too, until
            // OublierFfmpeg clears both fields.
            if (ffmpegCherche) return ffmpeg;
            ffmpegCherche = true;
            List<string> dossiers = [AppContext.BaseDirectory];
            // Quotes are stripped because PATH entries may be written quoted, which Path.Combine
            // would otherwise keep.
            foreach (string d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)) dossiers.Add(d.Trim('"'));
            dossiers.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links"));
            ffmpeg = dossiers.Select(d => Path.Combine(d, "ffmpeg.exe")).FirstOrDefault(File.Exists);
            if (ffmpeg is null)
            {
                // Sans lien, on cherche directement dans le dossier des paquets de winget.
                try
                {
                    string racine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Packages");
                    // Any failure while walking the package folders leaves ffmpeg null rather than
                    // throwing out of the getter.
                    if (Directory.Exists(racine)) ffmpeg = Directory.EnumerateDirectories(racine, "*FFmpeg*").SelectMany(d => Directory.EnumerateFiles(d, "ffmpeg.exe", SearchOption.AllDirectories)).FirstOrDefault();
                }
                catch { }
            }
            return ffmpeg;
        }
    }
    /// <summary>
    /// Call after an install so the next read of Ffmpeg searches again instead of returning the
    /// cached miss.
    /// </summary>
    public static void OublierFfmpeg() { ffmpegCherche = false; ffmpeg = null; }

    // L'installeur de programmes de Windows s'appelle winget : c'est avec lui, en silence,
    // que le programme se procure ffmpeg.
    public static async Task<string?> InstallerFfmpeg()
    {
        // The per-user WindowsApps alias is tried before PATH.
        string? winget = new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "winget.exe") }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(d => Path.Combine(d.Trim('"'), "winget.exe")))
            .FirstOrDefault(File.Exists);
        // Returns null on success and a user-facing message otherwise.
        if (winget is null) return "L'installeur de programmes de Windows (winget) est introuvable sur ce PC.\n\nInstalle « App Installer » depuis le Microsoft Store, puis réessaie.";
        try
        {
            ProcessStartInfo si = new(winget) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string a in new[] { "install", "--id", "Gyan.FFmpeg.Essentials", "-e", "--silent", "--disable-interactivity", "--accept-source-agreements", "--accept-package-agreements" }) si.ArgumentList.Add(a);
            using Process p = Process.Start(si)!;
            // Both streams are read while the process runs; waiting first could stall if a
            // redirected pipe filled up.
            Task<string> sortie = p.StandardOutput.ReadToEndAsync(), err = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            // The cache is reset before the check so a freshly installed ffmpeg is seen.
            OublierFfmpeg();
            // Success needs both programs, since Ffprobe is only looked for beside ffmpeg.
            if (Ffmpeg is not null && Ffprobe is not null) return null;
            string texte = await sortie + "\n" + await err;
            // Only the last non-blank line of output is shown, as the most likely error line.
            string dernier = texte.Trim().Split('\n').LastOrDefault(l => l.Trim().Length > 0) ?? "";
            return "ffmpeg n'a pas pu être installé." + (dernier.Length > 0 ? "\n\n" + dernier.Trim() : "");
        }
        catch (Exception exc) { return "ffmpeg n'a pas pu être installé : " + exc.Message; }
    }

    // Son programme frère, rangé dans le même dossier.
    public static string? Ffprobe
    {
        get
        {
            // Follows wherever Ffmpeg was found, so it is null whenever ffmpeg is.
            if (Ffmpeg is null) return null;
            string p = Path.Combine(Path.GetDirectoryName(Ffmpeg)!, "ffprobe.exe");
            return File.Exists(p) ? p : null;
        }
    }

    public static string Ext(string chemin) => Path.GetExtension(chemin).ToLowerInvariant();

    // Le nom d'un dossier ne doit pas peser sur le chemin : Windows plafonne le total.
    public static string NomValide(string s, int max = 120)
    {
        if (string.IsNullOrWhiteSpace(s)) return "Inconnu";
        string propre = new(s.Select(c => c switch
        {
            ':' => '-',
            '/' or '\\' => '-',
            _ when Interdits.Contains(c) => ' ',
            _ => c,
        }).ToArray());
        // Runs of spaces collapse to one, and trailing dots and spaces are removed because Windows
        // drops them from names.
        propre = Regex.Replace(propre, @"\s+", " ").Trim().TrimEnd('.', ' ');
        // Trimming again after the cut keeps a dot or space now at the end from slipping through.
        if (propre.Length > max) propre = propre[..max].TrimEnd('.', ' ');
        string majuscules = propre.ToUpperInvariant();
        // Reserved device names get a suffix, so "com1" becomes "com1_".
        if (majuscules is "CON" or "PRN" or "AUX" or "NUL" || Regex.IsMatch(majuscules, @"^(COM|LPT)\d$")) propre += "_";
        return propre.Length > 0 ? propre : "Inconnu";
    }

    // Empreinte SHA-1 d'un fichier : identité exacte, même au nom différent.
    public static string Empreinte(string chemin)
    {
        using FileStream f = new(chemin, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        // Whole-file hash, read through a 1 MiB buffer.
        return Convert.ToHexString(SHA1.HashData(f));
    }

    // Deux fichiers identiques ? Les tailles d'abord, l'empreinte seulement
    // quand les tailles ne suffisent pas à trancher.
    public static bool Identiques(string a, string b)
    {
        try
        {
            FileInfo ia = new(a), ib = new(b);
            // Differing sizes settle it without reading either file.
            if (ia.Length != ib.Length) return false;
            return Empreinte(a) == Empreinte(b);
        }
        catch { return false; }
    }

    // Libre si personne d'autre ne le tient ouvert.
    public static bool Libre(string chemin)
    {
        try
        {
            // Opening for read-write with no sharing fails while another process holds the file.
            using (new FileStream(chemin, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return true;
        }
        catch { return false; }
    }

    // Un nom libre dans le dossier, sans jamais en écraser un plus ancien.
    public static string Unique(string chemin)
    {
        if (!File.Exists(chemin) && !Directory.Exists(chemin)) return chemin;
        string dossier = Path.GetDirectoryName(chemin)!;
        string nom = Path.GetFileNameWithoutExtension(chemin), ext = Path.GetExtension(chemin);
        // Counting starts at 2, so "a.mp3" becomes "a (2).mp3", then "a (3).mp3"; folders are
        // checked as well as files.
        for (int i = 2; ; i++)
        {
            string essai = Path.Combine(dossier, $"{nom} ({i}){ext}");
            if (!File.Exists(essai) && !Directory.Exists(essai)) return essai;
        }
    }

    // Vrai si le chemin est le dossier ou à l'intérieur. Le slash final fait foi :
    // « c:\musique » ne doit pas se croire chez « c:\musique (2) ».
    public static bool EstDans(string chemin, string dossier)
    {
        if (string.IsNullOrEmpty(dossier)) return false;
        // Both sides get exactly one trailing separator, so a path equal to the folder also counts
        // as inside.
        string c = Path.GetFullPath(chemin).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string d = Path.GetFullPath(dossier).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return c.StartsWith(d, StringComparison.OrdinalIgnoreCase);
    }

    // Déplace le contenu d'un dossier entier, puis efface les dossiers restés vides.
    public static int DeplacerTout(string ancien, string nouveau)
    {
        int n = 0;
        foreach (string f in Directory.GetFiles(ancien, "*", SearchOption.AllDirectories))
        {
            try
            {
                string cible = Path.Combine(nouveau, Path.GetRelativePath(ancien, f));
                // An identical file goes under "Doublons" in the new folder; a different one gets
                // a numbered name beside it.
                if (File.Exists(cible)) cible = Identiques(f, cible) ? Unique(Path.Combine(nouveau, "Doublons", Path.GetFileName(f))) : Unique(cible);
                Directory.CreateDirectory(Path.GetDirectoryName(cible)!);
                File.Move(f, cible);
                n++;
            }
            catch { }
        }
        // Longest paths first, so child folders are removed before their parents, and the root
        // comes last.
        foreach (string d in Directory.GetDirectories(ancien, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length).Append(ancien))
        {
            try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); } catch { }
        }
        return n;
    }

    public static string Taille(long o) => o >= 1_073_741_824L ? (o / 1_073_741_824.0).ToString("0.0") + " Go"
        : o >= 1_048_576L ? (o / 1_048_576.0).ToString("0.0") + " Mo"
        : Math.Max(1, o / 1024) + " Ko";

    private static readonly char[] Interdits = Path.GetInvalidFileNameChars();
}
