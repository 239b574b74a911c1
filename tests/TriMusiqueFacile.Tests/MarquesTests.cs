/*
 * Checks how Marques splits karaoke file names into code, series, disc, artist and title, chooses
 * a storage folder for them, and learns disc folders from server listings or zips of listings. The
 * constructor deletes karaokes-appris.txt and then calls Charger, so each test starts with nothing
 * learned. Tests that learn a listing then call Chemin to see the learned folder win over the
 * known brand and the generic fallbacks.
 */
using System.IO.Compression;

namespace TriMusiqueFacile.Tests;

public class MarquesTests : Dossier
{
    /// <summary>
    /// A folder header line followed by "!serveur" lines naming files of that disc; both files are
    /// on disc SF-301, so learning it yields a single disc under "Sunfly Hits\SF-301 Disque".
    /// </summary>
    private const string Liste = "C:\\Karaoke\\Sunfly Hits\\SF-301 Disque\r\n!serveur SF-301-01 - Artiste - Chanson.zip ::INFO:: 4 Mo\r\n!serveur SF-301-02 - Autre - Titre.zip\r\n";

    public MarquesTests()
    {
        // Must come before Charger, which reads this file; otherwise discs learned by an earlier
        // test would leak in.
        File.Delete(Path.Combine(Reglages.DossierAppli, "karaokes-appris.txt"));
        Marques.Charger();
    }

    [Fact]
    public void DecouperLitLeCodeLArtisteEtLeTitre()
    {
        // The trailing " (2)" is dropped and the title keeps its inner " - ": series "SC" is the
        // letters before the first dash, disc "SC-8125" is the code minus its last part.
        NomKaraoke n = Marques.Decouper("SC-8125-05 - Queen - Bohemian - Live (2)");
        Assert.Equal(("SC-8125-05", "SC", "SC-8125", "Queen", "Bohemian - Live"), (n.Code, n.Serie, n.Disque, n.Artiste, n.Titre));
        Assert.Equal("SC-8125-05 - Queen - Bohemian - Live", n.NomPropre);
        // Underscores around the dash still separate artist from title, and "AC-DC" is not taken
        // for a code, so Code and Serie stay empty.
        NomKaraoke s = Marques.Decouper("AC-DC_-_Thunderstruck");
        Assert.Equal(("", "", "AC-DC", "Thunderstruck"), (s.Code, s.Serie, s.Artiste, s.Titre));
        Assert.False(Marques.EstCode("1260"));
        Assert.False(Marques.ResembleKaraoke("Gypsy - Stevie Nicks"));
        Assert.True(Marques.ResembleKaraoke("Ma soirée karaoké"));
    }

    [Fact]
    public void CheminSuitLeDisqueAppriseLaMarqueAppriseLaMarqueConnueOuAutresMarques()
    {
        // Two file lines on the same disc count as one learned disc.
        Assert.Equal(1, Marques.ApprendreDe(Ecrire("liste.txt", Liste)));
        Assert.Equal("Sunfly Hits\\SF-301 Disque", Marques.Chemin(Marques.Decouper("SF-301-07 - A - B")));
        // SF-302 was never learned, yet it reuses the brand folder learned for its series and uses
        // the disc code as the folder name.
        Assert.Equal("Sunfly Hits\\SF-302", Marques.Chemin(Marques.Decouper("SF-302-01 - A - B")));
        Assert.Equal("Sound Choice\\SC-8125", Marques.Chemin(Marques.Decouper("SC-8125-05 - A - B")));
        // An unknown series falls under "Autres marques", and a name with no code falls under its
        // artist.
        Assert.Equal(Path.Combine("Autres marques", "XYZ"), Marques.Chemin(Marques.Decouper("XYZ-12 - A - B")));
        Assert.Equal(Path.Combine("Sans numéro de disque", "A"), Marques.Chemin(Marques.Decouper("A - B")));
    }

    [Fact]
    public void ApprendreDeLitUneListeOuUnZipDeListes()
    {
        string zip = Path.Combine(Racine, "listes.zip");
        using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var w = new StreamWriter(z.CreateEntry("a.txt").Open())) w.Write(Liste.Replace("SF-30", "ZZ-30"));
        Assert.Equal(1, Marques.ApprendreDe(zip));
        Assert.Equal(1, Marques.ApprendreDe(Ecrire("liste.txt", Liste)));
        Assert.Equal(0, Marques.ApprendreDe(Path.Combine(Racine, "liste.txt")));
        // Une liste choisie à la main remplace les dossiers déjà appris.
        Assert.Equal(1, Marques.ApprendreDe(Ecrire("autre.txt", Liste.Replace("Sunfly Hits", "Sunfly")), remplacer: true));
        Marques.Charger();
        Assert.Equal("Sunfly\\SF-301 Disque", Marques.Chemin(Marques.Decouper("SF-301-01 - A - B")));
        // Entêtes et lignes de fichier en retrait.
        Assert.Equal(1, Marques.ApprendreDe(Ecrire("retrait.txt", "  " + Liste.Replace("SF-30", "YY-30").Replace("\r\n!", "\r\n    !"))));
        // Un fichier appris illisible au chargement n'est pas écrasé par la liste suivante.
        using (new FileStream(Path.Combine(Reglages.DossierAppli, "karaokes-appris.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Marques.Charger();
        Marques.ApprendreDe(Ecrire("suivante.txt", Liste.Replace("SF-30", "WW-30")));
        Marques.Charger();
        Assert.Equal("Sunfly\\SF-301 Disque", Marques.Chemin(Marques.Decouper("SF-301-01 - A - B")));
    }

    [Fact]
    public void EstListeVeutDesEntetesEtDesFichiers()
    {
        Assert.True(Marques.EstListe(Ecrire("l.txt", Liste)));
        Assert.False(Marques.EstListe(Ecrire("n.txt", "Rippé par moi\r\nbonne écoute")));
        Assert.False(Marques.EstListe(Path.Combine(Racine, "absente.txt")));
    }
}
