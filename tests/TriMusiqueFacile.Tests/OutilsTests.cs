/*
 * Checks the Outils file helpers: turning any text into a name Windows accepts, numbering a path
 * until it is free, comparing two files by content, and telling whether a folder lies inside
 * another.
 */
namespace TriMusiqueFacile.Tests;

public class OutilsTests : Dossier
{
    [Fact]
    public void NomValideRendUnNomQueWindowsAccepte()
    {
        // Slash and colon both become a dash; trailing dots and spaces go, a reserved device name
        // gets an underscore, blank text becomes "Inconnu", and the second argument caps the
        // length.
        Assert.Equal("AC-DC - Live", Outils.NomValide("AC/DC : Live"));
        Assert.Equal("Fin", Outils.NomValide("Fin... "));
        Assert.Equal("com1_", Outils.NomValide("com1"));
        Assert.Equal("Inconnu", Outils.NomValide("  "));
        Assert.Equal("abc", Outils.NomValide("abcdef", 3));
    }

    [Fact]
    public void UniqueNumeroteSansEcraser()
    {
        string a = Ecrire("a.mp3", "1");
        Assert.Equal(Path.Combine(Racine, "b.mp3"), Outils.Unique(Path.Combine(Racine, "b.mp3")));
        // An existing file gets " (2)" before its extension, and the next free number once that
        // one is taken.
        Assert.Equal(Path.Combine(Racine, "a (2).mp3"), Outils.Unique(a));
        Ecrire("a (2).mp3", "2");
        Assert.Equal(Path.Combine(Racine, "a (3).mp3"), Outils.Unique(a));
    }

    [Fact]
    public void IdentiquesCompareLeContenu()
    {
        // c has the same size as a but differs by one letter's case, so only a byte comparison
        // tells them apart; d differs in size, and a missing file gives false.
        string a = Ecrire("a", "pareil"), b = Ecrire("b", "pareil"), c = Ecrire("c", "pareiL"), d = Ecrire("d", "autre taille");
        Assert.True(Outils.Identiques(a, b));
        Assert.False(Outils.Identiques(a, c));
        Assert.False(Outils.Identiques(a, d));
        Assert.False(Outils.Identiques(a, Path.Combine(Racine, "absent")));
    }

    [Fact]
    public void EstDansVoitLesSousDossiersMaisPasLesVoisins()
    {
        string musique = Path.Combine(Racine, "Musique");
        string sous = Directory.CreateDirectory(Path.Combine(musique, "Artiste", "Album")).FullName;
        Directory.CreateDirectory(Path.Combine(Racine, "Musique (2)"));
        Assert.True(Outils.EstDans(sous, musique));
        // A trailing separator still counts as inside; "Musique (2)" shares the text prefix but is
        // a sibling, and an empty parent contains nothing.
        Assert.True(Outils.EstDans(musique + Path.DirectorySeparatorChar, musique));
        Assert.False(Outils.EstDans(Path.Combine(Racine, "Musique (2)"), musique));
        Assert.False(Outils.EstDans(musique, sous));
        Assert.False(Outils.EstDans(sous, ""));
    }
}
