/*
 * Writes old-style reglages.json content and checks Charger migrates it: a false
 * ConvertirFlacEnMp3 becomes quality "flac", unknown "999" becomes "320", "v0" stays, and the flag
 * always ends true.
 */
namespace TriMusiqueFacile.Tests;

public class ReglagesTests : Dossier
{
    [Theory]
    [InlineData("{\"ConvertirFlacEnMp3\": false, \"QualiteMp3\": \"192\"}", "flac")]
    [InlineData("{\"QualiteMp3\": \"999\"}", "320")]
    [InlineData("{\"QualiteMp3\": \"v0\"}", "v0")]
    public void ChargerMigreLesAnciensReglages(string json, string qualite)
    {
        File.WriteAllText(Path.Combine(Reglages.DossierAppli, "reglages.json"), json);
        Reglages r = Reglages.Charger();
        Assert.Equal(qualite, r.QualiteMp3);
        Assert.True(r.ConvertirFlacEnMp3);
    }
}
