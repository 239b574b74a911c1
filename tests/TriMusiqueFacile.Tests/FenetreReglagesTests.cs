/*
 * Opens the settings dialog, changes every control, then clicks one button. It checks that
 * "Enregistrer" writes the new values into the settings while "Annuler" leaves them untouched.
 */
namespace TriMusiqueFacile.Tests;

public class FenetreReglagesTests
{
    /// <summary>
    /// Recursively lists every control in the form, with each control placed before its children.
    /// </summary>
    private static IEnumerable<Control> Tout(Control c) => c.Controls.Cast<Control>().SelectMany(x => Tout(x).Prepend(x));

    private static Reglages Modifier(string bouton)
    {
        var r = new Reglages { DossierKaraoke = "/k", DossierMusique = "/m", QualiteMp3 = "320" };
        r.DossiersSurveilles.Add("/dl");
        using var f = new FenetreReglages(r);
        // The form is shown so that the buttons can be selected, which PerformClick needs before
        // it raises Click.
        f.Show();
        Tout(f).OfType<ListBox>().Single().Items.Add("/autre");
        // Index 3 is expected to map to the value "192".
        Tout(f).OfType<ComboBox>().Single().SelectedIndex = 3;
        // Every checkbox is flipped: zip goes from true to false, keep archives from false to
        // true, and so on.
        foreach (CheckBox c in Tout(f).OfType<CheckBox>()) c.Checked = !c.Checked;
        Tout(f).OfType<Button>().Single(b => b.Text == bouton).PerformClick();
        Assert.Equal(bouton == "Enregistrer" ? DialogResult.OK : DialogResult.Cancel, f.DialogResult);
        return r;
    }

    [Fact]
    public void EnregistrerEcritLesValeursDansLesReglagesEtAnnulerRien()
    {
        Reglages r = Modifier("Enregistrer");
        Assert.Equal(["/dl", "/autre"], r.DossiersSurveilles);
        Assert.Equal("192", r.QualiteMp3);
        Assert.Equal((false, true, true, false), (r.ZipperKaraokesSeuls, r.GarderAlbumsEnArchive, r.OriginauxALaCorbeille, r.DemarrerAvecWindows));
        // The storage folders are unchanged, since no folder dialog was used.
        Assert.Equal(("/k", "/m"), (r.DossierKaraoke, r.DossierMusique));
        r = Modifier("Annuler");
        Assert.Equal(["/dl"], r.DossiersSurveilles);
        Assert.Equal(("320", true, false), (r.QualiteMp3, r.ZipperKaraokesSeuls, r.GarderAlbumsEnArchive));
    }
}
