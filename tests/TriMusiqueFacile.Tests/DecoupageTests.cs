/*
 * Checks how CUE text is read into an album. These tests cover the album, its tracks and their
 * start times, how a CUE is chosen for an audio file, and how the tracks that Lire returns are
 * ordered and made to follow each other.
 */
namespace TriMusiqueFacile.Tests;

public class DecoupageTests : Dossier
{
    /// <summary>
    /// Start times use 75 frames per second. For example, INDEX 01 00:00:32 is 32/75 ≈ 0.43 s and
    /// 01:02:00 is 62 s. Track 03 has no INDEX 01, and the test expects it to be dropped.
    /// </summary>
    private const string Cue = "REM DATE 1999\nPERFORMER \"Groupe\"\nTITLE \"Album\"\nFILE \"disque.flac\" WAVE\n  TRACK 01 AUDIO\n    TITLE \"Un\"\n    INDEX 00 00:00:00\n    INDEX 01 00:00:32\n  TRACK 02 AUDIO\n    TITLE \"Deux\"\n    PERFORMER \"Invité\"\n    INDEX 01 01:02:00\n  TRACK 03 AUDIO\n    TITLE \"Sans index\"\n";

    [Fact]
    public void AnalyserLitLAlbumEtSesPistes()
    {
        AlbumUnFichier a = Decoupage.Analyser(Cue)!;
        Assert.Equal(("Groupe", "Album", "1999"), (a.Artiste, a.Titre, a.Annee));
        Assert.Equal(2, a.Pistes.Count);
        Assert.Equal((1, 32 / 75.0, "Un"), (a.Pistes[0].Numero, a.Pistes[0].Debut, a.Pistes[0].Titre));
        Assert.Equal((62.0, "Invité"), (a.Pistes[1].Debut, a.Pistes[1].Artiste));
        // A second FILE line means the CUE no longer describes a single-file album, so the result
        // is null.
        Assert.Null(Decoupage.Analyser(Cue + "FILE \"autre.flac\" WAVE\n"));
    }

    [Fact]
    public void CuePourPrendLeMemeNomOuLeCueDUnSeulFichier()
    {
        string audio = Path.Combine(Racine, "disque.flac");
        string memeNom = Ecrire("disque.flac.cue", "");
        string seul = Ecrire("album.cue", "FILE \"Disque.wav\" WAVE\n");
        string deux = Ecrire("deux.cue", "FILE \"disque.flac\" WAVE\nFILE \"b.flac\" WAVE\n");
        // A CUE with the same name wins. Otherwise a CUE with a single FILE is accepted even when
        // its name differs in case and extension, and a CUE listing two files is refused.
        Assert.Equal(memeNom, Decoupage.CuePour(audio, [seul, memeNom]));
        Assert.Equal(seul, Decoupage.CuePour(audio, [deux, seul]));
        Assert.Null(Decoupage.CuePour(audio, [deux]));
    }

    [Fact]
    public void LireRangeLesPistesEtLesFaitSeSuivre()
    {
        string cue = Ecrire("d.cue", "FILE \"d.flac\" WAVE\nTRACK 02 AUDIO\nINDEX 01 00:40:00\nTRACK 1 AUDIO\nINDEX 01 00:00:00\nTRACK X AUDIO\nINDEX 01 00:20:00\n");
        AlbumUnFichier a = Decoupage.Lire(Path.Combine(Racine, "d.flac"), cue)!;
        // Tracks are sorted by start time, so the unreadable "TRACK X" ends up second. Each
        // track's end is the next track's start, and the last track has no end.
        Assert.Equal([1, 2, 2], a.Pistes.Select(p => p.Numero));
        Assert.Equal([0.0, 20.0, 40.0], a.Pistes.Select(p => p.Debut));
        Assert.Equal(new double?[] { 20, 40, null }, a.Pistes.Select(p => p.Fin));
        Assert.Null(Decoupage.Lire(Son("court.mp3", 1), null));
    }
}
