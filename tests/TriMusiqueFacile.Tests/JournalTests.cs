/*
 * Covers undoing a batch in the journal: moved files go back and created files are removed. A
 * created zip is kept when the originals went to the recycle bin. Nested batches are saved as one,
 * and recorded paths still resolve after their root folder moves.
 */
namespace TriMusiqueFacile.Tests;

public class JournalTests : Dossier
{
    /// <summary>
    /// The journal file lives inside the test root, so it is deleted along with it.
    /// </summary>
    private string Fichier => Path.Combine(Racine, "journal.txt");

    [Fact]
    public void AnnulerRemetLesFichiersEtEfaceCeQuiAEteCree()
    {
        string bib = Path.Combine(Racine, "Musique");
        string source = Path.Combine(Racine, "dl", "a.mp3"), range = Ecrire("Musique/Artiste/Album/a.mp3", "son");
        string cree = Ecrire("Musique/Artiste/Album/b.mp3", "fait");
        var j = new Journal(Fichier);
        j.Debut("Rangement");
        j.Ajouter("Deplace", source, range);
        j.Ajouter("Cree", "", cree);
        j.Fin();
        var remis = new List<string>();
        // The library root is passed in and the callback collects each file put back. The emptied
        // Artiste/Album folders are removed, but the root folder itself stays.
        string r = j.AnnulerDernier([bib], remis.Add);
        Assert.Contains("1 fichier remis", r);
        Assert.Equal([source], remis);
        Assert.True(File.Exists(source));
        Assert.False(File.Exists(cree));
        Assert.False(Directory.Exists(Path.Combine(bib, "Artiste")));
        Assert.True(Directory.Exists(bib));
        // The undone batch is no longer counted.
        Assert.Equal(0, j.Nombre);
    }

    [Fact]
    public void AvecDesOriginauxALaCorbeilleLeFichierCreeEstGarde()
    {
        string zip = Ecrire("K/a.zip", "zip");
        var j = new Journal(Fichier);
        j.Debut("Zip");
        j.Ajouter("Cree", "", zip);
        j.Ajouter("Corbeille", Path.Combine(Racine, "a.mp3"), "");
        j.Fin();
        // Because the original is in the recycle bin and cannot be put back, the zip made from it
        // is kept, and the result message mentions the recycle bin.
        Assert.Contains("corbeille", j.AnnulerDernier([]));
        Assert.True(File.Exists(zip));
    }

    [Fact]
    public void LesLotsImbriquesFontUnSeulLotRelu()
    {
        var j = new Journal(Fichier);
        j.Debut("Dehors");
        j.Debut("Dedans");
        j.Ajouter("Cree", "", "x");
        j.Fin();
        j.Ajouter("Cree", "", "y");
        j.Debut("Vide");
        // Ramener(0) closes every open batch. The empty "Vide" batch adds nothing, so the file
        // read back holds one batch with the outer title.
        j.Ramener(0);
        var relu = new Journal(Fichier);
        Assert.Equal(1, relu.Nombre);
        Assert.Equal("Dehors", relu.DernierTitre);
    }

    [Fact]
    public void ApresUnDemenagementAnnulerRetrouveLesFichiers()
    {
        string source = Path.Combine(Racine, "dl", "a.mp3");
        var j = new Journal(Fichier);
        j.Debut("Rangement");
        j.Ajouter("Deplace", source, Ecrire("Musique/A/a.mp3", "son"));
        j.Fin();
        Directory.Move(Path.Combine(Racine, "Musique"), Path.Combine(Racine, "Ailleurs"));
        // Recorded paths are rewritten from the old root to the new one, so undo finds the file
        // where it now is.
        j.RemplacerRacine(Path.Combine(Racine, "Musique"), Path.Combine(Racine, "Ailleurs"));
        Assert.Contains("1 fichier remis", new Journal(Fichier).AnnulerDernier([Path.Combine(Racine, "Ailleurs")]));
        Assert.True(File.Exists(source));
    }
}
