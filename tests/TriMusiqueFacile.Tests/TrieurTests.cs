/*
 * Runs Trieur on a real folder "monde" under Racine, with karaoke and music destinations taken
 * from the settings, then checks where files land, which originals move under "Déjà rangés", which
 * Signal events fire and what Etat reports for files left behind. The constructor reloads Marques
 * so learned discs come only from what each test writes. Ranger's filter treats ".part" files as
 * not ready. The last test drives the program's entry point in "--essai" mode instead of building
 * a Trieur.
 */
using System.IO.Compression;

namespace TriMusiqueFacile.Tests;

// Le trieur comme la fenêtre et « --essai » le branchent : des réglages, un journal, un tour.
public class TrieurTests : Dossier
{
    /// <summary>
    /// Tests change fields such as QualiteMp3 or ZipperKaraokesSeuls between runs; each later
    /// Trieur built by the helper sees the change.
    /// </summary>
    private readonly Reglages R;
    /// <summary>
    /// Collects events from every Trieur the helper builds within one test, so counts include
    /// earlier runs.
    /// </summary>
    private readonly List<Evenement> signaux = [];
    private string Monde => Path.Combine(Racine, "monde");
    /// <summary>
    /// Sorted originals are moved here, inside the source folder.
    /// </summary>
    private string Deja(string nom) => Path.Combine(Monde, "Déjà rangés", nom);

    public TrieurTests()
    {
        R = new Reglages { DossierKaraoke = Path.Combine(Racine, "Karaoke"), DossierMusique = Path.Combine(Racine, "Musique") };
        Directory.CreateDirectory(Monde);
        Marques.Charger();
    }

    /// <summary>
    /// With SansAttente true, a karaoke half without its partner is filed at once instead of being
    /// held back.
    /// </summary>
    private Trieur Trieur(bool sansAttente = true)
    {
        var t = new Trieur(R, new Journal(Path.Combine(Racine, "journal.txt"))) { SansAttente = sansAttente };
        t.Signal += signaux.Add;
        return t;
    }

    /// <summary>
    /// Returns how many files were sorted in this run.
    /// </summary>
    private int Ranger(Trieur? t = null) => (t ?? Trieur()).Ranger(Monde, f => !f.EndsWith(".part", StringComparison.OrdinalIgnoreCase));

    [Fact]
    public void UnePaireMp3CdgDevientUnZipSousSaMarqueEtSonDisque()
    {
        Son("monde/SC-8125-05 - Queen - Bohemian.mp3", 1);
        Ecrire("monde/SC-8125-05 - Queen - Bohemian.cdg", "graphismes");
        // Both files count, yet they become one zip and raise a single event.
        Assert.Equal(2, Ranger());
        // The SC series maps to "Sound Choice", then a disc folder, then a zip named after the
        // pair.
        string zip = Path.Combine(R.DossierKaraoke, "Sound Choice", "SC-8125", "SC-8125-05 - Queen - Bohemian.zip");
        using (ZipArchive z = ZipFile.OpenRead(zip))
            Assert.Equal(["SC-8125-05 - Queen - Bohemian.cdg", "SC-8125-05 - Queen - Bohemian.mp3"], z.Entries.Select(e => e.Name).OrderBy(n => n));
        Assert.True(File.Exists(Deja("SC-8125-05 - Queen - Bohemian.mp3")) && File.Exists(Deja("SC-8125-05 - Queen - Bohemian.cdg")));
        Evenement e = Assert.Single(signaux);
        Assert.Equal((Genre.Karaoke, zip), (e.Genre, e.Destination));
    }

    [Fact]
    public void UnKaraokeSansPartenaireAttendSaufSansAttente()
    {
        string mp3 = Son("monde/SC-8125-06 - Queen - Radio.mp3", 1);
        string cdg = Ecrire("monde/Sous/SC-8125-07 - Queen - Seul.cdg", "g");
        Trieur t = Trieur(sansAttente: false);
        // With waiting on, nothing moves: the .cdg sits in a subfolder and has another track
        // number, so neither file has a partner.
        Assert.Equal(0, Ranger(t));
        Assert.Equal(("karaoké : attend son .cdg", "karaoké : attend son .mp3"), (t.Etat(mp3), t.Etat(cdg)));
        // With zipping of lone halves off, each file is copied as is into its disc folder.
        R.ZipperKaraokesSeuls = false;
        Assert.Equal(2, Ranger());
        Assert.True(File.Exists(Path.Combine(R.DossierKaraoke, "Sound Choice", "SC-8125", "SC-8125-06 - Queen - Radio.mp3")));
        Assert.True(File.Exists(Path.Combine(R.DossierKaraoke, "Sound Choice", "SC-8125", "SC-8125-07 - Queen - Seul.cdg")));
    }

