/*
 * A modal settings dialog that loads a copy of the given settings into its controls and writes
 * them back only in Appliquer, which the "Enregistrer" button runs. "Annuler" only closes the
 * dialog with Cancel, so the settings object is left as it was. Controls are placed at fixed
 * coordinates through Titre, Dossier, Case and Place. The ffmpeg line and its install button are
 * refreshed by MontrerFfmpeg when the dialog opens and again after each install attempt.
 */
namespace TriMusiqueFacile;

/// <summary>
/// Les réglages : quoi surveiller, où ranger, en quelle qualité, et ffmpeg. Rien n'est écrit
/// dans les réglages reçus tant que l'utilisateur n'a pas cliqué sur « Enregistrer ».
/// </summary>
public sealed class FenetreReglages : Form
{
    /// <summary>
    /// The settings object received from the caller; only Appliquer writes to it.
    /// </summary>
    private readonly Reglages R;
    private readonly ListBox surveilles = new();
    private readonly TextBox karaoke = new(), musique = new();
    private readonly ComboBox qualite = new();
    private readonly CheckBox zipper = new(), garder = new(), corbeille = new(), demarrer = new();
    private readonly Label ffmpeg = new();
    private readonly Button installer;

    public FenetreReglages(Reglages r)
    {
        R = r;
        SuspendLayout();
        // Coordinates below are in 96-DPI pixels, and Dpi scaling enlarges them on denser screens.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Réglages - Tri Musique Facile";
        Font = new Font("Segoe UI", 10F);
        BackColor = FenetrePrincipale.Fond;
        ForeColor = FenetrePrincipale.Encre;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(680, 540);

        Titre("Dossiers à surveiller", 16);
        surveilles.SetBounds(20, 42, 500, 96);
        // ListBox.Items.AddRange takes an object array, so the string list is converted first.
        surveilles.Items.AddRange(r.DossiersSurveilles.ToArray<object>());
        Place(FenetrePrincipale.Bouton("Ajouter…", false, (_, _) =>
        {
            string? d = Choisir("Quel dossier surveiller ?");
            // A cancelled dialog gives null, and an entry with exactly the same string is not
            // added twice.
            if (d is not null && !surveilles.Items.Contains(d)) surveilles.Items.Add(d);
        }), 532, 42);
        Place(FenetrePrincipale.Bouton("Retirer", false, (_, _) =>
        {
            if (surveilles.SelectedIndex >= 0) surveilles.Items.RemoveAt(surveilles.SelectedIndex);
        }), 532, 82);

        Titre("Ranger les karaokés dans", 150);
        Dossier(karaoke, r.DossierKaraoke, 176, "Où ranger les karaokés ?");
        Titre("Ranger la musique dans", 214);
        Dossier(musique, r.DossierMusique, 240, "Où ranger la musique ?");

        Titre("Les FLAC deviennent", 280);
        qualite.DropDownStyle = ComboBoxStyle.DropDownList;
        qualite.SetBounds(20, 306, 500, 30);
        qualite.Items.AddRange(Reglages.Qualites.Select(q => (object)q.titre).ToArray());
        // FindIndex returns -1 when the saved quality matches no entry, and Math.Max turns that
        // into the first entry, so the list never opens with nothing selected.
        qualite.SelectedIndex = Math.Max(0, Array.FindIndex(Reglages.Qualites, q => q.valeur == r.QualiteMp3));

        Case(zipper, "Mettre chaque karaoké mp3 + cdg dans un seul .zip", r.ZipperKaraokesSeuls, 346);
        Case(garder, "Garder les albums en archive (.zip, .rar, .7z) tels quels, sans les ouvrir", r.GarderAlbumsEnArchive, 374);
        Case(corbeille, "Envoyer les originaux à la corbeille au lieu de « Déjà rangés »", r.OriginauxALaCorbeille, 402);
        Case(demarrer, "Démarrer avec Windows", r.DemarrerAvecWindows, 430);

        ffmpeg.SetBounds(20, 472, 500, 24);
        // The handler reads the field through installer!, which has its value by the time a click
        // can happen. MontrerFfmpeg runs whether or not the install worked, and turns the button
        // back on if ffmpeg is still missing.
        installer = Place(FenetrePrincipale.Bouton("Installer ffmpeg", false, async (_, _) =>
        {
            installer!.Enabled = false;
            ffmpeg.Text = "Installation de ffmpeg… (une minute ou deux)";
            string? err = await Outils.InstallerFfmpeg();
            MontrerFfmpeg();
            if (err is not null) MessageBox.Show(this, err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }), 532, 468);
        MontrerFfmpeg();

        var ok = Place(FenetrePrincipale.Bouton("Enregistrer", true, (_, _) => Appliquer()), 404, 500);
        var annuler = Place(FenetrePrincipale.Bouton("Annuler", false, (_, _) => { }), 532, 500);
        ok.DialogResult = DialogResult.OK;
        annuler.DialogResult = DialogResult.Cancel;
        AcceptButton = ok;
        CancelButton = annuler;
        // Titles and buttons are already added by Titre and Place; this adds the remaining input
        // controls.
        Controls.AddRange(new Control[] { surveilles, karaoke, musique, qualite, zipper, garder, corbeille, demarrer, ffmpeg });
        ResumeLayout(false);
    }

    private void Appliquer()
    {
        R.DossiersSurveilles.Clear();
        // The list is emptied and refilled in place rather than replaced, so the caller's list
        // object is kept. Every item is a string, because strings are the only thing added.
        R.DossiersSurveilles.AddRange(surveilles.Items.Cast<string>());
        R.DossierKaraoke = karaoke.Text;
        R.DossierMusique = musique.Text;
        // The combo items were added in the same order as Reglages.Qualites, so the selected index
        // maps straight back to its value.
        R.QualiteMp3 = Reglages.Qualites[qualite.SelectedIndex].valeur;
        R.ZipperKaraokesSeuls = zipper.Checked;
        R.GarderAlbumsEnArchive = garder.Checked;
        R.OriginauxALaCorbeille = corbeille.Checked;
        R.DemarrerAvecWindows = demarrer.Checked;
    }

    private void MontrerFfmpeg()
    {
        bool la = Outils.Ffmpeg is not null;
        ffmpeg.Text = la ? "ffmpeg est installé : les FLAC sont convertis et les albums coupés."
                         : "ffmpeg manque : ni conversion des FLAC, ni découpage des albums.";
        ffmpeg.ForeColor = la ? FenetrePrincipale.Encre : FenetrePrincipale.Corail;
        // The button is only clickable while ffmpeg is missing.
        installer.Enabled = !la;
    }

    private void Titre(string texte, int y) =>
        Controls.Add(new Label { Text = texte, AutoSize = true, Location = new Point(18, y), Font = new Font("Segoe UI Semibold", 10.5F) });

    // Un dossier de rangement : affiché, jamais tapé, pour qu'il ne reste jamais vide.
    private void Dossier(TextBox t, string valeur, int y, string question)
    {
        // The white background stops the read-only box from looking disabled, and the "Choisir…"
        // button is the only way to change its value.
        t.ReadOnly = true; t.Text = valeur; t.BackColor = Color.White;
        t.SetBounds(20, y, 500, 28);
        // The dialog opens on the current folder, and cancelling returns null, which the pattern
        // skips so the text stays as it was.
        Place(FenetrePrincipale.Bouton("Choisir…", false, (_, _) => { if (Choisir(question, t.Text) is string d) t.Text = d; }), 532, y - 2);
    }

    private void Case(CheckBox c, string texte, bool valeur, int y)
    {
        c.Text = texte; c.Checked = valeur; c.AutoSize = true; c.Location = new Point(20, y);
    }

    private Button Place(Button b, int x, int y)
    {
        // Whatever docking or margin the shared button factory set is cleared, so the fixed 124×32
        // bounds apply.
        b.Dock = DockStyle.None; b.Margin = Padding.Empty;
        b.SetBounds(x, y, 124, 32);
        Controls.Add(b);
        return b;
    }

    private string? Choisir(string question, string depart = "")
    {
        using var choix = new FolderBrowserDialog { Description = question, SelectedPath = depart };
        return choix.ShowDialog(this) == DialogResult.OK ? choix.SelectedPath : null;
    }
}
