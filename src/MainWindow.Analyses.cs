/*
 * Drives the maintenance pages of the main window: antivirus and adware, the home summary, restore
 * points, duplicate files, broken shortcuts, disk volumes and winget updates. Each loader puts a
 * waiting text in the page's status line, runs the slow query with Task.Run or an awaited helper,
 * binds the result to a grid and writes a French summary with plural endings. The lists that
 * loaders store in window fields (suspects, doublons, raccourcis, volumes, majs) are the same
 * objects the action handlers later filter by their Selected or Supprimer flags, so a page must be
 * loaded before its buttons do anything useful. The flags scanEnCours, accEnCours and doubStop
 * keep a second click from starting work that is already running. Paid actions return silently
 * unless licence.Inclut accepts the required tier, and finished work is counted through
 * Journal.Ajouter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace TalteLin;

public partial class MainWindow : Window
{
    // ═══════════════════════════════════════════════════════════════
    //  ANTIVIRUS ET PUBS : Microsoft Defender, logiciels publicitaires, quarantaine
    // ═══════════════════════════════════════════════════════════════
    async void ChargerAntivirus()
    {
        // Loads the whole antivirus page in a fixed order: Defender status and threats first, then
        // suspects, then the quarantine.
        AvStatus.Text = "Lecture de l'état de Microsoft Defender…";
        // Both Defender queries run one after the other on a single pool thread, so the window
        // stays responsive and both results come from the same pass.
        var (etat, menaces) = await Task.Run(() => (Defender.Etat(), Defender.Menaces()));
        // When Defender is missing, only the status wording changes; the threat list, the adware
        // search and the quarantine still load below.
        if (!etat.Disponible)
        {
            AvEtat.Text = "Microsoft Defender n'est pas présent sur ce PC";
            AvEtat.Foreground = Orange;
            AvDetail.Text = "Un autre antivirus le remplace peut-être : la page Sécurité te dit lequel. La recherche de logiciels publicitaires marche quand même.";
        }
        else
        {
            // The real-time flag selects both the text and its colour, green when on and red when
            // off.
            AvEtat.Text = etat.TempsReel ? "✔ Protection en temps réel activée" : "Protection en temps réel désactivée";
            AvEtat.Foreground = etat.TempsReel ? Vert : Rouge;
            AvDetail.Text = $"Définitions des virus : {DateOuJamais(etat.Definitions)} · dernière analyse rapide : {DateOuJamais(etat.DerniereRapide)} · dernière analyse complète : {DateOuJamais(etat.DerniereComplete)}";
        }
        // The threat list is shown even when Defender is reported unavailable.
        AfficherMenaces(menaces);
        AvStatus.Text = "";
        // Suspects and quarantine load one after the other, not in parallel, and only after the
        // Defender section is filled.
        await ChargerSuspects();
        await ChargerQuarantaine();
    }

    /// <summary>
    /// Reruns the full page load, including the suspect search and the quarantine list.
    /// </summary>
    void AvRelancer_Click(object s, RoutedEventArgs e) => ChargerAntivirus();

    void AfficherMenaces(List<Menace> menaces)
    {
        // MenTraiter_Click reads this binding back as List<Menace>, so the source must stay a
        // List.
        MenGrid.ItemsSource = menaces;
        // Only threats still active enable the treat button. For example, 3 threats with 1 active
        // give an enabled button and the red "1 menace pas encore traitée" message.
        int actives = menaces.Count(m => m.Active);
        MenTraiterBtn.IsEnabled = actives > 0;
        // Three cases: nothing detected, some still active, or every detected threat already
        // resolved.
        MenStatus.Text = menaces.Count == 0 ? "✔ Microsoft Defender n'a détecté aucune menace."
            : actives > 0 ? $"⚠ {actives} menace{(actives > 1 ? "s" : "")} pas encore traitée{(actives > 1 ? "s" : "")} : clique sur « Traiter les menaces »."
            : $"✔ {menaces.Count} menace{(menaces.Count > 1 ? "s" : "")} déjà réglée{(menaces.Count > 1 ? "s" : "")} : rien à faire.";
        MenStatus.Foreground = actives > 0 ? Rouge : Vert;
    }

    async Task ChargerSuspects()
    {
        SusStatus.Text = "Recherche des logiciels publicitaires et des programmes cachés…";
        // The grid is bound to the same list stored in suspects, so checkboxes ticked in the grid
        // are what SusIsoler_Click later filters on.
        suspects = await Task.Run(AntiPub.Chercher);
        SusGrid.ItemsSource = suspects;
        SusStatus.Text = suspects.Count == 0 ? "✔ Aucun logiciel publicitaire, programme caché ni navigateur détourné."
            : $"{suspects.Count} élément{(suspects.Count > 1 ? "s" : "")} suspect{(suspects.Count > 1 ? "s" : "")}. Décoche ce que tu reconnais, puis mets le reste en quarantaine.";
    }

    async Task ChargerQuarantaine()
    {
        // Defender's entries come first and the app's own quarantine is appended to that same
        // list, so Defender items head the grid.
        var liste = await Defender.Quarantaine();
        liste.AddRange(await Task.Run(Quarantaine.Lister));
        QuarGrid.ItemsSource = liste;
        QuarStatus.Text = liste.Count == 0 ? "La quarantaine est vide."
            : $"{liste.Count} élément{(liste.Count > 1 ? "s" : "")} en quarantaine : sélectionne-en un pour le restaurer.";
    }

    /// <summary>
    /// The type codes are 1 for a quick scan, 2 for a full scan and 3 for a chosen folder, matching
    /// the messages in AnalyserAvecDefender.
    /// </summary>
    void AvRapide_Click(object s, RoutedEventArgs e) => AnalyserAvecDefender(1, null);
    void AvComplete_Click(object s, RoutedEventArgs e) => AnalyserAvecDefender(2, null);

    void AvDossier_Click(object s, RoutedEventArgs e)
    {
        // The folder scan needs the Complet tier; without it the click does nothing and shows no
        // message.
        if (!licence.Inclut(Formule.Complet)) return;
        var d = new OpenFolderDialog { Title = "Clé USB ou dossier à analyser" };
        // ShowDialog returns a nullable bool, so only an explicit true starts the scan; a
        // cancelled dialog does nothing.
        if (d.ShowDialog(this) == true) AnalyserAvecDefender(3, d.FolderName);
    }

    async void AvStop_Click(object s, RoutedEventArgs e)
    {
        AvStatus.Text = "Arrêt de l'analyse…";
        // Only asks Defender to stop. The pending AnalyserAvecDefender call resets the buttons
        // once its own Defender.Analyser await returns.
        await Defender.Annuler();
    }

    async void AnalyserAvecDefender(int type, string? chemin)
    {
        // scanEnCours is set on the UI thread before the first await, so a second click that
        // arrives while a scan runs returns here.
        if (!licence.Inclut(Formule.Complet) || scanEnCours) return;
        scanEnCours = true;
        // All three start buttons are disabled together and only the stop button stays usable
        // during the scan.
        AvRapideBtn.IsEnabled = AvCompleteBtn.IsEnabled = AvDossierBtn.IsEnabled = false;
        AvStopBtn.Visibility = Visibility.Visible;
        AvStatus.Text = type == 1 ? "Analyse rapide en cours par Microsoft Defender… Quelques minutes : tu peux continuer à utiliser ton PC."
            : type == 2 ? "Analyse complète en cours… Elle peut durer plus d'une heure : tu peux continuer à utiliser ton PC."
            : $"Analyse de {chemin} en cours…";
        int code = await Defender.Analyser(type, chemin);
        // The flag and buttons are restored whatever code comes back, including failures.
        scanEnCours = false;
        AvRapideBtn.IsEnabled = AvCompleteBtn.IsEnabled = AvDossierBtn.IsEnabled = true;
        AvStopBtn.Visibility = Visibility.Collapsed;
        // Only codes 0 and 2, a scan that finished with or without findings, are counted as a
        // completed analysis in the journal.
        if (code == 0 || code == 2) Journal.Ajouter(TypeGain.Analyse, 1);
        // Code 0 means clean, 2 means threats found and -1 means Defender is missing; any other
        // code is shown raw as an incomplete scan.
        AvStatus.Text = code switch
        {
            0 => "✔ Analyse terminée : aucune menace trouvée.",
            2 => "⚠ Microsoft Defender a trouvé des menaces : traite-les juste en dessous.",
            -1 => "Microsoft Defender n'est pas disponible sur ce PC.",
            _ => $"L'analyse n'a pas pu aller au bout (code {code}).",
        };
        // The threat list is refreshed after every outcome, so findings from this scan appear at
        // once with the treat button enabled.
        AfficherMenaces(await Task.Run(Defender.Menaces));
    }

    async void MenTraiter_Click(object s, RoutedEventArgs e)
    {
        if (!licence.Inclut(Formule.Complet)) return;
        // Counts active threats from the list currently bound; before the first load the cast
        // gives null and the count falls back to 0.
        int actives = (MenGrid.ItemsSource as List<Menace>)?.Count(m => m.Active) ?? 0;
        if (actives == 0) { MenStatus.Text = "Aucune menace à traiter."; return; }
        // The button is enabled again only through AfficherMenaces, and only if active threats
        // remain.
        MenTraiterBtn.IsEnabled = false;
        MenStatus.Text = "Traitement des menaces par Microsoft Defender…";
        await Defender.TraiterActives();
        var menaces = await Task.Run(Defender.Menaces);
        int restantes = menaces.Count(m => m.Active);
        // Records how many threats went away. For example, 5 active before and 1 after records 4.
        Journal.Ajouter(TypeGain.Menaces, actives - restantes);
        AfficherMenaces(menaces);
        // The quarantine is reloaded because threats handled by Defender can show up there.
        await ChargerQuarantaine();
        // When some threats remain, this failure text replaces the status that AfficherMenaces
        // just wrote.
        if (restantes > 0)
            MenStatus.Text = $"{restantes} menace{(restantes > 1 ? "s" : "")} n'{(restantes > 1 ? "ont" : "a")} pas pu être traitée{(restantes > 1 ? "s" : "")} : ouvre Sécurité Windows, ou appelle-nous.";
    }

    async void SusIsoler_Click(object s, RoutedEventArgs e)
    {
        if (!licence.Inclut(Formule.Complet)) return;
        var sel = suspects.Where(x => x.Selected).ToList();
        if (sel.Count == 0) { SusStatus.Text = "Rien de coché."; return; }
        // Nothing is changed unless the user answers Yes; the text warns that installed software
        // goes through its own uninstaller.
        if (MessageBox.Show($"Mettre {sel.Count} élément{(sel.Count > 1 ? "s" : "")} en quarantaine ?\n\nIls ne se lanceront plus. Tout se restaure d'un clic depuis la quarantaine, juste en dessous. " +
            "Les logiciels installés, eux, passent par leur programme de désinstallation officiel.",
            "Antivirus et pubs", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        SusIsolerBtn.IsEnabled = false;
        int isoles = 0, desinstalles = 0;
        var echecs = new List<string>();
        foreach (var x in sel)
        {
            // Software entries are not quarantined. Their uninstaller is launched, and a missing
            // Logiciel reference counts as a failure.
            if (x.Genre == Genre.Logiciel)
            {
                if (x.Logiciel != null && Systeme.Desinstaller(x.Logiciel)) desinstalles++;
                else echecs.Add($"{x.Nom} (désinstallation impossible)");
                continue;
            }
            // Each item is isolated on a pool thread, one at a time; a null result means success,
            // and any other text is the reason for the failure.
            string? err = await Task.Run(() => Quarantaine.Isoler(x));
            if (err == null) isoles++; else echecs.Add($"{x.Nom} ({err})");
        }
        // Only quarantined items are counted in the journal; launched uninstallations are not.
        Journal.Ajouter(TypeGain.Menaces, isoles);
        // Reloading replaces the suspects list, so items that were isolated drop out of the grid
        // if the search no longer finds them.
        await ChargerSuspects();
        await ChargerQuarantaine();
        SusIsolerBtn.IsEnabled = true;
        // Joins up to three parts and lists at most three failures. For example, 2 isolated, no
        // uninstall and 4 failures give "✔ 2 éléments en quarantaine. Échec : a, b, c."
        SusStatus.Text = (isoles > 0 ? $"✔ {isoles} élément{(isoles > 1 ? "s" : "")} en quarantaine. " : "")
            + (desinstalles > 0 ? $"{desinstalles} désinstallation{(desinstalles > 1 ? "s" : "")} lancée{(desinstalles > 1 ? "s" : "")} : suis ses étapes. " : "")
            + (echecs.Count > 0 ? "Échec : " + string.Join(", ", echecs.Take(3)) + "." : "");
    }

    async void QuarRestaurer_Click(object s, RoutedEventArgs e)
    {
        if (QuarGrid.SelectedItem is not ElementQuarantaine q) { QuarStatus.Text = "Sélectionne d'abord une ligne."; return; }
        // Entries whose Source is "TalteLin" belong to the app's own quarantine; any other source
        // is handled by Defender, which puts the threat name in Nom and the item in Detail.
        bool defender = q.Source != "TalteLin";
        string msg = defender
            ? $"Restaurer « {q.Detail} » ?\n\nMicrosoft Defender l'a classé comme menace ({q.Nom}). Ne le restaure que si tu es certain qu'il s'agit d'une erreur."
            : $"Restaurer « {q.Nom} » ?\n\nIl se relancera comme avant. Fais-le seulement si tu es sûr que c'est un programme que tu utilises.";
        // No is the default button, so pressing Enter cancels the restore.
        if (MessageBox.Show(msg, "Restaurer", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // Both paths end as an error string: Defender's boolean refusal becomes a fixed message,
        // while the app's Restaurer returns null on success or a reason.
        string? err = defender
            ? (await Defender.Restaurer(q) ? null : "Defender a refusé la restauration")
            : await Task.Run(() => Quarantaine.Restaurer(q));
        // The list is reloaded before the result is shown, whether or not the restore worked.
        await ChargerQuarantaine();
        QuarStatus.Text = err == null ? $"✔ « {q.Nom} » est restauré." : "Impossible de restaurer : " + err;
    }

    async void QuarSupprimer_Click(object s, RoutedEventArgs e)
    {
        if (QuarGrid.SelectedItem is not ElementQuarantaine q) { QuarStatus.Text = "Sélectionne d'abord une ligne."; return; }
        // Only the app's own entries can be deleted here; Defender entries only get an
        // explanation.
        if (q.Source != "TalteLin") { QuarStatus.Text = "Windows supprime lui-même sa quarantaine au bout de quelques semaines : rien à faire."; return; }
        if (MessageBox.Show($"Supprimer définitivement « {q.Nom} » ?\n\nIl ne pourra plus être restauré.",
            "Quarantaine", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // Unlike the other quarantine calls, this deletion runs on the UI thread.
        bool ok = Quarantaine.Supprimer(q);
        await ChargerQuarantaine();
        QuarStatus.Text = ok ? "✔ Supprimé définitivement." : "Suppression impossible.";
    }

    // ═══════════════════════════════════════════════════════════════
    //  ACCUEIL : état du PC en un coup d'œil
    // ═══════════════════════════════════════════════════════════════
    async void ChargerAccueil()
    {
        // accEnCours is set before the first await, so a repeated call during the analysis returns
        // at once.
        if (accEnCours) return;
        accEnCours = true;
        AccStatus.Text = "Analyse en cours…";
        // Collects a short phrase for each problem; the summary line joins them at the end.
        var aRegarder = new List<string>();

        // 1) Fichiers inutiles
        var items = Nettoyage.Elements(licence.Inclut(Formule.Essentiel));
        // Mesurer fills each item's Size in place; the sum on the next line reads those sizes.
        await Task.Run(() => Nettoyage.Mesurer(items));
        long junk = items.Sum(i => i.Size);
        AccJunk.Text = CleanItem.Fmt(junk);
        // Two thresholds apply: 1 GiB or more turns the figure orange, and 500 MiB or more changes
        // the advice and adds the item to the summary. For example, 700 MiB stays green but is
        // still listed.
        AccJunk.Foreground = junk >= 1024L * 1024 * 1024 ? Orange : Vert;
        AccJunkDet.Text = junk >= 500L * 1024 * 1024 ? "Un nettoyage fera vraiment de la place." : "Ton PC est déjà bien entretenu.";
        if (junk >= 500L * 1024 * 1024) aRegarder.Add($"{CleanItem.Fmt(junk)} de fichiers inutiles");

        // 2) Démarrage
        int actifs = startItems.Count(i => i.Enabled);
        AccStart.Text = $"{actifs} programme{(actifs > 1 ? "s" : "")}";
        AccStart.Foreground = actifs > 8 ? Orange : Vert;
        AccStartDet.Text = actifs > 8 ? "C'est beaucoup : Windows démarre sans doute plus lentement."
                         : actifs > 4 ? "Raisonnable. Certains peuvent sans doute attendre que tu les ouvres."
                         : "Démarrage léger.";
        if (actifs > 8) aRegarder.Add($"{actifs} programmes au démarrage");

        // 3) Mémoire
        var (ram, ramTotal) = Memoire.Etat();
        // A negative percentage is shown as "?", and it falls through to the green colour because
        // it is below both thresholds.
        AccRam.Text = ram < 0 ? "?" : $"{ram} %";
        AccRam.Foreground = ram >= 85 ? Rouge : ram >= 70 ? Orange : Vert;
        AccRamDet.Text = $"Sur {CleanItem.Fmt(ramTotal)} de mémoire RAM." + (ram >= 85 ? " Un programme lourd ralentit sûrement le PC." : "");
        if (ram >= 85) aRegarder.Add("mémoire RAM presque pleine");

        // 4) Disque C:
        long libre = Nettoyage.EspaceLibre(@"C:\");
        // total stays 0 if DriveInfo throws. The ratio text is then left empty, the colour is
        // green, and the percentage division on 235 is never reached.
        long total = 0;
        try { total = new DriveInfo("C").TotalSize; } catch { }
        AccDisk.Text = CleanItem.Fmt(libre);
        // Compares by multiplying instead of dividing: libre*10 < total means under 10 % free
        // (red), libre*5 < total means under 20 % (orange). For example, 80 GB free of 500 GB
        // gives 800 < 500 false and 400 < 500 true, so orange.
        bool diskPlein = total > 0 && libre * 10 < total; // moins de 10 %
        AccDisk.Foreground = diskPlein ? Rouge : (total > 0 && libre * 5 < total) ? Orange : Vert;
        // The percentage uses integer division and is truncated; 80 of 500 shows "16 %".
        AccDiskDet.Text = total > 0 ? $"{100 * libre / total} % libre sur {CleanItem.Fmt(total)}." + (diskPlein ? " Windows ralentit quand il manque de place." : "") : "";
        if (diskPlein) aRegarder.Add("disque C: presque plein");

        // 5) Point de restauration
        var restos = await Task.Run(Restauration.Lister);
        // The first point is taken as the newest, as ChargerRestau also does with points[0].
        var dernier = restos.FirstOrDefault();
        // With no point, jours becomes double.MaxValue so every "older than 30 days" test is true.
        // For example, 1.6 days shows "Hier" and 45.3 days shows "Il y a 45 j" in orange.
        double jours = dernier == null ? double.MaxValue : (DateTime.Now - dernier.Date).TotalDays;
        AccRestau.Text = dernier == null ? "Aucun" : (jours < 1 ? "Aujourd'hui" : jours < 2 ? "Hier" : $"Il y a {Math.Floor(jours)} j");
        AccRestau.Foreground = jours > 30 ? Orange : Vert;
        AccRestauDet.Text = dernier == null ? "Crée-en un : c'est ton filet de sécurité si un logiciel ou une mise à jour tourne mal."
            : jours > 30 ? "Un peu ancien : crée-en un nouveau avant d'installer quelque chose."
            : "Tu peux revenir en arrière si un changement tourne mal.";
        if (dernier == null || jours > 30) aRegarder.Add("pas de point de restauration récent");

        // The score gets the raw measurements and a single flag for a missing or stale restore
        // point.
        AfficherNote(junk, actifs, ram, libre, total, dernier == null || jours > 30);
        AfficherUpsellAccueil();

        // ─── Résumé ───
        AccResume.Text = aRegarder.Count == 0 ? "✔ Rien d'urgent : ton PC est en bonne forme."
            : $"{aRegarder.Count} point{(aRegarder.Count > 1 ? "s" : "")} à regarder : {string.Join(", ", aRegarder)}.";
        AccResume.Foreground = aRegarder.Count == 0 ? Vert : Orange;
        AccStatus.Text = $"Analyse du {DateTime.Now:dd/MM/yyyy à HH:mm}";
        // accEnCours is cleared only here, after every section has been filled.
        accEnCours = false;
    }

    /// <summary>
    /// LoadStartup is called before ChargerAccueil, which counts from startItems.
    /// </summary>
    void AccRelancer_Click(object s, RoutedEventArgs e) { LoadStartup(); ChargerAccueil(); }
    /// <summary>
    /// The clicked element's Tag holds the page name handed to AllerA; elements without a string
    /// Tag do nothing.
    /// </summary>
    void AccAller_Click(object s, RoutedEventArgs e) { if (((FrameworkElement)s).Tag is string t) AllerA(t); }

    // ═══════════════════════════════════════════════════════════════
    //  POINTS DE RESTAURATION
    // ═══════════════════════════════════════════════════════════════
    async Task ChargerRestau()
    {
        RestauStatus.Text = "Lecture des points…";
        var points = await Task.Run(Restauration.Lister);
        RestauGrid.ItemsSource = points;
        // points[0] is shown as the most recent point.
        RestauStatus.Text = points.Count > 0
            ? $"{points.Count} point{(points.Count > 1 ? "s" : "")} · le plus récent : {points[0].DateTexte}"
            : "Aucun point de restauration sur ce PC : crée le premier.";
    }

    async void RestauCreer_Click(object s, RoutedEventArgs e)
    {
        RestauCreerBtn.IsEnabled = false;
        RestauStatus.Text = "Création du point… (jusqu'à une minute)";
        // Creer returns null on success, the marker "PROTECTION" when system protection is off, or
        // an error text.
        var err = await Task.Run(() => Restauration.Creer($"TalteLin · {DateTime.Now:dd/MM/yyyy HH:mm}"));
        RestauCreerBtn.IsEnabled = true;
        // With protection off, the grid is not reloaded; the button that turns protection on is
        // shown instead.
        if (err == "PROTECTION")
        {
            RestauProtBtn.Visibility = Visibility.Visible;
            RestauStatus.Text = "La protection du système est désactivée sur ce PC : active-la pour pouvoir créer des points.";
            return;
        }
        await ChargerRestau();
        // Only a successful creation is logged, with 0 as the third argument.
        if (err == null) Journal.Ajouter(TypeGain.PointRestauration, 1, 0);
        // Any other error text is shown exactly as returned.
        RestauStatus.Text = err ?? "✔ Point de restauration créé.";
    }

    async void RestauProtection_Click(object s, RoutedEventArgs e)
    {
        if (MessageBox.Show("Activer la protection du système sur le disque C: ?\n\nWindows réserve un peu de place (quelques %) pour garder les points de restauration. C'est le réglage conseillé par Microsoft.",
            "Protection du système", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var err = await Task.Run(Restauration.ActiverProtection);
        if (err == null)
        {
            // The protection button is hidden only when activation succeeds, so the user can try
            // again after a failure.
            RestauProtBtn.Visibility = Visibility.Collapsed;
            RestauStatus.Text = "✔ Protection activée. Tu peux créer un point.";
        }
        else RestauStatus.Text = "Impossible d'activer la protection : " + err;
    }

    void RestauRevenir_Click(object s, RoutedEventArgs e)
    {
        if (MessageBox.Show("L'assistant de restauration de Windows va s'ouvrir.\n\nTes documents, photos et e-mails ne sont pas touchés. Les logiciels et pilotes installés après le point choisi seront retirés. Le PC redémarre à la fin.",
            "Revenir à un point", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
        // The app restores nothing itself; it only opens Windows' restore wizard, rstrui.exe, from
        // the system folder.
        Systeme.Ouvrir(Cmd.Systeme32("rstrui.exe"));
    }

    // ═══════════════════════════════════════════════════════════════
    //  FICHIERS EN DOUBLE
    // ═══════════════════════════════════════════════════════════════
    void PreparerDoublons()
    {
        // The folders are wrapped in ChoixDossier objects so the list can carry a Selected
        // checkbox; index 1 of the size box is the 1 MiB default.
        DoubDossiers.ItemsSource = Doublons.DossiersPersonnels().Select(d => new ChoixDossier { Nom = d.Nom, Chemin = d.Chemin }).ToList();
        DoubTaille.SelectedIndex = 1;
        DoubStatus.Text = "Choisis les dossiers, puis clique sur Analyser.";
    }

    async void DoubAnalyser_Click(object s, RoutedEventArgs e)
    {
        // A non-null doubStop means an analysis is running, so a second click is ignored.
        if (doubStop != null) return;
        var dossiers = (DoubDossiers.ItemsSource as IEnumerable<ChoixDossier>)?.Where(d => d.Selected).Select(d => d.Chemin).ToList() ?? new List<string>();
        if (dossiers.Count == 0) { DoubStatus.Text = "Coche au moins un dossier."; return; }
        // Index 0 selects 100 KiB and index 2 selects 10 MiB; any other index, including 1 and -1,
        // falls back to 1 MiB.
        long min = DoubTaille.SelectedIndex switch
        {
            0 => 100L * 1024,
            2 => 10L * 1024 * 1024,
            _ => 1024L * 1024
        };
        doubStop = new CancellationTokenSource();
        var jeton = doubStop.Token;
        DoubAnalyserBtn.IsEnabled = false;
        DoubStopBtn.Visibility = Visibility.Visible;
        DoubGrid.ItemsSource = null;
        DoubStatus.Text = "Recherche des fichiers…";
        // Progress is created on the UI thread and reports back to it; the null check drops late
        // messages so they cannot overwrite the final status.
        var progres = new Progress<string>(t => { if (doubStop != null) DoubStatus.Text = t; });
        try
        {
            // Stopping through jeton ends the search with an OperationCanceledException, handled
            // below.
            doublons = await Task.Run(() => Doublons.Chercher(dossiers, min, progres, jeton));
            // doubStop is cleared before the results are shown, which silences any late progress
            // message and allows a new analysis.
            doubStop.Dispose();
            doubStop = null;
            AfficherDoublons();
        }
        catch (OperationCanceledException)
        {
            doubStop?.Dispose();
            doubStop = null;
            DoubStatus.Text = "Analyse arrêtée.";
        }
        finally
        {
            DoubAnalyserBtn.IsEnabled = true;
            DoubStopBtn.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Does nothing when no analysis is running, because doubStop is then null.
    /// </summary>
    void DoubStop_Click(object s, RoutedEventArgs e) => doubStop?.Cancel();

    void AfficherDoublons()
    {
        // Grouping on GroupeTexte puts all copies of one file under a single header in the grid.
        var vue = new ListCollectionView(doublons);
        vue.GroupDescriptions.Add(new PropertyGroupDescription("GroupeTexte"));
        DoubGrid.ItemsSource = vue;
        StatutDoublons();
    }

    void StatutDoublons()
    {
        // Counts distinct files that have copies, not rows, and adds up only the sizes of rows
        // ticked for deletion.
        int groupes = doublons.Select(d => d.Groupe).Distinct().Count();
        long aRecuperer = doublons.Where(d => d.Supprimer).Sum(d => d.Taille);
        DoubStatus.Text = groupes > 0
            ? $"{groupes} fichier{(groupes > 1 ? "s" : "")} en plusieurs exemplaires · sélection : {CleanItem.Fmt(aRecuperer)} à récupérer"
            : "✔ Aucun doublon trouvé dans ces dossiers.";
    }

    /// <summary>
    /// Checkbox clicks recompute the selected total without rebuilding the grid.
    /// </summary>
    void DoubCheck_Click(object s, RoutedEventArgs e) => StatutDoublons();

    void DoubOuvrir_Click(object s, RoutedEventArgs e)
    {
        // explorer's /select switch opens the folder with the file highlighted; the quotes keep
        // paths with spaces whole.
        if (DoubGrid.SelectedItem is Doublon d && File.Exists(d.Chemin))
            Process.Start("explorer.exe", "/select,\"" + d.Chemin + "\"");
        else DoubStatus.Text = "Sélectionne d'abord une ligne.";
    }

    async void DoubCorbeille_Click(object s, RoutedEventArgs e)
    {
        if (!licence.Inclut(Formule.Essentiel)) return;
        var sel = doublons.Where(d => d.Supprimer).ToList();
        if (sel.Count == 0) { DoubStatus.Text = "Rien de sélectionné."; return; }

        // garde-fou : un groupe totalement coché == plus de copie
        var bloques = doublons.GroupBy(d => d.Groupe).Where(g => g.All(d => d.Supprimer)).Select(g => g.First().Nom).Take(5).ToList();
        if (bloques.Count > 0)
        {
            MessageBox.Show("Garde au moins un exemplaire de chaque fichier. Tous les exemplaires sont cochés pour :\n\n" + string.Join("\n", bloques),
                "Fichiers en double", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (MessageBox.Show($"Mettre {sel.Count} copie{(sel.Count > 1 ? "s" : "")} à la corbeille ({CleanItem.Fmt(sel.Sum(d => d.Taille))}) ?\n\nUn exemplaire de chaque fichier est gardé. Tu peux tout récupérer depuis la corbeille.",
            "Fichiers en double", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        DoubStatus.Text = "Déplacement vers la corbeille…";
        // Files go to the recycle bin one at a time; only those for which VersCorbeille returns
        // true are kept as moved.
        var deplaces = await Task.Run(() => sel.Where(d => Nettoyage.VersCorbeille(d.Chemin)).ToList());
        Journal.Ajouter(TypeGain.Doublons, deplaces.Count, deplaces.Sum(d => d.Taille));
        // Moved rows are removed, then groups with a single copy left are dropped because they are
        // no longer duplicates. For example, a group of 3 with 2 moved disappears.
        var aGarder = doublons.Except(deplaces).ToList();
        doublons = aGarder.GroupBy(d => d.Groupe).Where(g => g.Count() > 1).SelectMany(g => g).ToList();
        AfficherDoublons();
        // Any shortfall between ticked and moved files is blamed on files held open by another
        // program.
        DoubStatus.Text = $"✔ {deplaces.Count} copie{(deplaces.Count > 1 ? "s" : "")} à la corbeille ({CleanItem.Fmt(deplaces.Sum(d => d.Taille))}). Vide la corbeille pour récupérer vraiment la place." +
            (deplaces.Count < sel.Count ? $" {sel.Count - deplaces.Count} fichier(s) ouvert(s) dans un programme n'ont pas pu être déplacés." : "");
    }

    async Task ChargerRaccourcis()
    {
        RacStatus.Text = "Recherche…";
        // The result replaces raccourcis, the list RacCorbeille_Click filters by Selected.
        raccourcis = await Task.Run(Raccourcis.Chercher);
        RacGrid.ItemsSource = raccourcis;
        RacStatus.Text = raccourcis.Count > 0
            ? $"{raccourcis.Count} raccourci{(raccourcis.Count > 1 ? "s" : "")} cassé{(raccourcis.Count > 1 ? "s" : "")}"
            : "✔ Aucun raccourci cassé.";
    }

    void RacAnalyser_Click(object s, RoutedEventArgs e) => ChargerRaccourcis();

    async void RacCorbeille_Click(object s, RoutedEventArgs e)
    {
        if (!licence.Inclut(Formule.Essentiel)) return;
        var sel = raccourcis.Where(r => r.Selected).ToList();
        if (sel.Count == 0) { RacStatus.Text = "Rien de sélectionné."; return; }
        // Counts only the shortcuts that were actually moved to the recycle bin.
        var n = await Task.Run(() => sel.Count(r => Nettoyage.VersCorbeille(r.Chemin)));
        Journal.Ajouter(TypeGain.Raccourcis, n, 0);
        // The search runs again so shortcuts that were removed disappear from the list.
        await ChargerRaccourcis();
        RacStatus.Text = $"✔ {n} raccourci{(n > 1 ? "s" : "")} à la corbeille.";
    }

    // ═══════════════════════════════════════════════════════════════
    //  VOLUMES / OPTIMISATION
    // ═══════════════════════════════════════════════════════════════
    async void ChargerVolumes()
    {
        DefragStatus.Text = "Lecture des disques…";
        // The volumes field holds the rows whose Selected flag SurDisques reads.
        volumes = await Task.Run(Disques.Lister);
        VolGrid.ItemsSource = volumes;
        DefragStatus.Text = "Tu peux continuer à utiliser ton PC pendant l'optimisation.";
    }

    async void DefragOptimiser_Click(object s, RoutedEventArgs e)
        => await SurDisques("Optimisation en cours…", async v =>
        {
            // An exit code of 0 counts as success; any other code is shown in the row.
            int code = await Disques.Optimiser(v.Lettre);
            return code == 0 ? $"✔ Optimisé le {DateTime.Now:dd/MM à HH:mm}" : $"Échec (code {code})";
        });

    async void DefragVerifier_Click(object s, RoutedEventArgs e)
        => await SurDisques("Vérification en cours…", async v => Verification.Message(await Verification.Analyser(v.Lettre)));

    /// <summary>
    /// Shared runner for both disk actions: it checks the licence and the selection, disables both
    /// buttons, then handles the ticked disks one after another.
    /// </summary>
    async Task SurDisques(string enCours, Func<VolumeDisque, Task<string>> action)
    {
        if (!licence.Inclut(Formule.Essentiel)) return;
        var sel = volumes.Where(v => v.Selected).ToList();
        if (sel.Count == 0) { DefragStatus.Text = "Coche au moins un disque."; return; }
        DefragBtn.IsEnabled = VerifBtn.IsEnabled = false;
        DefragStatus.Text = "Ne débranche pas les disques pendant l'opération.";
        // Each row's Etat first shows the in-progress text, then is replaced by that disk's result
        // string.
        foreach (var v in sel) { v.Etat = enCours; v.Etat = await action(v); }
        DefragBtn.IsEnabled = VerifBtn.IsEnabled = true;
        DefragStatus.Text = "Terminé.";
    }

    // ═══════════════════════════════════════════════════════════════
    //  MISES À JOUR (winget)
    // ═══════════════════════════════════════════════════════════════
    async void MajChercher_Click(object s, RoutedEventArgs e)
    {
        // Both buttons stay disabled while winget lists the available updates.
        MajChercherBtn.IsEnabled = MajBtn.IsEnabled = false;
        MajStatus.Text = "Recherche des mises à jour… (quelques secondes)";
        // A null list means winget is missing, while an empty list means everything is up to date.
        var liste = await Winget.Lister();
        MajChercherBtn.IsEnabled = MajBtn.IsEnabled = true;
        if (liste == null)
        {
            MajStatus.Text = "winget est absent de ce PC : installe « Programme d'installation d'application » depuis le Microsoft Store, puis réessaie.";
            return;
        }
        // majs and the grid change only when winget answered, so an earlier list stays visible
        // after a failed search.
        majs = liste;
        MajGrid.ItemsSource = majs;
        MajStatus.Text = majs.Count > 0
            ? $"{majs.Count} mise{(majs.Count > 1 ? "s" : "")} à jour disponible{(majs.Count > 1 ? "s" : "")}. Ferme les logiciels concernés avant de lancer."
            : "✔ Tous tes logiciels connus de winget sont à jour.";
    }
}
