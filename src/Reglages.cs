/*
 * Holds the user's settings and stores them as indented JSON in reglages.json. Charger turns the
 * old false ConvertirFlacEnMp3 flag into the "flac" quality and resets unknown qualities to "320".
 * Any failure while loading yields ParDefaut instead. ParDefaut watches the NovaIRC download
 * folders, or the Downloads folder if none is found, and sorts into two folders under Music.
 */
namespace TriMusiqueFacile;

using System.Runtime.InteropServices;
using Microsoft.Win32;

// Les réglages de l'utilisateur, enregistrés en JSON dans le dossier de l'appli.
public sealed class Reglages
{
    public List<string> DossiersSurveilles { get; set; } = [];
    public string DossierKaraoke { get; set; } = "";
    public string DossierMusique { get; set; } = "";
    /// <summary>
    /// While this is false, Surveillant sorts nothing on its own; only a manual request still runs
    /// a pass.
    /// </summary>
    public bool SurveillanceActive { get; set; } = true;
    public bool DemarrerAvecWindows { get; set; } = true;
    public bool ZipperKaraokesSeuls { get; set; } = true;
    public bool GarderAlbumsEnArchive { get; set; }
    public bool OriginauxALaCorbeille { get; set; }
    /// <summary>
    /// This is only read while loading, and Charger always leaves it true; the conversion choice
    /// lives in QualiteMp3.
    /// </summary>
    public bool ConvertirFlacEnMp3 { get; set; } = true;
    public bool ConvertitLesFlac => QualiteMp3 != "flac";
    public string QualiteMp3 { get; set; } = "320";
    /// <summary>
    /// Surveillant runs no pass at all until this is true.
    /// </summary>
    public bool PremierLancementFait { get; set; }
    public bool FfmpegPropose { get; set; }

    // Les sorties proposées, meilleure en tête.
    public static readonly (string valeur, string titre, string court)[] Qualites =
    [
        ("320", "MP3 320 kbps : la meilleure qualité (conseillée)", "MP3 320 kbps"),
        ("v0", "MP3 V0 : qualité variable, presque pareille, un peu plus petit", "MP3 V0"),
        ("256", "MP3 256 kbps", "MP3 256 kbps"),
        ("192", "MP3 192 kbps", "MP3 192 kbps"),
        ("128", "MP3 128 kbps : petits fichiers", "MP3 128 kbps"),
        ("flac", "Ne pas convertir : garder les FLAC tels quels", "FLAC"),
    ];
    /// <summary>
    /// With no match, FirstOrDefault returns the default tuple, whose court is null, so the
    /// fallback applies. For example, "v0" gives "MP3 V0", while an unknown "x" gives "MP3 320
    /// kbps".
    /// </summary>
    public string QualiteCourte => Qualites.FirstOrDefault(q => q.valeur == QualiteMp3).court ?? "MP3 320 kbps";

    public static string DossierAppli
    {
        get
        {
            // TRI_APPLI, when set, replaces the AppData folder. The folder is created on each
            // read, so callers can write into it straight away.
            string d = Environment.GetEnvironmentVariable("TRI_APPLI") ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tri Musique Facile");
            Directory.CreateDirectory(d);
            return d;
        }
    }
    private static string Fichier => Path.Combine(DossierAppli, "reglages.json");

