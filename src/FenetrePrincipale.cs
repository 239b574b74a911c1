/*
 * Main window of a program that sorts downloaded files and stays in the notification area. It
 * loads the settings and builds a Trieur, which reports each file it handles through its Signal
 * event, and a Surveillant, which runs sorting rounds. Events from worker threads are sent to the
 * UI thread with BeginInvoke, counted for the summary line, queued for tray balloons shown every 4
 * s, and cause a rebuild of the list of files still waiting in the watched folders. Closing the
 * window only hides it, and a named system event lets a second launch bring it back. The buttons
 * for sorting another folder, learning a list, undoing and changing settings all use the same
 * settings, Journal and Trieur.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TriMusiqueFacile;

/// <summary>
/// La fenêtre principale : l'état de la surveillance, les dossiers de rangement, la liste de ce
/// qui attend encore dans les téléchargements, et une icône près de l'horloge.
/// </summary>
public sealed class FenetrePrincipale : Form
{
    /// <summary>
    /// Colours marked internal are also used outside this class; Bouton relies on Encre and Corail,
    /// and Fond is the background of every panel.
    /// </summary>
    internal static readonly Color Encre = Color.FromArgb(28, 32, 44);
    internal static readonly Color Corail = Color.FromArgb(226, 92, 70);
    private static readonly Color Vert = Color.FromArgb(46, 160, 98);
    private static readonly Color Gris = Color.FromArgb(120, 126, 140);
    internal static readonly Color Fond = Color.FromArgb(246, 245, 242);

    /// <summary>
    /// S is assigned near the end of the constructor, after handlers that use it are wired; those
    /// handlers only run on later events, and OnFormClosing and OuvrirReglages still test it for
    /// null.
    /// </summary>
    private readonly Reglages R;
    private readonly Journal J;
    private readonly Trieur T;
    private readonly Surveillant S;
    /// <summary>
    /// When true, OnFormClosing lets the window really close instead of hiding it; set by the tray
    /// menu's Quitter and by capture mode.
    /// </summary>
    private bool quitter;
    /// <summary>
    /// Read by SetVisibleCore to keep the very first display hidden; Montrer clears it.
    /// </summary>
    private bool cacheAuDepart;
    /// <summary>
    /// Counts since the window opened: karaoke, music, duplicates and images, incremented by
    /// Recevoir and written out by Bilan.
    /// </summary>
    private int nbK, nbM, nbD, nbI;
    /// <summary>
    /// When non-null, OnShown saves the window to this path after a 2.5 s timer and then really
    /// quits.
    /// </summary>
    public string? Capture; // pour les essais : la fenêtre est enregistrée en image tout de suite

    private readonly Label etat = new(), sousEtat = new(), lblK = new(), lblM = new(), bilan = new();
    private readonly Button pause = new();
    private readonly ListView liste = new();
    /// <summary>
    /// The balloon explaining that the program keeps running is shown only on the first hide.
    /// </summary>
    private bool dejaDitCache;
    private readonly NotifyIcon zone = new();
    /// <summary>
    /// Events waiting for the next balloon; Recevoir adds to it and Annoncer empties it, both on
    /// the UI thread, so it needs no lock.
    /// </summary>
    private readonly List<Evenement> aAnnoncer = new();
    /// <summary>
    /// Every 4 s Annoncer turns everything queued since the last tick into a single balloon, so a
    /// burst of files gives one notice.
    /// </summary>
    private readonly System.Windows.Forms.Timer annonce = new() { Interval = 4000 };

    public FenetrePrincipale(bool cache)
    {
        // Must be set before anything makes the form visible, because SetVisibleCore reads it
        // during the first Show.
        cacheAuDepart = cache;
        R = Reglages.Charger();
        J = new Journal(null);
        T = new Trieur(R, J);
        // Signal can be raised off the UI thread; BeginInvoke moves Recevoir onto it, and the
        // empty catch drops the event when the handle does not exist yet or the window is gone.
        T.Signal += e => { try { BeginInvoke(() => Recevoir(e)); } catch { } };

        SuspendLayout();
        // Layout values are written for 96 DPI and scaled to the real screen density.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Tri Musique Facile";
        // Reuses the executable's own icon; on failure the default form icon stays, and the tray
        // icon copies whichever one is set.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }
        Font = new Font("Segoe UI", 10F);
        BackColor = Fond;
        MinimumSize = new Size(760, 480);
        Size = new Size(1080, 660);
        StartPosition = FormStartPosition.CenterScreen;
        Construire();
        ResumeLayout(false);
        PerformLayout();
        // Fills the header texts and folder paths before the first display.
        Afficher();

        zone.Icon = Icon;
        zone.Text = "Tri Musique Facile";
        zone.Visible = true;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Ouvrir Tri Musique Facile", null, (_, _) => Montrer());
        menu.Items.Add("Ranger maintenant", null, (_, _) => S.Maintenant());
        menu.Items.Add(new ToolStripSeparator());
        // Setting quitter first is what makes Close go through instead of being turned into a
        // hide.
        menu.Items.Add("Quitter", null, (_, _) => { quitter = true; Close(); });
        zone.ContextMenuStrip = menu;
        zone.DoubleClick += (_, _) => Montrer();
        zone.BalloonTipClicked += (_, _) => Montrer();

        annonce.Tick += (_, _) => Annoncer();
        annonce.Start();
        // Un tour toutes les 3 s tant que la fenêtre est visible : la liste reste à jour
        // même si un signal s'est perdu.
        var rafraichir = new System.Windows.Forms.Timer { Interval = 3000 };
        // Skips the rebuild while the window is hidden or minimized, since nobody can see the
        // list.
        rafraichir.Tick += (_, _) => { if (Visible && WindowState != FormWindowState.Minimized) Rafraichir(); };
        rafraichir.Start();

        S = new Surveillant(R, T);
        // n is the number of files sorted by a requested round; with n = 0 the summary explains
        // that nothing was ready instead of showing a count.
        S.TourDemandeFini += n =>
        {
            try
            {
                BeginInvoke(() =>
                    bilan.Text = n > 0
                        ? $"{n} fichier(s) rangé(s) à l'instant."
                        : "Rien de nouveau à ranger : les téléchargements sont vides ou pas encore finis.");
            }
            catch { }
        };

        // When the TRI_APPLI environment variable is set, the Windows startup setting is not
        // applied; the same check is repeated after the settings dialog.
        if (Environment.GetEnvironmentVariable("TRI_APPLI") is null)
            R.AppliquerDemarrageWindows();
        // Une seconde instance lancée à la main (en plus du démarrage automatique) demande à
        // l'instance déjà là de revenir devant, au lieu de rester invisible.
        ThreadPool.RegisterWaitForSingleObject(
            new EventWaitHandle(false, EventResetMode.AutoReset, "TriMusiqueFacile-montrer"),
            (_, _) => { try { BeginInvoke(Montrer); } catch { } }, null, -1, false);
    }

    protected override void SetVisibleCore(bool value)
    {
        // Only the first call, before a handle exists, is changed: the handle is created so
        // BeginInvoke and the tray icon work, but the window stays invisible. Later calls pass
        // through unchanged.
        if (cacheAuDepart && !IsHandleCreated) { CreateHandle(); value = false; }
        base.SetVisibleCore(value);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Fills the list right away instead of waiting up to 3 s for the timer.
        Rafraichir();
        if (Capture is not null)
        {
            // Pour vérifier l'allure après un changement : la fenêtre est photographiée une fois
            // construite, puis on quitte - sans laisser le logiciel tourner pour rien.
            var tm = new System.Windows.Forms.Timer { Interval = 2500 };
            // Stopped first so that only one capture is taken.
            tm.Tick += (_, _) =>
            {
                tm.Stop();
                using (var bmp = new Bitmap(Width, Height))
                {
                    DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                    bmp.Save(Capture);
                    quitter = true;
                    Close();
                }
            };
            tm.Start();
            // In capture mode the welcome dialog and the tool offer are skipped so nothing blocks
            // the automatic exit.
            return;
        }
        // First launch: welcome text (with an extra phrase when a watched folder's path contains a
        // certain client name), then the settings dialog, then the flag is saved and a round is
        // requested.
        if (!R.PremierLancementFait)
        {
            MessageBox.Show(this,
                "Bienvenue !\n\nTri Musique Facile range tout seul la musique et les karaokés que tu " +
                $"télécharges{(R.DossiersSurveilles.Any(d => d.Contains("NovaIRC", StringComparison.OrdinalIgnoreCase)) ? " avec NovaIRC" : "")} :\n" +
                "les karaokés par marque et par série, la musique par artiste et par album.\n\n" +
                "Vérifie maintenant quel dossier surveiller et où tout ranger.",
                "Tri Musique Facile", MessageBoxButtons.OK, MessageBoxIcon.Information);
            OuvrirReglages();
            // Set whatever the settings dialog returned, so the welcome appears only once.
            R.PremierLancementFait = true;
            R.Enregistrer();
            S.Demander();
        }
        // Called on every display, but ProposerFfmpeg returns at once unless all of its conditions
        // hold.
        ProposerFfmpeg();
    }

    /// <summary>
    /// async void so the UI thread stays free during the install; the summary line shows progress
    /// and the result.
    /// </summary>
    private async void ProposerFfmpeg()
    {
        // Offers the tool only when Outils.Ffmpeg is missing, FLAC conversion is on, and it has
        // never been offered; the flag is saved before asking so a "No" is not asked again.
        if (Outils.Ffmpeg is not null || !R.ConvertitLesFlac || R.FfmpegPropose) return;
        R.FfmpegPropose = true;
        R.Enregistrer();
        if (MessageBox.Show(this,
                "Pour convertir les FLAC en MP3 et couper les albums en un seul fichier, " +
                "Tri Musique Facile utilise ffmpeg, un outil gratuit.\n\n" +
                "L'installer maintenant ? (environ 100 Mo, une minute ou deux)\n\n" +
                "Tu pourras aussi le faire plus tard dans Réglages.", Text, MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes) return;
        bilan.Text = "Installation de ffmpeg… (une minute ou deux)";
        // A null result means success; otherwise the returned text is shown in a warning box.
        var err = await Outils.InstallerFfmpeg();
        bilan.Text = err is null ? "ffmpeg est installé : les FLAC seront convertis." : "ffmpeg n'est pas installé.";
        if (err is not null) MessageBox.Show(this, err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void Montrer()
    {
        // Cleared so that any later visibility change is no longer forced to hidden.
        cacheAuDepart = false;
        Show();
        // Show alone does not restore a minimized window, so the state is reset before Activate
        // brings it to the front.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close made by the user is turned into a hide; a system shutdown, or any close
        // after quitter is set, goes on to real cleanup.
        if (!quitter && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            if (!dejaDitCache)
            {
                dejaDitCache = true;
                zone.ShowBalloonTip(5000, "Tri Musique Facile continue",
                    "Il range toujours tes téléchargements. Il est ici, près de l'horloge.",
                    ToolTipIcon.Info);
            }
            return;
        }
        // Stops the Surveillant and removes the tray icon so it does not linger in the
        // notification area after the process ends.
        S?.Dispose();
        zone.Visible = false;
        zone.Dispose();
        base.OnFormClosing(e);
    }

    // -----------------------------------------------------------------------------------
    // Construction de l'écran
    // -----------------------------------------------------------------------------------

    private void Construire()
    {
        // Dark header: title, status, folder summary, and the pause button docked to the right.
        var entete = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Encre, Padding = new Padding(22, 26, 22, 26) };
        var titre = new Label
        {
            Text = "Tri Musique Facile", ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 19F), AutoSize = true, Location = new Point(20, 10),
        };
        etat.AutoSize = true; etat.Location = new Point(22, 54); etat.Font = new Font("Segoe UI Semibold", 11F);
        // This starting Left is provisional; Afficher moves sousEtat just after etat, whose width
        // changes with its text.
        sousEtat.AutoSize = true; sousEtat.ForeColor = Color.FromArgb(175, 182, 198); sousEtat.Location = new Point(200, 56);
        pause.Width = 180; pause.Dock = DockStyle.Right; pause.FlatStyle = FlatStyle.Flat;
        pause.FlatAppearance.BorderColor = Color.FromArgb(90, 98, 118);
        pause.ForeColor = Color.White; pause.BackColor = Color.FromArgb(44, 50, 66); pause.Cursor = Cursors.Hand;
        // Toggles watching and saves it; resuming also starts a round at once so files that
        // arrived during the pause are sorted without delay.
        pause.Click += (_, _) => { R.SurveillanceActive = !R.SurveillanceActive; R.Enregistrer(); if (R.SurveillanceActive) S.Maintenant(); Afficher(); };
        entete.Controls.AddRange(new Control[] { titre, etat, sousEtat, pause });

        // Three columns (name, path, Ouvrir link) and three rows: karaoke folder, music folder,
        // and the summary line.
        var resume = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 3, RowCount = 3, Padding = new Padding(20, 12, 20, 4), BackColor = Fond,
        };
        for (int i = 0; i < 3; i++) resume.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        resume.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        resume.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        resume.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        // The folder is passed as a lambda so the Ouvrir link reads the current path at click
        // time, even after the settings change.
        Ligne(resume, 0, "Karaokés", lblK, () => R.DossierKaraoke);
        Ligne(resume, 1, "Musique", lblM, () => R.DossierMusique);
        bilan.AutoSize = true; bilan.ForeColor = Gris; bilan.Margin = new Padding(0, 8, 0, 0);
        // The summary line spans all three columns.
        resume.Controls.Add(bilan, 0, 2); resume.SetColumnSpan(bilan, 3);

        liste.Dock = DockStyle.Fill;
        liste.View = View.Details; liste.FullRowSelect = true; liste.BorderStyle = BorderStyle.None;
        liste.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        // LogicalToDeviceUnits, pas des pixels nus : sur un écran en 150 %, des largeurs en
        // dur faisaient dépasser les deux premières colonnes.
        liste.Columns.Add("Encore dans les téléchargements", LogicalToDeviceUnits(470));
        liste.Columns.Add("Taille", LogicalToDeviceUnits(100), HorizontalAlignment.Right);
        liste.Columns.Add("État", LogicalToDeviceUnits(420));
        // Double-clicking a row shows that file in Explorer, or refreshes the list if the file is
        // gone.
        liste.DoubleClick += (_, _) => MontrerSelection();

        var centre = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 6, 20, 6), BackColor = Fond };
        centre.Controls.Add(liste);

        var boutons = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(18, 10, 10, 10),
            BackColor = Fond, ColumnCount = 5, RowCount = 1,
        };
        // The five percentages add up to 100, one per button.
        foreach (var w in new[] { 19F, 19F, 21F, 21F, 20F }) boutons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, w));
        // Asks for a round and redraws the list immediately instead of waiting for the timer.
        boutons.Controls.Add(Bouton("Actualiser", true, (_, _) => { S.Demander(); Rafraichir(); bilan.Text = "Je regarde les téléchargements…"; }));
        boutons.Controls.Add(Bouton("Ranger un dossier…", false, (_, _) => RangerAutre()));
        boutons.Controls.Add(Bouton("Apprendre une liste…", false, (_, _) => Apprendre()));
        boutons.Controls.Add(Bouton("Annuler le dernier", false, (_, _) => Annuler()));
        boutons.Controls.Add(Bouton("Réglages…", false, (_, _) => OuvrirReglages()));

        // WinForms docks the last added control first, so the header takes the top edge, the
        // summary goes under it, the buttons take the bottom and the centre panel fills what is
        // left.
        Controls.Add(centre);
        Controls.Add(boutons);
        Controls.Add(resume);
        Controls.Add(entete);
    }

    // Le Windows Forms de Mono n'a pas LogicalToDeviceUnits : la valeur logique sert alors telle quelle.
    private new int LogicalToDeviceUnits(int valeur)
    {
        // The base call is kept in its own method so a missing member shows up as an exception at
        // that call, which this catch turns into the unscaled value.
        try { return BaseLogicalToDeviceUnits(valeur); }
        catch (MissingMethodException) { return valeur; }
    }
    private int BaseLogicalToDeviceUnits(int valeur) => base.LogicalToDeviceUnits(valeur);

    /// <summary>
    /// Builds one summary row: a bold name, the path label cut off with an ellipsis when too long,
    /// and an Ouvrir link.
    /// </summary>
    private void Ligne(TableLayoutPanel t, int rang, string nom, Label chemin, Func<string> dossier)
    {
        var n = new Label { Text = nom, AutoSize = true, Font = new Font("Segoe UI Semibold", 10.5F), ForeColor = Encre, Margin = new Padding(0, 6, 0, 0) };
        chemin.AutoSize = false; chemin.AutoEllipsis = true;
        chemin.Dock = DockStyle.Fill; chemin.Height = 28;
        chemin.ForeColor = Encre; chemin.Margin = new Padding(0, 6, 0, 0);
        var ouvrir = new LinkLabel { Text = "Ouvrir", AutoSize = true, LinkColor = Corail, ActiveLinkColor = Corail, Margin = new Padding(0, 6, 0, 0) };
        // The folder is created first so Explorer can open it even before anything has been sorted
        // there; quotes keep paths with spaces in one argument.
        ouvrir.LinkClicked += (_, _) => { var d = dossier(); Directory.CreateDirectory(d); Process.Start("explorer.exe", "\"" + d + "\""); };
        t.Controls.Add(n, 0, rang); t.Controls.Add(chemin, 1, rang); t.Controls.Add(ouvrir, 2, rang);
    }

    /// <summary>
    /// A primary button is filled with coral and white text; the others are white with a light
    /// border.
    /// </summary>
    internal static Button Bouton(string texte, bool principal, EventHandler clic)
    {
        var b = new Button
        {
            Text = texte, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 0),
            FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            BackColor = principal ? Corail : Color.White,
            ForeColor = principal ? Color.White : Encre,
        };
        b.FlatAppearance.BorderColor = principal ? Corail : Color.FromArgb(214, 212, 206);
        b.Click += clic;
        return b;
    }

    private void Afficher()
    {
        // The status is shown as running only when watching is on and at least one watched folder
        // exists right now.
        bool ok = R.SurveillanceActive && R.DossiersSurveilles.Any(Directory.Exists);
        etat.Text = !R.SurveillanceActive ? "●  En pause" : ok ? "●  Rangement automatique en marche" : "●  Aucun dossier à surveiller";
        etat.ForeColor = R.SurveillanceActive ? (ok ? Color.FromArgb(120, 214, 156) : Corail) : Color.FromArgb(175, 182, 198);
        // etat is AutoSize, so its right edge moves with the text and sousEtat is placed 14 px
        // after it on every update.
        sousEtat.Left = etat.Right + 14;
        // One folder whose path contains the client name, then one folder equal to the Downloads
        // folder (ignoring case and a trailing backslash), otherwise a count; two folders give
        // "surveille 2 dossier(s)".
        sousEtat.Text = R.DossiersSurveilles.Count == 1 && R.DossiersSurveilles[0].Contains("NovaIRC", StringComparison.OrdinalIgnoreCase)
            ? "surveille les téléchargements de NovaIRC"
            : R.DossiersSurveilles.Count == 1 && R.DossiersSurveilles[0].TrimEnd('\\').Equals(Reglages.Telechargements.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                ? "surveille ton dossier Téléchargements"
                : $"surveille {R.DossiersSurveilles.Count} dossier(s)";
        pause.Text = R.SurveillanceActive ? "Mettre en pause" : "Reprendre";
        lblK.Text = R.DossierKaraoke;
        lblM.Text = R.DossierMusique;
        Bilan();
    }

    private void Bilan()
    {
        // With every counter at zero a general explanation is shown instead of an empty tally.
        if (nbK + nbM + nbD + nbI == 0)
        {
            bilan.Text = "Rien de rangé depuis l'ouverture. Ce qui arrive dans les téléchargements est rangé tout seul, puis disparaît de la liste.";
            return;
        }
        // Only non-zero counts appear, with an s added above one: nbK = 2 and nbD = 1 give "Depuis
        // l'ouverture : 2 karaokés, 1 doublon mis de côté."
        var parties = new List<string>();
        if (nbK > 0) parties.Add($"{nbK} karaoké{(nbK > 1 ? "s" : "")}");
        if (nbM > 0) parties.Add($"{nbM} chanson{(nbM > 1 ? "s" : "")}");
        if (nbI > 0) parties.Add($"{nbI} image{(nbI > 1 ? "s" : "")}");
        if (nbD > 0) parties.Add($"{nbD} doublon{(nbD > 1 ? "s" : "")} mis de côté");
        bilan.Text = "Depuis l'ouverture : " + string.Join(", ", parties) + ".";
    }

    private void Recevoir(Evenement e)
    {
        if (e.Genre == Genre.Karaoke) nbK++;
        else if (e.Genre == Genre.Musique) nbM++;
        else if (e.Genre == Genre.Doublon) nbD++;
        else if (e.Genre == Genre.Image) nbI++;
        // A list event writes its own message in place of the tally and does not trigger a list
        // rebuild; every other event updates the tally.
        if (e.Genre == Genre.Liste) bilan.Text = Path.GetFileName(e.Fichier) + " : " + e.Message;
        else Bilan();
        // Errors are queued for a balloon but never counted in the tally.
        if (e.Genre is Genre.Karaoke or Genre.Musique or Genre.Image or Genre.Doublon or Genre.Erreur)
            aAnnoncer.Add(e);
        if (e.Genre != Genre.Liste) Rafraichir();
    }

    // Le trieur dit lui-même où en est chaque fichier ; ce qu'il ne connaît pas encore est
    // annoncé comme à ranger. La ligne du fichier qui vient d'être rangé disparaît toute seule.
    private void Rafraichir()
    {
        // Every file to show: full path (the row key), displayed name, size, status text and
        // colour.
        var vus = new List<(string Chemin, string Affiche, long Taille, string Etat, Color Couleur)>();
        foreach (var dossier in R.DossiersSurveilles.Where(Directory.Exists))
        {
            IEnumerable<string> fichiers;
            try
            {
                // Recursive, skipping unreadable folders and anything under a "Déjà rangés"
                // folder, capped at 3000 files per watched folder; ToList runs inside the try so
                // an enumeration error only skips that folder.
                fichiers = Directory.EnumerateFiles(dossier, "*", new EnumerationOptions
                { RecurseSubdirectories = true, IgnoreInaccessible = true })
                    .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}Déjà rangés{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)).Take(3000).ToList();
            }
            catch { continue; }
            foreach (var f in fichiers)
            {
                string ext = Outils.Ext(f);
                // Temporary, system and unfinished-download files are never listed.
                if (ext is ".tmp" or ".ini" or ".lnk" or ".db" or ".crdownload") continue;

                long taille = 0; var quand = DateTime.MinValue;
                // If the file vanished or cannot be read, size stays 0 and the date stays
                // MinValue, which later reads as "va être rangé…".
                try { var fi = new FileInfo(f); taille = fi.Length; quand = fi.LastWriteTime; } catch { }
                string affiche = Path.GetRelativePath(dossier, f);

                if (ext == ".part")
                {
                    // Le ".N" avant ".part" est le numéro du bloc : on le tombe pour voir
                    // un seul téléchargement au lieu de huit.
                    string nom = Regex.Replace(affiche, @"\.\d+\.part$|\.part$", "", RegexOptions.IgnoreCase);
                    // For "album.zip.3.part" the pattern removes ".3.part", so the row shows
                    // "album.zip" in blue.
                    vus.Add((f, nom, taille, "en téléchargement…", Color.FromArgb(46, 120, 200)));
                    continue;
                }

                // A null status means the Trieur has not seen this file yet.
                string? etat = T.Etat(f);
                if (etat is not null)
                {
                    // Status text picks the colour: "problème" in red, waiting states in dark ink,
                    // anything else in grey.
                    bool attend = etat.StartsWith("attend") || etat.StartsWith("karaoké : attend") || etat.StartsWith("morceau");
                    vus.Add((f, affiche, taille, etat, etat.StartsWith("problème") ? Color.Firebrick : (attend ? Encre : Gris)));
                }
                else if (!R.SurveillanceActive)
                    vus.Add((f, affiche, taille, "en pause : sera rangé quand tu cliques sur « Reprendre »", Encre));
                else
                    vus.Add((f, affiche, taille, DateTime.Now - quand < TimeSpan.FromSeconds(5) ? "vient d'arriver…" : "va être rangé…", Vert));
            }
        }

        // Liste tenue en place : les lignes ne sont modifiées que si elles ont vraiment
        // changé, pour ne pas faire clignoter la liste toutes les 3 secondes.
        liste.BeginUpdate();
        // Paths are compared ignoring case, as Windows does; rows whose file is no longer in the
        // scan are removed from the end so indexes stay valid.
        var voulus = new HashSet<string>(vus.Select(v => v.Chemin), StringComparer.OrdinalIgnoreCase);
        for (int i = liste.Items.Count - 1; i >= 0; i--)
            if (!voulus.Contains((string)liste.Items[i].Tag!)) liste.Items.RemoveAt(i);
        // Tags are unique because each new row is recorded in this dictionary as soon as it is
        // added.
        var existantes = liste.Items.Cast<ListViewItem>()
            .ToDictionary(it => (string)it.Tag!, StringComparer.OrdinalIgnoreCase);
        foreach (var v in vus)
        {
            string taille = Outils.Taille(v.Taille);
            if (existantes.TryGetValue(v.Chemin, out var it))
            {
                // Each cell and the colour are written only when they differ, so unchanged rows
                // are not repainted.
                if (it.SubItems[1].Text != taille) it.SubItems[1].Text = taille;
                if (it.SubItems[2].Text != v.Etat) it.SubItems[2].Text = v.Etat;
                if (it.ForeColor != v.Couleur) it.ForeColor = v.Couleur;
            }
            else
            {
                // Notée aussitôt : un fichier vu par deux dossiers surveillés emboîtés n'a qu'une ligne.
                existantes[v.Chemin] = liste.Items.Add(new ListViewItem(new[] { v.Affiche, taille, v.Etat }) { Tag = v.Chemin, ForeColor = v.Couleur });
            }
        }
        liste.EndUpdate();
    }

    private void Annoncer()
    {
        // Nothing is queued, so no balloon this tick.
        if (aAnnoncer.Count == 0) return;
        // Rien à annoncer fenêtre ouverte : ça fait doublon avec la liste.
        if (Visible && ContainsFocus) { aAnnoncer.Clear(); return; }
        string titre, texte;
        // A single event gives a title chosen by its kind and the destination file name, or the
        // source name when there is no destination.
        if (aAnnoncer.Count == 1)
        {
            var e = aAnnoncer[0];
            titre = e.Genre == Genre.Karaoke ? "Karaoké rangé" : e.Genre == Genre.Musique ? "Chanson rangée" : e.Genre == Genre.Image ? "Image rangée avec son album" : e.Genre == Genre.Doublon ? "Doublon mis de côté" : "Problème";
            texte = Path.GetFileName(e.Destination.Length > 0 ? e.Destination : e.Fichier);
            string dossier = e.Destination.Length > 0 ? Path.GetDirectoryName(e.Destination) ?? "" : "";
            // Adds the last two folders of the destination: "D:\Musique\Artiste\Album\01.mp3"
            // gives "01.mp3" then "→ Artiste\Album".
            if (dossier.Length > 0)
                texte += "\n→ " + Path.GetFileName(Path.GetDirectoryName(dossier)) + "\\" + Path.GetFileName(dossier);
        }
        else
        {
            // Only karaoke and music get their own counts in the text; images, duplicates and
            // errors appear only in the total of the title.
            int k = aAnnoncer.Count(x => x.Genre == Genre.Karaoke);
            int m = aAnnoncer.Count(x => x.Genre == Genre.Musique);
            titre = $"{aAnnoncer.Count} fichiers rangés";
            texte = (k > 0 ? $"{k} karaoké(s)  " : "") + (m > 0 ? $"{m} chanson(s)" : "");
        }
        aAnnoncer.Clear();
        // A blank space replaces empty text because ShowBalloonTip rejects an empty tip text.
        zone.ShowBalloonTip(4000, titre, texte.Length > 0 ? texte : " ", ToolTipIcon.None);
    }

    private void MontrerSelection()
    {
        if (liste.SelectedItems.Count == 0) return;
        string? chemin = liste.SelectedItems[0].Tag as string;
        if (string.IsNullOrEmpty(chemin)) return;
        // The /select argument opens Explorer with the file highlighted.
        if (File.Exists(chemin)) Process.Start("explorer.exe", "/select,\"" + chemin + "\"");
        // Le fichier a quitté les téléchargements : la liste est remise à jour.
        else Rafraichir();
    }

    // -----------------------------------------------------------------------------------
    // Actions
    // -----------------------------------------------------------------------------------

    private void RangerAutre()
    {
        using var choix = new FolderBrowserDialog { Description = "Quel dossier veux-tu ranger ?" };
        if (choix.ShowDialog(this) != DialogResult.OK) return;
        string dossier = choix.SelectedPath;
        // A folder inside the karaoke or music destination is refused, since it would be sorted
        // into itself.
        if (Outils.EstDans(dossier, R.DossierKaraoke) || Outils.EstDans(dossier, R.DossierMusique))
        {
            MessageBox.Show(this, "Ce dossier est déjà celui où tout est rangé.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show(this, "La musique et les karaokés de\n" + dossier + "\nvont être déplacés et rangés dans tes dossiers Karaokés et Musique.\n\nLes originaux mis en .zip ou sortis d'une archive vont dans « Déjà rangés ».\nTu pourras tout remettre avec « Annuler le dernier rangement ».\n\nOn y va ?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        bilan.Text = "Rangement de " + dossier + " en cours…";
        // Runs on a thread pool thread with its own Trieur set to SansAttente; its events go
        // through Recevoir like the main one, and the final count is shown back on the UI thread.
        Task.Run(() =>
        {
            var t = new Trieur(R, J) { SansAttente = true };
            t.Signal += e => { try { BeginInvoke(() => Recevoir(e)); } catch { } };
            int n = t.Ranger(dossier, Outils.Libre);
            BeginInvoke(() => { Bilan(); MessageBox.Show(this, $"{n} fichier(s) rangé(s).", Text); });
        });
    }

    private void Apprendre()
    {
        using var choix = new OpenFileDialog
        {
            Title = "Choisis une liste de serveur (karaokés classés par dossiers)",
            Filter = "Listes (*.txt;*.zip)|*.txt;*.zip|Tous les fichiers|*.*",
        };
        if (choix.ShowDialog(this) != DialogResult.OK) return;
        bilan.Text = "Lecture de la liste…";
        Cursor = Cursors.WaitCursor;
        // Reads the list on the UI thread with a wait cursor; the returned count of new entries
        // chooses which message is shown.
        int nouveaux = Marques.ApprendreDe(choix.FileName, remplacer: true);
        Cursor = Cursors.Default;
        Bilan();
        MessageBox.Show(this, nouveaux > 0
            ? $"Liste apprise : {Marques.NombreAppris} disques de karaoké connus.\nLes prochains karaokés iront dans les mêmes dossiers que sur cette liste."
            : $"Rien de nouveau dans cette liste ({Marques.NombreAppris} disques déjà connus).",
            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void Annuler()
    {
        // DernierTitre is null when the Journal has nothing to undo.
        string? titre = J.DernierTitre;
        if (titre is null) { MessageBox.Show(this, "Il n'y a rien à annuler.", Text); return; }
        if (MessageBox.Show(this, "Remettre comme avant :\n" + titre + " ?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Les éléments remis en place ne doivent pas être rangés à nouveau dans deux tours.
        string r = J.AnnulerDernier(new[] { R.DossierKaraoke, R.DossierMusique }, p => T.Ignorer(p));
        Afficher();
        MessageBox.Show(this, r, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void OuvrirReglages()
    {
        // Le temps de choisir un nouveau dossier, rien ne tourne et rien n'est touché.
        if (S is not null) S.Bloque = true;
        try
        {
            // The old folders are kept so that, once the new ones are saved, files already sorted
            // can be offered a move.
            string avantKaraoke = R.DossierKaraoke;
            string avantMusique = R.DossierMusique;
            using var f = new FenetreReglages(R);
            // A cancelled dialog returns here without saving or moving anything.
            if (f.ShowDialog(this) != DialogResult.OK) return;
            R.Enregistrer();
            if (Environment.GetEnvironmentVariable("TRI_APPLI") is null)
                R.AppliquerDemarrageWindows();
            Afficher();
            Demenager(avantKaraoke, R.DossierKaraoke, "karaokés");
            Demenager(avantMusique, R.DossierMusique, "chansons");
            // Called after any moves, so the next round sees the final folders.
            S?.Reprendre();
        }
        finally
        {
            if (S is not null) S.Bloque = false;
        }
    }

    private void Demenager(string ancien, string nouveau, string quoi)
    {
        // Nothing to move when the old folder is unset or missing.
        if (string.IsNullOrEmpty(ancien) || !Directory.Exists(ancien)) return;
        // Full paths are compared ignoring case and a trailing backslash, so "D:\Musique\" and
        // "d:\musique" count as the same folder.
        if (Path.GetFullPath(ancien).TrimEnd('\\').Equals(Path.GetFullPath(nouveau).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
        // A move between nested folders is skipped, since one would contain the other.
        if (Outils.EstDans(nouveau, ancien) || Outils.EstDans(ancien, nouveau)) return;
        // Counts every file at any depth; a folder holding no files is left alone without asking.
        int n = Directory.EnumerateFiles(ancien, "*", System.IO.SearchOption.AllDirectories).Count();
        if (n == 0) return;
        if (MessageBox.Show(this, $"Il y a déjà {n} {quoi} rangés dans\n{ancien}\n\nLes déplacer dans\n{nouveau} ?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        Cursor = Cursors.WaitCursor;
        int fait = Outils.DeplacerTout(ancien, nouveau);
        // After the files are moved, the Journal is told that the old root is replaced by the new
        // one.
        J.RemplacerRacine(ancien, nouveau);
        Cursor = Cursors.Default;
        bilan.Text = $"{fait} {quoi} déplacés dans {nouveau}.";
    }
}