    [Fact]
    public void UnMorceauVaSousSonArtisteEtSonAlbum()
    {
        // Tags give artist and album; the untagged file takes its artist from the text before " -
        // " and falls under "Sans album".
        Son("monde/piste.mp3", 1, "artist=Les Testeurs", "album=Premier");
        Son("monde/Nom Artiste - Titre.mp3", 1);
        Assert.Equal(2, Ranger());
        Assert.True(File.Exists(Path.Combine(R.DossierMusique, "Les Testeurs", "Premier", "piste.mp3")));
        Assert.True(File.Exists(Path.Combine(R.DossierMusique, "Nom Artiste", "Sans album", "Nom Artiste - Titre.mp3")));
        Assert.All(signaux, e => Assert.Equal(Genre.Musique, e.Genre));
    }

    [Fact]
    public void UnFlacEstConvertiALaQualiteChoisie()
    {
        // Quality is held as text.
        R.QualiteMp3 = "128";
        Son("monde/son.flac", 2, "artist=Groupe", "album=LP");
        Assert.Equal(1, Ranger());
        using (TagLib.File f = TagLib.File.Create(Path.Combine(R.DossierMusique, "Groupe", "LP", "son.mp3")))
            Assert.Equal(128, f.Properties.AudioBitrate);
        Assert.True(File.Exists(Deja("son.flac")));
        Assert.Equal("converti en MP3 128 kbps", Assert.Single(signaux).Message);
    }

    [Fact]
    public void UnAlbumAvecSonCueEstCoupeEtSaPochetteSuit()
    {
        Son("monde/Album/disque.flac", 6);
        // Two tracks, the second starting at 00:03:00 in the cue sheet's minutes:seconds:frames;
        // the album folder comes from PERFORMER and TITLE, and the tracks are named "NN -
        // Title.mp3".
        Ecrire("monde/Album/disque.cue", "PERFORMER \"Groupe\"\nTITLE \"Coupé\"\nFILE \"disque.flac\" WAVE\nTRACK 01 AUDIO\nTITLE \"Un\"\nINDEX 01 00:00:00\nTRACK 02 AUDIO\nTITLE \"Deux\"\nINDEX 01 00:03:00\n");
        Ecrire("monde/Album/cover.jpg", "image");
        // Two split tracks plus the cover, which raises an Image event.
        Assert.Equal(3, Ranger());
        string album = Path.Combine(R.DossierMusique, "Groupe", "Coupé");
        Assert.Equal(["01 - Un.mp3", "02 - Deux.mp3", "cover.jpg"], Directory.GetFiles(album).Select(Path.GetFileName).OrderBy(n => n));
        using (TagLib.File f = TagLib.File.Create(Path.Combine(album, "02 - Deux.mp3")))
            Assert.Equal(("Deux", "Groupe", 2u), (f.Tag.Title, f.Tag.FirstAlbumArtist, f.Tag.Track));
        Assert.True(File.Exists(Deja("disque.flac")) && File.Exists(Deja("disque.cue")));
        Assert.Equal([Genre.Musique, Genre.Musique, Genre.Image], signaux.Select(e => e.Genre));
    }

    [Fact]
    public void UnDoublonEstMisDeCoteEtUnHomonymeNumerote()
    {
        Ecrire("monde/A - Chanson.mp3", "le même son");
        Ranger();
        // Same name and same bytes as the file already sorted, so it goes to Doublons; the one in
        // "Autre" has different bytes and is numbered " (2)".
        Ecrire("monde/A - Chanson.mp3", "le même son");
        Ecrire("monde/Autre/A - Chanson.mp3", "un autre son");
        // Counts only this second run; signaux still holds the Musique event of the first.
        Assert.Equal(2, Ranger());
        Assert.True(File.Exists(Path.Combine(Monde, "Déjà rangés", "Doublons", "A - Chanson.mp3")));
        Assert.True(File.Exists(Path.Combine(R.DossierMusique, "A", "Sans album", "A - Chanson (2).mp3")));
        Assert.Equal([Genre.Musique, Genre.Musique, Genre.Doublon], signaux.Select(e => e.Genre).OrderBy(g => g));
    }

    [Fact]
    public void UneListeDeServeurEstApprisePuisSuivie()
    {
        // The listing is learned within the same run, so the QQ-55-02 mp3 beside it goes to the
        // learned "Maison\QQ-55 Disque" folder; the count of 2 includes the listing.
        Ecrire("monde/liste.txt", "C:\\Karaoke\\Maison\\QQ-55 Disque\r\n!serveur QQ-55-01 - A - B.zip\r\n");
        Son("monde/QQ-55-02 - Artiste - Titre.mp3", 1);
        Assert.Equal(2, Ranger());
        Assert.Equal("1 disques de karaoké appris", signaux.Single(e => e.Genre == Genre.Liste).Message);
        Assert.True(File.Exists(Deja("liste.txt")));
        Assert.True(File.Exists(Path.Combine(R.DossierKaraoke, "Maison", "QQ-55 Disque", "QQ-55-02 - Artiste - Titre.mp3")));
    }