    public static Reglages Charger()
    {
        try
        {
            if (File.Exists(Fichier))
            {
                // Deserialize returns null for a literal null. Malformed JSON throws instead, and
                // both cases end in the defaults.
                Reglages? r = System.Text.Json.JsonSerializer.Deserialize<Reglages>(File.ReadAllText(Fichier, System.Text.Encoding.UTF8));
                if (r is not null)
                {
                    if (!r.ConvertirFlacEnMp3) { r.QualiteMp3 = "flac"; r.ConvertirFlacEnMp3 = true; }
                    if (!Qualites.Any(q => q.valeur == r.QualiteMp3)) r.QualiteMp3 = "320";
                    return r;
                }
            }
        }
        catch { }
        return ParDefaut();
    }
    public void Enregistrer()
    {
        // On écrit d'abord à côté, puis on remplace : jamais de fichier à demi écrit.
        string temp = Fichier + ".tmp";
        // Read-only properties such as QualiteCourte are written too, and are ignored when read
        // back.
        File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(this, Opt), new System.Text.UTF8Encoding(false));
        // Replacing the file in one move means a failed write leaves the previous reglages.json
        // untouched.
        File.Move(temp, Fichier, overwrite: true);
    }

    // Les dossiers où NovaIRC dépose ses téléchargements :
    //   1. novairc.ini : le dossier choisi (downloaddir=), hors dossiers de profils.
    //   2. Sinon NovaIRC\telechargements, s'il existe.
    public static List<string> DossiersNovaIrc()
    {
        List<string> dossiers = [];
        try
        {
            string ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NovaIRC", "novairc.ini");
            if (File.Exists(ini))
            {
                foreach (string l in File.ReadAllLines(ini, System.Text.Encoding.UTF8))
                    if (l.StartsWith("downloaddir=", StringComparison.OrdinalIgnoreCase))
                    {
                        // 12 is the length of "downloaddir=", so the line "downloaddir= D:\Dl "
                        // gives "D:\Dl".
                        string d = l[12..].Trim();
                        // Keeps only folders that exist, each listed once ignoring case, and skips
                        // any path containing \profils\.
                        if (d.Length > 0 && Directory.Exists(d) && !dossiers.Contains(d, StringComparer.OrdinalIgnoreCase)
                            && !d.Contains(@"\profils\", StringComparison.OrdinalIgnoreCase)) dossiers.Add(d);
                    }
            }
            string norme = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NovaIRC", "telechargements");
            // The standard folder is used only when the ini gave nothing usable.
            if (dossiers.Count == 0 && Directory.Exists(norme)) dossiers.Add(norme);
        }
        catch { }
        // If an error occurs, the folders found before it are kept; the list may be empty.
        return dossiers;
    }

    // Le vrai dossier Téléchargements : il peut vivre ailleurs, OneDrive et toute la suite.
    public static string Telechargements
    {
        get
        {
            try
            {
                if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out IntPtr ptr) == 0)
                {
                    string chemin = Marshal.PtrToStringUni(ptr)!;
                    // The string is copied before the shell-allocated buffer is freed, since the
                    // caller owns that memory.
                    Marshal.FreeCoTaskMem(ptr);
                    if (!string.IsNullOrEmpty(chemin)) return chemin;
                }
            }
            catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }
    /// <summary>
    /// LPStruct passes the Guid by reference. Flags 0 and a zero token mean default behaviour for
    /// the current user.
    /// </summary>
    [DllImport("shell32.dll")] private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr jeton, out IntPtr chemin);

    public static Reglages ParDefaut()
    {
        Reglages r = new();
        r.DossiersSurveilles.AddRange(DossiersNovaIrc());
        // Downloads is watched only when no NovaIRC folder was found.
        if (r.DossiersSurveilles.Count == 0) r.DossiersSurveilles.Add(Telechargements);
        string musique = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        r.DossierKaraoke = Path.Combine(musique, "Karaoké");
        r.DossierMusique = Path.Combine(musique, "Musique rangée");
        return r;
    }

    // Le démarrage avec Windows passe par la clé Run, pour l'utilisateur courant.
    public void AppliquerDemarrageWindows()
    {
        try
        {
            using RegistryKey? cle = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            if (cle is null) return;
            // The quotes keep a path with spaces intact, and --cache is the flag Main hands to the
            // main window.
            if (DemarrerAvecWindows) cle.SetValue("Tri Musique Facile", $"\"{Environment.ProcessPath}\" --cache");
            else cle.DeleteValue("Tri Musique Facile", throwOnMissingValue: false);
        }
        catch { }
    }

    private static readonly System.Text.Json.JsonSerializerOptions Opt = new() { WriteIndented = true };
}
