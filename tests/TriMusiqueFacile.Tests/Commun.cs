/*
 * Shared base for the tests. Test parallelism is turned off, and every test process points
 * TRI_APPLI to its own temporary folder for app settings. Each test instance gets a fresh
 * temporary root, which is deleted on Dispose. Ecrire creates text files under that root, and Son
 * runs ffmpeg to create short tagged audio files.
 */
using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TriMusiqueFacile.Tests;

// Un dossier de travail par test, et des réglages d'appli à part pour tous les tests.
public abstract class Dossier : IDisposable
{
    /// <summary>
    /// The static constructor runs once before the first test instance is built. The process id
    /// keeps separate runs from sharing settings.
    /// </summary>
    static Dossier() => Environment.SetEnvironmentVariable("TRI_APPLI", Path.Combine(Path.GetTempPath(), "tmf-appli-" + Process.GetCurrentProcess().Id));

    protected readonly string Racine = Path.Combine(Path.GetTempPath(), "tmf-" + Guid.NewGuid().ToString("N"));

    protected Dossier() => Directory.CreateDirectory(Racine);

    /// <summary>
    /// Failures during cleanup are ignored so that a locked file cannot fail the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Racine, true); } catch { } }

    protected string Ecrire(string relatif, string texte)
    {
        string f = Path.Combine(Racine, relatif);
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        File.WriteAllText(f, texte);
        return f;
    }

    // Quelques secondes de sinus, taguées au besoin (« artist=… »).
    protected string Son(string relatif, int secondes, params string[] tags)
    {
        string f = Path.Combine(Racine, relatif);
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        // Uses ffmpeg's lavfi sine source at 440 Hz, with -y to overwrite an existing file. Each
        // tag such as "artist=X" becomes its own -metadata argument.
        List<string> args = ["-v", "error", "-y", "-f", "lavfi", "-i", $"sine=frequency=440:duration={secondes}"];
        foreach (string t in tags) args.AddRange(["-metadata", t]);
        args.Add(f);
        Decoupage.Executer(Outils.Ffmpeg, [.. args]);
        Assert.True(File.Exists(f));
        return f;
    }
}