    [Fact]
    public void UneArchiveDeMusiqueEstOuverteEtRangee()
    {
        string piste = Son("dans/Groupe - Disque/01.mp3", 1, "artist=Groupe", "album=Disque");
        Ecrire("dans/Groupe - Disque/notes.nfo", "notes");
        ZipFile.CreateFromDirectory(Path.Combine(Racine, "dans"), Path.Combine(Monde, "Groupe - Disque.zip"));
        // The archive counts as one file; its tracks and the non-audio notes.nfo are unpacked
        // together under the tagged artist and album.
        Assert.Equal(1, Ranger());
        Assert.True(File.Exists(Path.Combine(R.DossierMusique, "Groupe", "Disque", "01.mp3")));
        Assert.True(File.Exists(Path.Combine(R.DossierMusique, "Groupe", "Disque", "notes.nfo")));
        Assert.True(File.Exists(Deja("Groupe - Disque.zip")));
        // Gardée en archive, elle part entière chez son artiste.
        File.Move(Deja("Groupe - Disque.zip"), Path.Combine(Monde, "Groupe - Disque.zip"));
        R.GarderAlbumsEnArchive = true;
        Assert.Equal(1, Ranger());
        Assert.True(File.Exists(Path.Combine(R.DossierMusique, "Groupe", "Groupe - Disque.zip")));
    }

    [Fact]
    public void CeQuiResteGardeUnEtatQuiDitPourquoi()
    {
        // Each file is left behind for a different reason that Etat reports.
        string video = Ecrire("monde/vacances.mp4", "v"), autre = Ecrire("monde/setup.exe", "x"), part = Ecrire("monde/b.mp3.part", "p");
        string remis = Ecrire("monde/remis.mp3", "r"), image = Ecrire("monde/seule.jpg", "i"), casse = Ecrire("monde/casse.zip", "pas une archive");
        Trieur t = Trieur();
        // Marks the file so this Trieur leaves it, reported as put back.
        t.Ignorer(remis);
        Assert.Equal(0, Ranger(t));
        Assert.StartsWith("vidéo", t.Etat(video));
        Assert.StartsWith("ni musique", t.Etat(autre));
        Assert.StartsWith("attend", t.Etat(part));
        Assert.StartsWith("remis en place", t.Etat(remis));
        Assert.StartsWith("pas de musique", t.Etat(image));
        Assert.StartsWith("problème", t.Etat(casse));
        // Un problème qui revient n'est annoncé qu'une fois.
        Ranger(t);
        Assert.Equal(Genre.Erreur, Assert.Single(signaux).Genre);
        Assert.Equal(6, Directory.GetFiles(Monde).Length);
    }

    [Fact]
    public void EssaiRangePuisAnnuleToutLeLot()
    {
        Son("monde/SC-8125-08 - Queen - Essai.mp3", 1);
        Ecrire("monde/SC-8125-08 - Queen - Essai.cdg", "g");
        Son("monde/Sous/son.flac", 1, "artist=Groupe");
        string[] avant = Directory.GetFiles(Monde, "*", SearchOption.AllDirectories).OrderBy(f => f).ToArray();
        string sortie = Path.Combine(Racine, "sortie"), rapport = Path.Combine(Racine, "rapport.txt");
        // Makes the "--essai" run cancel its whole batch; cleared in finally so other tests run
        // normally.
        Environment.SetEnvironmentVariable("ESSAI_ANNULER", "1");
        // Arguments are the mode, the source folder, the output folder and the report path.
        try { typeof(Trieur).Assembly.EntryPoint.Invoke(null, [new[] { "--essai", Monde, sortie, rapport }]); }
        finally { Environment.SetEnvironmentVariable("ESSAI_ANNULER", null); }
        string texte = File.ReadAllText(rapport);
        Assert.Contains("Karaoke  SC-8125-08 - Queen - Essai.mp3  =>  " + Path.Combine(sortie, "Karaoke", "Sound Choice", "SC-8125"), texte);
        // The mp3, the cdg and the flac.
        Assert.Contains("Fichiers rangés : 3", texte);
        Assert.Contains("Annulé : Rangement de monde", texte);
        // After cancelling, monde holds exactly the same files as before and no mp3 is left in the
        // output folder.
        Assert.Equal(avant, Directory.GetFiles(Monde, "*", SearchOption.AllDirectories).OrderBy(f => f));
        Assert.Empty(Directory.GetFiles(sortie, "*.mp3", SearchOption.AllDirectories));
    }
}
