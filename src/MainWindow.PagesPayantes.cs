using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace TalteLin;

public partial class MainWindow : Window
{
    // --- Mises à jour ---

    private async void MajInstaller_Click(object s, RoutedEventArgs e)
    {
        // Without the Complet formula the handler returns silently.
        if (!licence.Inclut(Formule.Complet)) return;
        var sel = majs.Where(m => m.Selected).ToList();
        if (sel.Count == 0) { MajStatus.Text = "Rien de sélectionné. Clique d'abord sur Rechercher."; return; }
        if (MessageBox.Show(
            $"Mettre à jour {sel.Count} logiciel{(sel.Count > 1 ? "s" : "")} ?\n\n" +
            "Ferme-les avant de continuer. TalteLin crée d'abord un point de restauration, puis installe " +
            "chaque mise à jour sans fenêtre à cliquer.", "Mises à jour", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;

        // Both buttons are disabled so a new search cannot replace majs while the loop is running.
        MajChercherBtn.IsEnabled = MajBtn.IsEnabled = false;
        MajStatus.Text = "Création d'un point de restauration…";
        // The restore point is created before the first update, so it comes before every change
        // made below.
        await Task.Run(() => Restauration.Creer("TalteLin · avant mises à jour des logiciels"));

        int ok = 0, i = 0;
        foreach (var m in sel)
        {
            // The pre-increment gives a 1-based counter, as in "Mise à jour 1 sur 3".
            MajStatus.Text = $"Mise à jour {++i} sur {sel.Count} : {m.Nom}";
            m.Etat = "Mise à jour en cours…";
            int code = await Winget.MettreAJour(m.Id);
            m.Etat = Winget.Message(code);
            // This second code counts as a success alongside 0. Successful rows are unselected, so
            // a second click skips them.
            if (code == 0 || code == -1978335189) { ok++; m.Selected = false; }
        }
        MajChercherBtn.IsEnabled = MajBtn.IsEnabled = true;
        // The journal records the number of successes, including 0.
        Journal.Ajouter(TypeGain.MisesAJour, ok);
        MajStatus.Text = ok == sel.Count ? $"✔ {ok} logiciel{(ok > 1 ? "s" : "")} à jour."
            : $"{ok} sur {sel.Count} mis à jour. Regarde la colonne État pour les autres.";
    }

    // --- Turbo ---

    private async void ChargerTurbo()
    {
        // A null state means Turbo is off. The options can only be changed while it is off.
        var etat = Turbo.Actuel();
        TurboEtat.Text = etat == null ? "Turbo désactivé" : $"✔ Turbo actif depuis le {etat.Depuis:dd/MM à HH:mm}";
        TurboEtat.Foreground = etat == null ? Gris : Vert;
        TurboBtn.Content = etat == null ? "Activer le Turbo" : "Désactiver le Turbo";
        TurboOptions.IsEnabled = etat == null;
        turboServices = await Task.Run(Turbo.Services);
        TurboList.ItemsSource = turboServices;
    }

    private async void TurboBtn_Click(object s, RoutedEventArgs e)
    {
        // Licence is checked only for activation, so Turbo can always be switched off whatever the
        // licence.
        bool actif = Turbo.Actuel() != null;
        if (!actif && !licence.Inclut(Formule.Complet)) return;
        TurboBtn.IsEnabled = false;
        TurboStatus.Text = actif ? "Remise en état…" : "Activation…";
        bool perf = TurboPerf.IsChecked == true;
        // Only services that are both ticked and available are sent to Activer.
        var services = turboServices.Where(x => x.Selected && x.Disponible).Select(x => x.Nom).ToList();
        string msg = actif ? await Task.Run(Turbo.Desactiver) : await Task.Run(() => Turbo.Activer(services, perf));
        TurboBtn.IsEnabled = true;
        // Only activations are journaled, not deactivations.
        if (!actif) Journal.Ajouter(TypeGain.Turbo, 1);
        ChargerTurbo();
        TurboStatus.Text = msg;
    }

    // --- Broyeur de fichiers ---

    private void AjouterABroyer(IEnumerable<string> chemins)
    {
        // The list is bound on first use only, then shares the same aBroyer collection.
        BroyList.ItemsSource ??= aBroyer;
        int refuses = 0;
        foreach (string c in chemins)
        {
            // Refused paths are counted, not added. Duplicates that differ only in case are
            // skipped without a message.
            if (!Broyeur.Autorise(c)) { refuses++; continue; }
            if (!aBroyer.Contains(c, StringComparer.OrdinalIgnoreCase)) aBroyer.Add(c);
        }
        BroyStatus.Text = (refuses > 0 ? $"{refuses} élément{(refuses > 1 ? "s" : "")} refusé{(refuses > 1 ? "s" : "")} : " +
                           "dossier protégé (Windows, Programmes, AppData). " : "")
            + $"{aBroyer.Count} élément{(aBroyer.Count > 1 ? "s" : "")} à détruire.";
    }

    private void BroyFichiers_Click(object s, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Multiselect = true, Title = "Fichiers à détruire définitivement" };
        if (d.ShowDialog(this) == true) AjouterABroyer(d.FileNames);
    }

    private void BroyDossier_Click(object s, RoutedEventArgs e)
    {
        var d = new OpenFolderDialog { Title = "Dossier à détruire définitivement (avec tout son contenu)" };
        // A folder is added as a single entry, and its content is handled by Detruire.
        if (d.ShowDialog(this) == true) AjouterABroyer(new[] { d.FolderName });
    }

    private void BroyRetirer_Click(object s, RoutedEventArgs e)
    {
        if (BroyList.SelectedItem is string c) aBroyer.Remove(c);
        else BroyStatus.Text = "Sélectionne d'abord une ligne.";
    }

    private async void BroyDetruire_Click(object s, RoutedEventArgs e)
    {
        if (!licence.Inclut(Formule.Premium)) return;
        if (aBroyer.Count == 0) { BroyStatus.Text = "Ajoute d'abord des fichiers ou un dossier."; return; }
        // No is the default button, so pressing Enter does not confirm the destruction.
        if (MessageBox.Show(
                $"Détruire définitivement {aBroyer.Count} élément{(aBroyer.Count > 1 ? "s" : "")} ?\n\n" +
                "Ils ne passeront PAS par la corbeille. Personne, pas même un technicien, ne pourra les récupérer.",
                "Broyeur de fichiers", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        BroyBtn.IsEnabled = false; BroyStatus.Text = "Destruction en cours…";
        // The background task works on a copy so it never enumerates aBroyer while the UI thread
        // removes entries from it.
        var liste = aBroyer.ToList();
        var resultats = await Task.Run(() => liste.Select(c => (c, bilan: Broyeur.Detruire(c))).ToList());
        // Only entries with no failure leave the list, so failed ones stay for another try. ok and
        // rate count files, not entries.
        foreach (var r in resultats.Where(r => r.bilan.echecs == 0)) aBroyer.Remove(r.c);
        int ok = resultats.Sum(r => r.bilan.supprimes), rate = resultats.Sum(r => r.bilan.echecs);
        BroyBtn.IsEnabled = true;
        BroyStatus.Text = $"✔ {ok} fichier{(ok > 1 ? "s" : "")} détruit{(ok > 1 ? "s" : "")}." +
                          (rate > 0 ? $" {rate} n'ont pas pu l'être : ils sont sans doute ouverts dans un programme." : "");
    }

    // --- Nettoyage rapide ---

    private async Task PreparerOptim()
    {
        OptimTotal.Text = "…"; OptimStatus.Text = "Analyse en cours…"; OptimBtn.IsEnabled = false;
        var items = Nettoyage.Elements(true);
        await Task.Run(() => Nettoyage.Mesurer(items));
        // optimItems is assigned only after measuring, so its sizes are already filled in.
        optimItems = items;
        OptimList.ItemsSource = items;
        long total = items.Sum(i => i.Size);
        OptimTotal.Text = CleanItem.Fmt(total);
        OptimStatus.Text = "Espace libre sur C: " + CleanItem.Fmt(Nettoyage.EspaceLibre("C:\\"));
        // The button is enabled only when there is something to free.
        OptimBtn.IsEnabled = total > 0;
        // More than 5 enabled startup programs shows the tip. For example, 6 shows it and 5 does
        // not.
        int demarrage = startItems.Count(i => i.Enabled);
        OptimAstuce.Text = demarrage > 5 ? $"Astuce : {demarrage} programmes se lancent avec Windows. Désactive les inutiles dans « Démarrage »." : "";
    }

    private async void OptimBtn_Click(object s, RoutedEventArgs e)
    {
        if (!licence.Inclut(Formule.Essentiel)) return;
        // This total comes from the last measurement, so the real amount can differ, hence
        // "environ".
        long total = optimItems.Sum(i => i.Size);
        if (MessageBox.Show("Supprimer environ " + CleanItem.Fmt(total) + " de fichiers inutiles, corbeille comprise ?\n\nPense à fermer tes navigateurs pour nettoyer leur cache.",
                "Optimisation en 1 clic", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        OptimBtn.IsEnabled = false; OptimStatus.Text = "Optimisation en cours…";
        // Both "avant" and "apres" are read around the deletion, before PreparerOptim measures
        // again.
        long avant = Nettoyage.EspaceLibre("C:\\");
        var items = optimItems;
        // The local copy keeps the background sum on the list that was measured, even if
        // optimItems is reassigned. Each Supprimer returns the bytes it freed.
        long libere = await Task.Run(() => items.Sum(i => Nettoyage.Supprimer(i)));
        Compteur.Ajouter(libere);
        Journal.Ajouter(TypeGain.Nettoyage, 1, libere);
        long apres = Nettoyage.EspaceLibre("C:\\");
        await PreparerOptim();
        // This is set after PreparerOptim, which overwrites OptimStatus.
        OptimStatus.Text = $"✔ {CleanItem.Fmt(libere)} libérés. Espace libre sur C: {CleanItem.Fmt(avant)} → {CleanItem.Fmt(apres)}";
        // The handler is called with a null sender and null args, so it must not use them.
        ScanBtn_Click(null, null);
    }

    // --- Logiciels et fichiers lourds ---

    private async void ChargerLogiciels()
    {
        LogStatus.Text = "Lecture de la liste…";
        logiciels = await Task.Run(Systeme.LogicielsInstalles);
        FiltrerLogiciels();
    }

    private void FiltrerLogiciels()
    {
        // An empty search shows the full list, the same instance rather than a copy.
        string terme = LogRecherche.Text.Trim();
        LogGrid.ItemsSource = terme.Length == 0
            ? logiciels
            : logiciels.Where(l => l.Nom.Contains(terme, StringComparison.CurrentCultureIgnoreCase)
                                || l.Editeur.Contains(terme, StringComparison.CurrentCultureIgnoreCase)).ToList();
        // This counts over all installed software, not just the filtered rows.
        int d = logiciels.Count(l => l.Remarque == "Souvent indésirable");
        LogStatus.Text = $"{logiciels.Count} logiciels installés" + (d > 0 ? $" · {d} souvent indésirable{(d > 1 ? "s" : "")}" : "");
    }

    private void LogRecherche_TextChanged(object s, TextChangedEventArgs e)
    {
        // TextChanged can fire during initialisation, before the list has loaded.
        if (IsLoaded) FiltrerLogiciels();
    }

    private void LogActualiser_Click(object s, RoutedEventArgs e) => ChargerLogiciels();

    private void LogDesinstaller_Click(object s, RoutedEventArgs e)
    {
        if (!licence.Inclut(Formule.Essentiel)) return;
        if (LogGrid.SelectedItem is not Logiciel l) { LogStatus.Text = "Sélectionne d'abord un logiciel dans la liste."; return; }
        if (MessageBox.Show("Désinstaller « " + l.Nom + " » ?\n\nSon programme de désinstallation officiel va s'ouvrir : suis ses étapes.",
            "Désinstaller", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // true only means the uninstaller started, so the journal counts launches, not finished
        // uninstalls.
        bool lance = Systeme.Desinstaller(l);
        if (lance) Journal.Ajouter(TypeGain.Desinstallation, 1);
        LogStatus.Text = lance
            ? "Désinstallation de « " + l.Nom + " » lancée. Clique sur Actualiser quand elle est terminée."
            : "Impossible de lancer la désinstallation de « " + l.Nom + " ». Passe par Paramètres › Applications.";
    }

    private async void AnalyserDisque()
    {
        DisqueStatus.Text = "Analyse de tes dossiers… (jusqu'à une minute)";
        LecteursList.ItemsSource = Systeme.Lecteurs();
        // Both scans run one after the other inside a single background task, with the file list
        // capped at 40.
        var (dossiers, fichiers) = await Task.Run(() => (Systeme.DossiersLourds(), Systeme.FichiersLourds(40)));
        DossierGrid.ItemsSource = dossiers;
        FichierGrid.ItemsSource = fichiers;
        // The previous selection may not exist in the new lists.
        disqueSel = null;
        DisqueStatus.Text = "Double-clic sur une ligne : ouvrir dans l'Explorateur.";
    }

    private void DisqueAnalyser_Click(object s, RoutedEventArgs e) => AnalyserDisque();

    private void DisqueDouble_Click(object s, MouseButtonEventArgs e)
    {
        if (((DataGrid)s).SelectedItem is ElementDisque l) { disqueSel = l; DisqueOuvrir_Click(s, e); }
    }

    private void DisqueOuvrir_Click(object s, RoutedEventArgs e)
    {
        if (disqueSel == null) { DisqueStatus.Text = "Sélectionne d'abord un dossier ou un fichier."; return; }
        // /select opens the containing folder with the file highlighted. The quotes keep paths
        // with spaces intact. If the path no longer exists, nothing happens.
        if (File.Exists(disqueSel.Chemin)) Process.Start("explorer.exe", $"/select,\"{disqueSel.Chemin}\"");
        else if (Directory.Exists(disqueSel.Chemin)) Process.Start("explorer.exe", $"\"{disqueSel.Chemin}\"");
    }

    private void DisqueCorbeille_Click(object s, RoutedEventArgs e)
    {
        if (!licence.Inclut(Formule.Essentiel)) return;
        if (disqueSel == null) { DisqueStatus.Text = "Sélectionne d'abord un fichier dans la liste de droite."; return; }
        // Only files go to the recycle bin from here, never whole folders.
        if (!File.Exists(disqueSel.Chemin)) { DisqueStatus.Text = "Pour un dossier, ouvre-le et choisis toi-même ce que tu supprimes."; return; }
        var l = disqueSel;
        if (MessageBox.Show($"Mettre « {l.Nom} » ({l.TailleTexte}) à la corbeille ?\n\n{l.Chemin}\n\nTu pourras le récupérer depuis la corbeille.",
            "Mettre à la corbeille", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        if (Nettoyage.VersCorbeille(l.Chemin))
        {
            // The row is removed without rescanning, matching the item by reference.
            FichierGrid.ItemsSource = (FichierGrid.ItemsSource as IEnumerable<ElementDisque>)?.Where(x => x != l).ToList();
            // The drive list is reloaded so the free-space figures refresh.
            LecteursList.ItemsSource = Systeme.Lecteurs();
            disqueSel = null;
            DisqueStatus.Text = $"✔ « {l.Nom} » est dans la corbeille. Vide la corbeille pour récupérer vraiment la place.";
        }
        else DisqueStatus.Text = $"Impossible de déplacer « {l.Nom} » : il est peut-être ouvert dans un programme.";
    }

    // --- Bilan de sécurité ---

    private async Task FaireBilanSecurite()
    {
        SecStatus.Text = "Vérification en cours…";
        var verifs = await Task.Run(Systeme.BilanSecurite);
        SecList.ItemsSource = Groupes(verifs);
        Resume(SecResume, verifs);
        // The scan button is shown only when one check targets "scan".
        SecScanBtn.Visibility = verifs.Any(v => v.Cible == "scan") ? Visibility.Visible : Visibility.Collapsed;
        // This keeps the message of a scan in progress from being replaced.
        if (!scanEnCours) SecStatus.Text = $"Bilan du {DateTime.Now:dd/MM/yyyy à HH:mm}";
    }

    private void SecRelancer_Click(object s, RoutedEventArgs e) => FaireBilanSecurite();

    private async void SecScan_Click(object s, RoutedEventArgs e)
    {
        // scanEnCours prevents a second scan from starting while one runs.
        if (!licence.Inclut(Formule.Complet) || scanEnCours) return;
        scanEnCours = true;
        SecScanBtn.IsEnabled = false;
        SecStatus.Text = "Analyse rapide en cours par Microsoft Defender… Quelques minutes : tu peux continuer à utiliser ton PC.";
        int code;
        // Any exception becomes -2, which falls into the default message.
        try { code = await Systeme.AnalyseRapide(); }
        catch { code = -2; }
        scanEnCours = false;
        SecScanBtn.IsEnabled = true;
        // The security check runs with scanEnCours already false, then its date line is replaced
        // by the scan result.
        await FaireBilanSecurite();
        SecStatus.Text = code switch
        {
            0 => "✔ Analyse terminée : aucune menace trouvée.",
            2 => "⚠ Microsoft Defender a trouvé des menaces. Ouvre Sécurité Windows pour les traiter, ou appelle-nous.",
            -1 => "Microsoft Defender n'est pas disponible sur ce PC.",
            _ => $"L'analyse n'a pas pu aller au bout (code {code}). Lance-la depuis Sécurité Windows.",
        };
    }

    // --- Santé du PC ---

    private async void FaireBilanSante()
    {
        SanteStatus.Text = "Lecture des mesures de Windows… (quelques secondes)";
        var perf = await Task.Run(Systeme.LireMateriel);
        // This value is cached for ChargerConseils, which then skips a second read.
        materiel = perf;
        var verifs = await Task.Run(() => Systeme.BilanSante(perf));
        SanteList.ItemsSource = Groupes(verifs);
        Resume(SanteResume, verifs);
        SanteStatus.Text = $"Bilan du {DateTime.Now:dd/MM/yyyy à HH:mm}";
    }

    private void SanteRelancer_Click(object s, RoutedEventArgs e) => FaireBilanSante();

    // --- Conseils de config ---

    private async void ChargerConseils()
    {
        ConseilsStatus.Text = "Analyse du matériel…";
        // The hardware reading from the health check is reused when one exists.
        var perf = materiel ?? await Task.Run(Systeme.LireMateriel);
        materiel = perf;
        int activsAuDemarrage = startItems.Count(i => i.Enabled);
        ConseilsList.ItemsSource = Groupes(Systeme.Conseils(perf, activsAuDemarrage));
        ConseilsStatus.Text = $"Analyse du {DateTime.Now:dd/MM/yyyy à HH:mm}";
    }

    /// <summary>
    /// Clearing the cache forces a fresh hardware reading.
    /// </summary>
    private void ConseilsRelancer_Click(object s, RoutedEventArgs e) { materiel = null; ChargerConseils(); }

    // --- Entretien hebdomadaire surveillé ---

    private async void AfficherEntretien()
    {
        EntEtat.Text = "…";
        bool actif = await Task.Run(Entretien.Active);
        // The day is only queried when the task is active.
        DayOfWeek? jour = actif ? await Task.Run(Entretien.JourActif) : null;
        // Every item's Tag must be a boxed DayOfWeek, otherwise the cast throws.
        if (jour.HasValue) foreach (ComboBoxItem i in EntJour.Items) if ((DayOfWeek)i.Tag == jour.Value) EntJour.SelectedItem = i;
        EntEtat.Text = !actif ? "Désactivé" : "✔ Activé" + (jour == null ? "" : " : chaque " + NomsJours[(int)jour] + " à 12 h");
        EntEtat.Foreground = actif ? Vert : Gris;
        EntActiver.Content = actif ? "Changer le jour" : "Activer";
        EntDesactiver.IsEnabled = actif;
        var journal = Entretien.DernieresLignes(8);
        // A placeholder line is shown when the journal is empty.
        EntJournal.ItemsSource = journal.Count > 0 ? journal : new List<string> { "Aucun entretien pour l'instant." };
    }

    private async void EntActiver_Click(object s, RoutedEventArgs e)
    {
        if (!licence.Inclut(Formule.Complet)) return;
        // This requires a selected item whose Tag is a DayOfWeek.
        var jour = (DayOfWeek)((ComboBoxItem)EntJour.SelectedItem).Tag;
        EntStatus.Text = "Activation…";
        string? erreur = await Task.Run(() => Entretien.Activer(jour));
        EntStatus.Text = erreur == null
            ? "✔ Entretien automatique activé."
            : "Impossible d'activer l'entretien : " + erreur;
        // The display refreshes after both success and failure.
        AfficherEntretien();
    }

    /// <summary>
    /// Deactivation needs no licence.
    /// </summary>
    private async void EntDesactiver_Click(object s, RoutedEventArgs e)
    {
        string? erreur = await Task.Run(Entretien.Desactiver);
        EntStatus.Text = erreur == null ? "Entretien automatique désactivé." : "Impossible de désactiver : " + erreur;
        AfficherEntretien();
    }
}
