/*
 * Calls private methods and reads private fields of the main window through reflection. Settings
 * are first saved to the test app folder so the window loads them. One test checks that an error
 * event with no destination leaves nothing waiting to be announced; the other checks that a file
 * reachable from two watched folders gets one list line.
 */
using System.Reflection;

namespace TriMusiqueFacile.Tests;

public class FenetrePrincipaleTests : Dossier
{
    /// <summary>
    /// Looks up a non-public instance method by name; the ! makes a missing method fail the test.
    /// </summary>
    private static object? Appeler(object f, string methode, params object[] args) =>
        typeof(FenetrePrincipale).GetMethod(methode, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(f, args);

    [Fact]
    public void UnProblemeSansDestinationEstAnnonceDansUneBulle()
    {
        // Les réglages ne surveillent qu'un dossier vide du test.
        new Reglages { DossiersSurveilles = [Racine], DossierKaraoke = Path.Combine(Racine, "k"), DossierMusique = Path.Combine(Racine, "m") }.Enregistrer();
        using var f = new FenetrePrincipale(cache: true);
        // Only Genre, Fichier and Message are set, and Destination is left unset.
        Appeler(f, "Recevoir", new Evenement { Genre = Genre.Erreur, Fichier = Path.Combine(Racine, "son.flac"), Message = "ffmpeg manque" });
        Appeler(f, "Annoncer");
        var aAnnoncer = (List<Evenement>)typeof(FenetrePrincipale).GetField("aAnnoncer", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(f)!;
        Assert.Empty(aAnnoncer);
    }

    [Fact]
    public void UnFichierVuParDeuxDossiersSurveillesNaQuUneLigne()
    {
        string films = Path.Combine(Racine, "Films");
        Ecrire(Path.Combine("Films", "vacances.mkv"), "vidéo");
        new Reglages { DossiersSurveilles = [Racine, films], DossierKaraoke = Path.Combine(Racine, "k"), DossierMusique = Path.Combine(Racine, "m") }.Enregistrer();
        using var f = new FenetrePrincipale(cache: true);
        // The second refresh must not add a line again for a file it already shows.
        Appeler(f, "Rafraichir");
        Appeler(f, "Rafraichir");
        var liste = (ListView)typeof(FenetrePrincipale).GetField("liste", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(f)!;
        // vacances.mkv is seen through both Racine, which is searched recursively, and Films, but
        // it appears once.
        Assert.Single(liste.Items);
    }
}
