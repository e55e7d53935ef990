/*
 * Runs the browser-extension, power-saving, alert, update-check and file-recovery pages of the
 * main window, and keeps the window alive in the notification area. InitialiserIcone creates the
 * tray icon and two dispatcher timers; both timers call VerifierAlertes, which first runs the
 * daily version check and then the disk, RAM and security checks. Each alert goes through Alerter,
 * which limits repeats per key, and then through Bulle, which records the page a balloon click
 * should open. The closing handler reads the quitter flag, the settings and the licence to choose
 * between hiding the window and really closing it.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Threading;
using WF = System.Windows.Forms;

namespace TalteLin;

public partial class MainWindow : Window
{
    // ----- Page Navigateurs -----
    private async void ChargerExtensions()
    {
        ExtStatus.Text = "Lecture des navigateurs…"; ExtStatus.Foreground = Gris;
        // The browser scan runs on a worker thread; the await brings execution back to the UI
        // thread before the grid and status text are touched.
        var exts = await Task.Run(Extensions.Lister);
        ExtGrid.ItemsSource = exts;
        // Counts the two verdicts that matter. For example, 2 "Suspecte" and 1 "À vérifier" among
        // 9 extensions produce "9 extensions · 2 suspectes, 1 à vérifier".
        int sus = exts.Count(x => x.Verdict == "Suspecte"), atv = exts.Count(x => x.Verdict == "À vérifier");
        ExtStatus.Text = exts.Count == 0 ? "Aucune extension trouvée dans tes navigateurs."
            : sus + atv == 0 ? $"✔ {exts.Count} extension{(exts.Count > 1 ? "s" : "")}, rien à signaler."
            : $"{exts.Count} extensions · {sus} suspecte{(sus > 1 ? "s" : "")}, {atv} à vérifier. Si tu ne la reconnais pas, retire-la.";
        // Colour priority: any suspect extension gives red, otherwise any item to check gives
        // orange, otherwise green.
        ExtStatus.Foreground = sus > 0 ? Rouge : atv > 0 ? Orange : Vert;
    }

    private void ExtActualiser_Click(object s, RoutedEventArgs e) => ChargerExtensions();

    private void ExtOuvrir_Click(object s, RoutedEventArgs e)
    {
        // Opening the browser's extension manager needs the Complet tier; without it the click
        // does nothing and shows no message.
        if (!licence.Inclut(Formule.Complet)) return;
        if (ExtGrid.SelectedItem is not ExtensionNav x) { ExtStatus.Text = "Sélectionne d'abord une extension."; ExtStatus.Foreground = Gris; return; }
        Extensions.OuvrirGestion(x);
        // Firefox gets different removal wording from the other browsers, because there the entry
        // is reached through the "…" menu.
        ExtStatus.Text = x.Navigateur == "Firefox"
            ? "Dans Firefox, clique sur « … » à côté de « " + x.Nom + " », puis « Supprimer »."
            : $"Dans {x.Navigateur}, clique sur « Supprimer » sous « {x.Nom} ».";
        ExtStatus.Foreground = Gris;
    }

    // ----- Page Mode Économie -----
    private async Task ChargerEco()
    {
        // A negative percentage is treated as unknown and shown as a dash.
        var (bat, secteur, pct, minutes) = Economie.Alimentation();
        EcoPourcent.Text = bat && pct >= 0 ? $"{pct} %" : "–";
        // Remaining time is split into hours and zero-padded minutes: 65 minutes gives "≈ 1 h 05",
        // and 135 gives "≈ 2 h 15".
        EcoPile.Text = !bat ? "pas de batterie" : secteur ? "sur secteur"
                      : minutes > 0 ? $"≈ {minutes / 60} h {minutes % 60:00} restantes" : "sur batterie";

        var etat = Economie.Actuel();
        // A non-null saved state is what marks the mode as on; its Depuis timestamp is shown
        // below.
        bool actif = etat != null;
        EcoEtat.Text = actif ? "✔ Mode Économie activé" : "Mode Économie désactivé";
        EcoEtat.Foreground = actif ? Vert : Gris;
        EcoBtn.Content = actif ? "Désactiver" : "Activer";
        // The option checkboxes are locked while the mode is on, so the choices made at activation
        // stay as they were until it is turned off.
        EcoOptions.IsEnabled = !actif;

        // Checking whether brightness can be adjusted goes off the UI thread. When it cannot, the
        // brightness option is forced off and disabled.
        bool reglable = await Task.Run(() => Economie.LuminositeReglable);
        if (!reglable) { EcoLumi.IsChecked = false; EcoLumi.IsEnabled = false;
            EcoLumiTexte.Text = "Impossible de régler la luminosité de cet écran depuis Windows (écran externe ou PC fixe)."; }

        // The null-forgiving etat! is reached only when actif is true, which means etat is
        // non-null.
        EcoStatus.Text = actif
            ? $"Depuis le {etat!.Depuis:dd/MM à HH:mm}. Tout reviendra comme avant en le désactivant."
            : "Mode d'alimentation actuel : " + await Economie.PlanActifNom() + "."
              + (!bat ? " Ton PC n'a pas de batterie : le mode Économie réduit quand même sa consommation." : "");
    }

    private async void EcoBtn_Click(object s, RoutedEventArgs e)
    {
        bool actif = Economie.Actuel() != null;
        // Turning the mode off needs no licence; only turning it on needs Complet.
        if (!actif && !licence.Inclut(Formule.Complet)) return;
        EcoBtn.IsEnabled = false;
        EcoStatus.Text = actif ? "Remise en état…" : "Activation…";
        bool plan = EcoPlan.IsChecked == true, eco = EcoEconomiseur.IsChecked == true, lumi = EcoLumi.IsChecked == true;
        string msg = actif ? await Economie.Desactiver() : await Economie.Activer(plan, eco, lumi);
        // Only activations are logged as a gain, and they are logged whatever message came back.
        if (!actif) Journal.Ajouter(TypeGain.Economie, 1, 0);
        EcoBtn.IsEnabled = true;
        // ChargerEco rewrites EcoStatus with the current plan, so the result message is set after
        // it and a short delay, otherwise it would be overwritten.
        await ChargerEco();
        await Task.Delay(300);
        EcoStatus.Text = msg;
    }

    // ----- Alertes : l'horloge -----
    private void InitialiserIcone()
    {
        try
        {
            // Any failure while building the icon falls into the catch, which leaves icone null.
            // Balloons and close-to-tray then turn themselves off, while the timers below still
            // start.
            icone = new WF.NotifyIcon { Text = "TalteLin", Visible = true };
            var flux = Application.GetResourceStream(
                new Uri("pack://application:,,,/TalteLin;component/Ressources/TalteLin.ico"))?.Stream;
            // The embedded icon is loaded at the system small-icon size; if the resource is
            // missing, the tray icon stays without an image.
            if (flux != null) using (flux) icone.Icon = new System.Drawing.Icon(flux, WF.SystemInformation.SmallIconSize);

            var menu = new WF.ContextMenuStrip();
            menu.Items.Add("Ouvrir TalteLin", null, (_, _) => Montrer());
            menu.Items.Add("Nettoyage", null, (_, _) => Montrer("PNettoyage"));
            menu.Items.Add("Mes gains", null, (_, _) => Montrer("PGains"));
            menu.Items.Add("Mode Turbo", null, (_, _) => Montrer("PTurbo"));
            menu.Items.Add(new WF.ToolStripSeparator());
            menu.Items.Add("Quitter TalteLin", null, (_, _) => Quitter());
            icone.ContextMenuStrip = menu;
            icone.MouseClick += (_, ev) =>
            {
                if (ev.Button == WF.MouseButtons.Left) Montrer();   // clic gauche : ouvre la fenêtre
            };
            // pageBulle holds the page of the last balloon shown, so a click opens the page that
            // balloon named, or the default view when it was null.
            icone.BalloonTipClicked += (_, _) => Montrer(pageBulle); // cliquer sur l'alerte ouvre la page
        }
        catch { icone = null; }

        // DispatcherTimer ticks on the UI thread, so VerifierAlertes can update controls directly
        // and must keep its slow work in Task.Run.
        minuterie = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        minuterie.Tick += async (_, _) => await VerifierAlertes();
        minuterie.Start();
        // et un premier coup d'œil deux minutes après l'ouverture
        var premiere = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        // The first timer stops itself on its first tick, so it fires only once.
        premiere.Tick += async (_, _) => { premiere.Stop(); await VerifierAlertes(); };
        premiere.Start();
    }

    /// <summary>
    /// Hiding instead of closing needs the Complet tier, alerts turned on and the "near the clock"
    /// option, all three.
    /// </summary>
    public bool PeutResterDiscret => licence.Inclut(Formule.Complet) && reglages.Alertes && reglages.PresHorloge;

    /// <summary>Affiche TalteLin (fenêtre fermée → remise en route normale).</summary>
    public void Montrer(string? page = null)
    {
        Show();
        // Restoring a minimized window before Activate makes sure the window actually becomes
        // visible on screen.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        Topmost = true; Topmost = false;   // revient devant les autres fenêtres
        // AllerA runs only when a page is named; a plain Montrer keeps whichever page was open
        // before.
        if (page != null) AllerA(page);
    }

    private void Quitter()
    {
        // The flag is set before Shutdown so that Fenetre_Closing lets the window close instead of
        // hiding it again.
        quitter = true;
        Application.Current.Shutdown();
    }

    private void Fenetre_Closing(object? s, System.ComponentModel.CancelEventArgs e)
    {
        if (!quitter && PeutResterDiscret && icone != null)
        {
            e.Cancel = true;          // la croix ne coupe pas : TalteLin reste près de l'horloge
            Hide();
            // The explanatory balloon is shown once; BulleVue is saved so that later closes hide
            // the window silently.
            if (!reglages.BulleVue)
            {
                Bulle("TalteLin reste près de l'horloge", "Il te préviendra si quelque chose cloche. Pour le quitter : clic droit sur son icône, puis « Quitter TalteLin ».", null);
                reglages.BulleVue = true; reglages.Enregistrer();
            }
            return;
        }
        minuterie?.Stop();
        // When really closing, the timer is stopped and the tray icon is hidden and disposed so it
        // leaves the notification area.
        if (icone != null) { icone.Visible = false; icone.Dispose(); icone = null; }
    }

    private void Bulle(string titre, string texte, string? page)
    {
        if (icone == null) return;
        // The target page is stored before the balloon appears; a later balloon replaces it.
        pageBulle = page;
        icone.ShowBalloonTip(8000, titre, texte, WF.ToolTipIcon.Info);
    }

    private void Alerter(string cle, string titre, string texte, string? page)
    {
        // Each key is throttled for 12 hours. If a disk alert appears at 9:00, the checks that
        // follow stay silent for that key until 21:00. The time is recorded even when Bulle has no
        // icon to show on.
        if (dernieresAlertes.TryGetValue(cle, out var vu) && (DateTime.Now - vu).TotalHours < 12) return;
        dernieresAlertes[cle] = DateTime.Now;
        Bulle(titre, texte, page);
    }

    private async Task VerifierAlertes()
    {
        // The version check runs before the alert switch and licence gate, so update checks happen
        // even when alerts are off.
        await VerifierVersionAuto();
        if (!reglages.Alertes || !licence.Inclut(Formule.Complet)) return;
        try
        {
            if (reglages.AlerteDisque)
            {
                var c = new DriveInfo("C");
                // Multiplying by 10 tests for less than a tenth free without division: 40 GB free
                // on a 500 GB disk gives 400 < 500, which triggers the alert.
                if (c.AvailableFreeSpace * 10 < c.TotalSize)
                    Alerter("disque", "Ton disque C: est presque plein",
                            "Il ne reste que " + CleanItem.Fmt(c.AvailableFreeSpace) + ". Windows ralentit quand il manque de place : un nettoyage peut aider.", "PNettoyage");
            }
            if (reglages.AlerteRam)
            {
                int ram = Memoire.Etat().PctOccupe;             // % utilisé de la RAM
                // The counter goes up on each check at 90 % or more and resets to 0 below that, so
                // the alert needs two saturated checks in a row. The first two checks come from
                // the 2-minute and 10-minute timers.
                ramSaturee = ram >= 90 ? ramSaturee + 1 : 0;     // deux passages de suite (≈ 10 minutes)
                if (ramSaturee >= 2)
                    Alerter("ram", "La mémoire vive (RAM) est saturée",
                            $"Elle est utilisée à {ram} % depuis plus de 10 minutes. Regarde quel programme en prend le plus.", "PProcs");
            }
            if (reglages.AlerteSecurite)
            {
                // Attention : ces requêtes réveillent des services Windows et mettent une
                // à deux secondes à répondre. Sur le fil d'affichage, toute la fenêtre s'arrête :
                // on les fait donc hors interface, puis on applique les résultats.
                var (secu, menaces, tiers) = await Task.Run(() => (Defender.Etat(),
                    Defender.Menaces().Count(m => m.Active),
                    Systeme.Wmi("root\\SecurityCenter2", "SELECT displayName FROM AntiVirusProduct")
                        .Any(a => !(a["displayName"]?.ToString() ?? "").Contains("Defender", StringComparison.OrdinalIgnoreCase))));
                // An active threat takes priority. The real-time protection alert fires only when
                // the status is available, real-time protection is off and no other antivirus
                // product is registered.
                if (menaces > 0)
                    Alerter("menace", "Une menace est active sur ton PC",
                            "Microsoft Defender a trouvé une menace pas encore traitée. Clique ici pour la mettre en quarantaine.", "PAntivirus");
                else if (secu.Disponible && !secu.TempsReel && !tiers)
                    Alerter("defender", "La protection antivirus est coupée",
                            "La protection en temps réel de Microsoft Defender est désactivée. Clique ici pour voir comment la réactiver.", "PSecurite");
            }
        }
        catch { /* un contrôle raté ne doit jamais déranger */ }
    }

    private void ChargerAlertes()
    {
        bool on = reglages.Alertes;
        AlEtat.Text = on ? "✔ Surveillance active" : "Surveillance désactivée";
        AlEtat.Foreground = on ? Vert : Gris;
        AlBtn.Content = on ? "Désactiver" : "Activer";
        AlDisque.IsChecked = reglages.AlerteDisque;
        AlRam.IsChecked = reglages.AlerteRam;
        AlSecu.IsChecked = reglages.AlerteSecurite;
        AlHorloge.IsChecked = reglages.PresHorloge;
        // The startup checkbox reflects what Surveillance reports right now, not the saved
        // AuDemarrage value.
        bool demarrage = Surveillance.Active();
        AlDemarrage.IsChecked = demarrage;
        // The last clause depends on the startup launch first, then on the near-clock option.
        AlStatus.Text = !on ? "Aucune alerte ne sera affichée."
            : $"TalteLin jette un œil toutes les 10 minutes tant qu'il est ouvert" + (demarrage ? ", et il se lance tout seul à l'ouverture de ta session." : reglages.PresHorloge ? ", même fenêtre fermée." : ".");
    }

    private void AlBtn_Click(object s, RoutedEventArgs e)
    {
        if (!licence.Inclut(Formule.Complet)) return;
        // Toggles the master switch; the individual alert flags keep their values.
        reglages.Alertes = !reglages.Alertes;
        reglages.Enregistrer();
        ChargerAlertes();
    }

    /// <summary>
    /// Saving the individual options needs no licence check, because only the master switch and
    /// startup launch are gated.
    /// </summary>
    private void AlReglage_Click(object s, RoutedEventArgs e)
    {
        reglages.AlerteDisque = AlDisque.IsChecked == true;
        reglages.AlerteRam = AlRam.IsChecked == true;
        reglages.AlerteSecurite = AlSecu.IsChecked == true;
        reglages.PresHorloge = AlHorloge.IsChecked == true;
        reglages.Enregistrer();
        ChargerAlertes();
    }

    private async void AlDemarrage_Click(object s, RoutedEventArgs e)
    {
        if (!licence.Inclut(Formule.Complet)) return;
        bool on = AlDemarrage.IsChecked == true;
        // Registering or removing the startup launch runs off the UI thread; a non-null result is
        // an error message.
        string? err = await Task.Run(() => on ? Surveillance.Activer() : Surveillance.Desactiver());
        if (err != null) MessageBox.Show("Impossible de modifier le lancement automatique :\n\n" + err, "Alertes", MessageBoxButton.OK, MessageBoxImage.Warning);
        // A successful activation also turns on alerts and near-clock mode, since a startup launch
        // is meant to keep watching. AuDemarrage stays true only for a successful activation.
        if (on && err == null) { reglages.PresHorloge = true; reglages.Alertes = true; }
        reglages.AuDemarrage = on && err == null;
        reglages.Enregistrer();
        // Reloading resets the checkbox from Surveillance, so after a failure it shows the real
        // state again.
        ChargerAlertes();
    }

    /// <summary>
    /// The test balloon goes through Bulle directly, so it skips the 12-hour throttle and can be
    /// repeated.
    /// </summary>
    private void AlTester_Click(object s, RoutedEventArgs e) => Bulle(
        "Voici une alerte TalteLin",
        "Elle apparaît seulement quand il faut agir. Clique dessus : TalteLin s'ouvre directement sur la bonne page.", "PAlertes");

    // ----- Mises à jour, sans compte -----
    private async Task VerifierVersionAuto()
    {
        // Automatic checks are spaced by at least 20 hours and can be turned off in the settings.
        if (!reglages.VerifierVersions || (DateTime.Now - reglages.DerniereVerif).TotalHours < 20) return;
        await VerifierVersion(false);
    }

    private async Task VerifierVersion(bool manuel)
    {
        if (manuel) { VerBtn.IsEnabled = false; VerStatus.Text = "Vérification…"; VerStatus.Foreground = Gris; }
        var info = await Versions.Derniere();
        // The check time is saved before the result is looked at, so a failed lookup also starts a
        // new 20-hour wait.
        reglages.DerniereVerif = DateTime.Now; reglages.Enregistrer();
        if (manuel) VerBtn.IsEnabled = true;
        if (info == null) { if (manuel) VerStatus.Text = "Impossible de joindre telechargement.example : vérifie ta connexion internet."; return; }
        if (info.Version > Versions.Actuelle)
        {
            lienMaj = info.Lien;
            // The build number is shown only when it is non-zero: 2.1.0 is shown as "2.1" and
            // 2.1.3 as "2.1.3".
            string nouv = info.Version.ToString(info.Version.Build > 0 ? 3 : 2);
            MajBanniereTitre.Text = "TalteLin " + nouv + " est disponible";
            MajBanniere.Visibility = Visibility.Visible;
            VerStatus.Text = "Nouvelle version " + nouv + " disponible"
                + (string.IsNullOrEmpty(info.Nouveautes) ? "." : " : " + info.Nouveautes);
            VerStatus.Foreground = Or;
            // A balloon is added only when the window is hidden; otherwise the banner is enough.
            if (!IsVisible) Bulle("TalteLin " + nouv + " est disponible", "Une nouvelle version gratuite t'attend. Clique pour l'ouvrir.", "PLicence");
        }
        else if (manuel) { VerStatus.Text = "✔ Tu as la dernière version."; VerStatus.Foreground = Vert; }
    }

    /// <summary>
    /// The task is discarded on purpose; VerifierVersion updates the controls itself.
    /// </summary>
    private void VerMaintenant_Click(object s, RoutedEventArgs e) => _ = VerifierVersion(true);
    private void VerAuto_Click(object s, RoutedEventArgs e)
    {
        reglages.VerifierVersions = VerAuto.IsChecked == true; reglages.Enregistrer();
        // Turning automatic checks on also starts an immediate visible check.
        if (reglages.VerifierVersions) _ = VerifierVersion(true);
    }
    /// <summary>
    /// Before any newer version has been found, lienMaj is null and the fixed download page opens
    /// instead.
    /// </summary>
    private void MajBanniere_Click(object s, MouseButtonEventArgs e)
        => Systeme.Ouvrir(lienMaj ?? "https://telechargement.example/telecharger.html");

    // ----- Récupération -----
    private void PreparerRecup()
    {
        RecLecteur.Items.Clear();
        // Only ready fixed or removable drives are offered. Reading DriveFormat can throw, and
        // that case leaves the format empty so the drive is skipped like every other non-NTFS
        // drive.
        foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)))
        {
            string fmt = ""; try { fmt = d.DriveFormat; } catch { }
            if (fmt != "NTFS") continue;
            // The label shows the letter without its backslash plus the volume name; Tag keeps the
            // full root path for the search.
            RecLecteur.Items.Add(new ComboBoxItem { Content = d.Name.TrimEnd('\\') + (string.IsNullOrEmpty(d.VolumeLabel) ? "" : " " + d.VolumeLabel), Tag = d.Name });
        }
        RecLecteur.SelectedIndex = 0;
        RecStatus.Text = "Choisis où chercher, puis clique sur Chercher.";
    }

    /// <summary>
    /// A null result means no extension filter. An unknown label falls back to photos, videos and
    /// documents together, compared without regard to case.
    /// </summary>
    private HashSet<string>? RecExtensions()
    {
        string t = (RecType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
        if (t == "Tous les fichiers") return null;
        if (Recuperation.Types.TryGetValue(t, out var ext))
            return new HashSet<string>(ext, StringComparer.OrdinalIgnoreCase);
        return new HashSet<string>(Recuperation.Types["Photos"].Concat(Recuperation.Types["Vidéos"]).Concat(Recuperation.Types["Documents"]), StringComparer.OrdinalIgnoreCase);
    }

    private static bool EstSsd(string lecteur)
    {
        // The drive letter has its colon and backslash removed, then backslashes and quotes are
        // escaped so it fits inside the quoted WQL literal.
        string n = lecteur.TrimEnd('\\', ':').Replace("\\", "\\\\").Replace("'", "\\'");
        // FirstOrDefault(-1) turns "no partition found" into -1, which the next line rejects.
        long num = Systeme.Wmi("root\\Microsoft\\Windows\\Storage", $"SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter = '{n}'")
            .Select(p => Systeme.N(p["DiskNumber"])).FirstOrDefault(-1);
        // True only when a physical disk has the same device id as the partition's disk number and
        // reports MediaType 4.
        return num >= 0 && Systeme.Wmi("root\\Microsoft\\Windows\\Storage", "SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk")
            .Any(d => d["DeviceId"]?.ToString() == num.ToString() && Systeme.N(d["MediaType"]) == 4);
    }

    private void RecStop_Click(object s, RoutedEventArgs e) => recStop?.Cancel();

    /// <summary>
    /// The filter runs only once the window is loaded, so text changes during startup do not
    /// rebuild the grid.
    /// </summary>
    private void RecFiltre_Changed(object s, TextChangedEventArgs e) { if (IsLoaded) AfficherRecup(); }

    private void AfficherRecup()
    {
        string f = RecFiltre.Text.Trim();
        // Clearing ItemsSource first makes the grid rebind even when the same recTous list is
        // assigned again.
        RecGrid.ItemsSource = null;
        RecGrid.ItemsSource = f.Length == 0 ? recTous
            : recTous.Where(r => r.Nom.Contains(f, StringComparison.CurrentCultureIgnoreCase)).ToList();
    }

    private async void RecRecuperer_Click(object s, RoutedEventArgs e)
    {
        // Recovery needs the Premium tier.
        if (!licence.Inclut(Formule.Premium)) return;
        var sel = recTous.Where(r => r.Selected).ToList();
        if (sel.Count == 0) { RecStatus.Text = "Coche d'abord les fichiers à récupérer."; return; }

        string? dest = null;
        // A destination folder is asked for only when at least one selected item does not come
        // from the recycle bin.
        if (sel.Any(r => r.FichierCorbeille == null))   // la corbeille se restaure toute seule
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Où mettre les fichiers récupérés ? (de préférence une clé USB ou un autre disque)" };
            if (dlg.ShowDialog(this) != true) return;
            dest = dlg.FolderName;
            var lecteurs = sel.Where(r => r.Lecteur != null).Select(r => r.Lecteur!.TrimEnd('\\')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The warning compares drive roots as a prefix, so a destination of "D:\Récup" matches
            // the scanned drive "D:".
            if (lecteurs.Any(l => dest.StartsWith(l, StringComparison.OrdinalIgnoreCase))
                && MessageBox.Show("Tu as choisi le disque que TalteLin vient d'analyser.\n\nÉcrire dessus peut écraser d'autres fichiers que tu voudrais récupérer. Le mieux : une clé USB ou un autre disque.\n\nContinuer quand même ?", "Récupération", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        }

        int ok = 0, vides = 0;
        var erreurs = new List<string>();
        for (int i = 0; i < sel.Count; i++)
        {
            var r = sel[i];
            RecStatus.Text = $"Récupération {i + 1} sur {sel.Count} : {r.Nom}";
            string? err = await Task.Run(() => Recuperation.Recuperer(r, dest));
            // Successes are unticked, and recycle-bin items leave the list because they are back
            // in place. "VIDE" marks content that can no longer be read, counted apart from real
            // errors.
            if (err == null) { ok++; r.Selected = false; if (r.FichierCorbeille != null) recTous.Remove(r); }
            else if (err == "VIDE") vides++;                    // écrasé par le disque : rien à récupérer
            else erreurs.Add(r.Nom + " (" + err + ")");
        }
        // The gain is logged with the success count, even when it is zero.
        Journal.Ajouter(TypeGain.Recuperation, ok, 0);
        AfficherRecup();
        RecStatus.Text = (ok > 0 ? $"✔ {ok} fichier{(ok > 1 ? "s" : "")} récupéré{(ok > 1 ? "s" : "")}. " : "")
            + (vides > 0 ? $"{vides} fichier{(vides > 1 ? "s" : "")} déjà effacé{(vides > 1 ? "s" : "")} par le disque, impossible à sauver. " : "")
            + (erreurs.Count > 0 ? "Échec : " + string.Join(", ", erreurs.Take(3)) + "." : "");
        // The folder opens only when something was written to a chosen destination.
        if (ok > 0 && dest != null) Systeme.Ouvrir(dest);
    }

    /// <summary>
    /// Freezing the parsed brush makes it read-only, so it can be shared between controls and
    /// threads.
    /// </summary>
    private static Brush Pinceau(string hex) { var b = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!; b.Freeze(); return b; }
}
