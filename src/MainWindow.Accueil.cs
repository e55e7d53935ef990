/*
 * Handles the home dashboard and several tool pages of the main window: guided maintenance, health
 * score, tips, gains and badges, hardware sheet, Windows 11 check, disk speed test, Windows traces
 * and unused software. Slow work (maintenance, disk reads, boot history, checks) runs through
 * Task.Run, and the await returns to the UI thread before any control is touched. Paid actions
 * first check licence.Inclut and return silently when the tier is too low. Results are recorded
 * with Journal.Ajouter, and Journal.Lire later feeds the gains page and the home counter. The
 * fields astuce, infos, traces and vitStop carry state between the handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TalteLin;

public partial class MainWindow : Window
{
    // ===== ENTRETIEN GUIDÉ =====

    private async void EntMaintenant_Click(object s, RoutedEventArgs e)
    {
        // Returns silently without Complet, so the button does nothing on lower tiers.
        if (!licence.Inclut(Formule.Complet)) return;
        if (MessageBox.Show("Lancer l'entretien maintenant ?\n\nFichiers temporaires de plus de 24 h, rapports d'erreurs et caches graphiques. Tes documents ne sont pas touchés.", "Entretien",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        EntStatus.Text = "Entretien en cours…";
        // Entretien.Executer runs on a pool thread and returns the number of bytes freed; the
        // await comes back on the UI thread so the status text can be updated.
        var octets = await Task.Run(() => Entretien.Executer(false));
        EntStatus.Text = "✔ " + CleanItem.Fmt(octets) + " libérés.";
        AfficherEntretien();
    }

    // ===== MISE EN ROUTE ET ANIMATIONS =====

    private void InitialiserPlus()
    {
        // Builds the list as one generic first entry, then each Recuperation.Types key in order,
        // then "Tous les fichiers" last, so the key positions are shifted by one in the combo.
        foreach (string t in Recuperation.Types.Keys.Prepend("Photos, vidéos et documents").Append("Tous les fichiers"))
            RecType.Items.Add(new ComboBoxItem { Content = t });
        RecType.SelectedIndex = 0;

        // Picks a random starting tip in [0, Length); Astuces must hold at least one entry or
        // AfficherAstuce cannot index it.
        astuce = Random.Shared.Next(Astuces.Length);
        AfficherAstuce();
        InitialiserIcone();
        Closing += Fenetre_Closing;
        // Windows peut fermer l'application en s'arrêtant (arrêt, redémarrage, déconnexion) : on ne l'empêche pas.
        if (Application.Current != null)
            Application.Current.SessionEnding += (_, _) => quitter = true;
    }

    /// <summary>
    /// Animates a value from 0 to cible over ms milliseconds, calling etape on the UI thread about
    /// every 16 ms. Progress comes from elapsed wall-clock time, so late ticks catch up rather than
    /// slow the animation down.
    /// </summary>
    private static void Animer(double cible, int ms, Action<double> etape)
    {
        DateTime debut = DateTime.Now;
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        t.Tick += (_, _) =>
        {
            double f = Math.Min(1, (DateTime.Now - debut).TotalMilliseconds / ms);
            // Cubic ease-out: at half the duration, f = 0.5 gives z = 1 − 0.125 = 0.875, so 87.5 %
            // of the target is already shown.
            double z = 1 - Math.Pow(1 - f, 3);                // ralentit vers la fin
            etape(cible * z);
            // f is capped at 1, so the last call always passes exactly cible before the timer
            // stops.
            if (f >= 1) t.Stop();
        };
        t.Start();
    }

    /// <summary>
    /// Fills fraction of a circular stroke. StrokeDashArray is measured in multiples of
    /// StrokeThickness, so the circumference is divided by it. Example: width 120 and thickness 10
    /// give c = π × 110 / 10 ≈ 34.6, and a fraction of 0.5 draws a dash of about 17.3. Before
    /// layout, when ActualWidth is 0, a diameter of 100 is assumed.
    /// </summary>
    private static void Anneau(System.Windows.Shapes.Ellipse e, double fraction)
    {
        double c = Math.PI * (e.ActualWidth > 0 ? e.ActualWidth - e.StrokeThickness : 100) / e.StrokeThickness;
        // The gap of 1000 is longer than any circle here, so only one arc shows; the fraction is
        // clamped to [0, 1].
        e.StrokeDashArray = new DoubleCollection { Math.Max(0, c * Math.Clamp(fraction, 0, 1)), 1000 };
    }

    // ===== ACCUEIL : TABLEAU DE BORD =====

    private void AfficherNote(long junk, int actifs, int ram, long libre, long total, bool sansRestau)
    {
        // Health score: starts at 100 and loses points per problem. The largest possible loss is
        // 72, so the clamp below never reaches 0 in practice. Example: 600 MB of junk (−6), 5
        // startup items (−5), 72 % RAM (−6), 15 % free disk (−8) and a restore point present give
        // 75.
        int note = 100;
        if (junk >= 1024L * 1024 * 1024) note -= 12; else if (junk >= 500L * 1024 * 1024) note -= 6;
        if (actifs > 8) note -= 15; else if (actifs > 4) note -= 5;
        if (ram >= 85) note -= 15; else if (ram >= 70) note -= 6;
        // libre × 10 < total means less than 10 % free, and libre × 5 < total means less than 20
        // %; an unknown total of 0 skips both tests.
        if (total > 0 && libre * 10 < total) note -= 20; else if (total > 0 && libre * 5 < total) note -= 8;
        if (sansRestau) note -= 10;
        note = Math.Clamp(note, 0, 100);

        // Bands: 85 and up green, 65 to 84 gold, 45 to 64 orange, below 45 red.
        Brush coul = note >= 85 ? Vert : note >= 65 ? (Brush)FindResource("Or") : note >= 45 ? Orange : Rouge;
        AccAnneau.Stroke = coul;
        AccNote.Foreground = note >= 65 ? Brushes.White : coul;
        AccTitre.Text = note >= 85 ? "Ton PC est en pleine forme"
            : note >= 65 ? "Ton PC va bien, il peut faire mieux"
            : note >= 45 ? "Ton PC a besoin d'un coup de main"
            : "Ton PC a besoin de soins";
        // The number and the ring climb together from 0 to the score over 900 ms.
        Animer(note, 900, v =>
        {
            AccNote.Text = ((int)Math.Round(v)).ToString();
            Anneau(AccAnneau, v / 100);
        });
        // Total bytes freed across every recorded gain; with nothing recorded, a neutral text is
        // shown instead.
        long gains = Journal.Octets(Journal.Lire());
        AccGains.Text = gains > 0 ? CleanItem.Fmt(gains) + " libérés jusqu'ici, et des badges à débloquer." : "Ce que TalteLin a fait pour toi, et tes badges.";
    }

    // ===== UPSELL (accueil) =====

    private void AfficherUpsellAccueil()
    {
        // The banner hides only for Premium. The default arm of the switch supplies the Premium
        // pitch for Complet and any other formula.
        AccUpsell.Visibility = licence.Inclut(Formule.Premium) ? Visibility.Collapsed : Visibility.Visible;
        (string t, string x) = licence.Formule switch
        {
            Formule.Gratuit => ($"Passe à la vitesse supérieure dès {Liens.PrixEssentiel} €", "Optimisation en 1 clic, fichiers en double, logiciels inutilisés, traces de Windows… Paiement unique, licence à vie, sans abonnement."),
            Formule.Essentiel => ($"Protège et surveille ton PC : formule Complet, {Liens.PrixComplet} €", "Antivirus et logiciels publicitaires, alertes près de l'horloge, entretien chaque semaine, mises à jour des logiciels et 1 an d'assistance. Licence à vie."),
            _ => ($"Le grand confort : formule Premium, {Liens.PrixPremium} €", "Récupération de fichiers supprimés, broyeur, conseils d'amélioration et assistance prioritaire à vie. Licence à vie.")
        };
        AccUpsellTitre.Text = t;
        AccUpsellTexte.Text = x;
    }

    private void AccUpsell_Click(object s, RoutedEventArgs e) => AllerA("PLicence");

    private void AccTuile_Click(object s, MouseButtonEventArgs e)
    {
        // The tile's Tag holds the page name passed to AllerA; a tile with no string Tag does
        // nothing.
        if ((s as FrameworkElement)?.Tag is string cible) AllerA(cible);
    }

    // ===== ASTUCES =====

    private void AfficherAstuce()
    {
        // Displayed 1-based: index 0 reads "astuce 1".
        AccAstuceTitre.Text = $"Le savais-tu ?  ·  astuce {astuce + 1} sur {Astuces.Length}";
        AccAstuce.Text = Astuces[astuce];
    }

    private void AccAstuce_Click(object s, RoutedEventArgs e)
    {
        // Wraps from the last tip back to the first, for example index 9 of 10 goes to 0.
        astuce = (astuce + 1) % Astuces.Length;
        AfficherAstuce();
    }

    // ===== TRADUCTION DES GAINS EN RÉSULTATS CONCRETS =====

    private async void ChargerGains()
    {
        List<Gain> gains = Journal.Lire();
        long octets = Journal.Octets(gains);
        // The counter animates from 0 up to the recorded total over one second.
        Animer(octets, 1000, v => GainTotal.Text = CleanItem.Fmt((long)v) + " libérés");
        // Upper-cases the first character of the equivalent phrase, which therefore needs to be
        // non-empty when octets is positive.
        GainEquiv.Text = octets <= 0 ? "Lance un premier nettoyage : ton compteur démarre ici."
            : char.ToUpper(Journal.Equivalent(octets)[0]) + Journal.Equivalent(octets)[1..] + ", rendus à ton disque.";
        GainDem.Text = Journal.Nombre(gains, TypeGain.Demarrage).ToString();
        GainMen.Text = Journal.Nombre(gains, TypeGain.Menaces).ToString();
        GainMaj.Text = Journal.Nombre(gains, TypeGain.MisesAJour).ToString();
        // Shortcuts, uninstalls, duplicates and traces are grouped under a single "others" count.
        GainAutres.Text = (Journal.Nombre(gains, TypeGain.Raccourcis) + Journal.Nombre(gains, TypeGain.Desinstallation)
            + Journal.Nombre(gains, TypeGain.Doublons) + Journal.Nombre(gains, TypeGain.Traces)).ToString();

        // Badges.
        List<Badge> badges = Journal.Badges(gains);
        int obtenus = badges.Count(b => b.Obtenu);
        // Earned badges come first; OrderByDescending is stable, so each group keeps the order
        // Journal.Badges returned.
        GainBadges.ItemsSource = badges.OrderByDescending(b => b.Obtenu).ToList();
        (string nom, string suite) = Journal.Niveau(obtenus);
        GainNiveau.Text = "Niveau : " + nom;
        GainSuite.Text = suite;
        GainBadgesTexte.Text = $"{obtenus} sur {badges.Count} débloqués";
        GainUpsell.Visibility = licence.Inclut(Formule.Complet) ? Visibility.Collapsed : Visibility.Visible;

        // Records de démarrage.
        List<(DateTime d, int sec)> boots = await Task.Run(() => Systeme.Demarrages(8));
        // With no boot history, the chart is hidden and the method stops here.
        if (boots.Count == 0)
        {
            GainBoots.ItemsSource = null;
            GainBoots.Visibility = Visibility.Collapsed;
            GainBootTexte.Text = "Windows n'a pas encore noté la durée d'un démarrage sur ce PC.";
            return;
        }
        GainBoots.Visibility = Visibility.Visible;
        // The scale never drops below 30 s, so short boots do not fill the chart. Example: boots
        // of 12 s and 20 s give max 30 and heights 40 and about 66.7; each bar is at least 6 high.
        int max = Math.Max(30, boots.Max(b => b.sec));
        GainBoots.ItemsSource = boots.Select(b => new BarreDemarrage
        {
            Hauteur = Math.Max(6, 100.0 * b.sec / max),
            Texte = b.sec + " s",
            Date = b.d.ToString("dd/MM"),
            Couleur = b.sec <= 30 ? "#3DDC97" : b.sec <= 60 ? "#E3B341" : "#FF6B6B",
            Info = $"Démarrage du {b.d:dd/MM/yyyy à HH:mm} : {b.sec} secondes"
        }).ToList();
        // The last element of the returned list is the one reported as the latest boot.
        int meilleur = boots.Min(b => b.sec), dernier = boots[^1].sec;
        GainBootTexte.Text = $"Le plus rapide : {meilleur} s · le dernier : {dernier} s. "
            + (dernier > 60 ? "C'est long : retire des programmes du démarrage pour gagner de précieuses secondes."
              : dernier > 30 ? "Correct. Moins de programmes au démarrage, c'est encore plus rapide."
              : "Rapide, bravo !");
    }

    // ===== FICHE MATÉRIEL =====

    private async void ChargerInfos()
    {
        InfosStatus.Text = "Lecture du matériel…";
        // The sheet is kept in the infos field so InfosCopier_Click can turn it into text.
        infos = await Task.Run(InfosPC.Lire);
        InfosListe.ItemsSource = infos;
        InfosStatus.Text = $"Fiche du {DateTime.Now:dd/MM/yyyy à HH:mm}";
        // Records an Infos gain only the first time a sheet is ever read.
        if (Journal.Nombre(Journal.Lire(), TypeGain.Infos) == 0) Journal.Ajouter(TypeGain.Infos, 1, 0);
    }

    private void InfosActualiser_Click(object s, RoutedEventArgs e) => ChargerInfos();

    private void InfosCopier_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // The WPF clipboard throws when another process holds it open; the catch turns that
            // into a retry message.
            Clipboard.SetText(InfosPC.EnTexte(infos));
            InfosStatus.Text = "✔ Fiche copiée : colle-la (Ctrl+V) dans un e-mail.";
        }
        catch { InfosStatus.Text = "Le presse-papiers est occupé : réessaie."; }
    }

    // ===== VÉRIFICATION WINDOWS 11 =====

    private async void VerifierWin11()
    {
        W11Status.Text = "Lecture du matériel…";
        W11Titre.Text = "Vérification en cours…";
        W11Detail.Text = "";
        (List<Verif> resultats, int bloquants, bool dejaWin11) = await Task.Run(Win11.Verifier);
        W11List.ItemsSource = Groupes(resultats);

        // Warnings in the "Ton PC aujourd'hui" section describe the current state and do not make
        // the verdict uncertain.
        bool doute = resultats.Any(v => v.Etat == Etat.Attention && v.Section != "Ton PC aujourd'hui");
        // Order matters: already on Windows 11 wins, then a clean pass, then blockers, and only
        // warnings fall through to orange.
        if (dejaWin11)
        {
            W11Titre.Text = "Ton PC est déjà sous Windows 11";
            W11Detail.Text = "Il reçoit les mises à jour de sécurité. Les conditions sont rappelées ci-dessous pour info.";
            W11Icone.Text = "✓"; W11Pastille.Background = Vert;
        }
        else if (bloquants == 0 && !doute)
        {
            W11Titre.Text = "Bonne nouvelle : ton PC peut passer à Windows 11";
            W11Detail.Text = "La mise à niveau est gratuite. Sauvegarde tes fichiers, puis ouvre Windows Update.";
            W11Icone.Text = "✓"; W11Pastille.Background = Vert;
        }
        else if (bloquants > 0)
        {
            // Agrees the sentence with the count: 1 gives "1 condition bloque", 2 gives "2
            // conditions bloquent".
            W11Titre.Text = $"{bloquants} condition{(bloquants > 1 ? "s" : "")} bloque{(bloquants > 1 ? "nt" : "")} Windows 11 sur ce PC";
            W11Detail.Text = "Souvent, un réglage du BIOS ou une pièce suffit. Appelle-nous avant d'acheter un nouveau PC : on te dit franchement ce qui vaut le coup.";
            W11Icone.Text = "✕"; W11Pastille.Background = Rouge;
        }
        else
        {
            W11Titre.Text = "Ton PC devrait pouvoir passer à Windows 11";
            W11Detail.Text = "Un ou deux points sont à vérifier ou à régler avant : le détail est juste en dessous.";
            W11Icone.Text = "!"; W11Pastille.Background = Orange;
        }
        W11Status.Text = $"Vérifié le {DateTime.Now:dd/MM/yyyy à HH:mm}";
    }

    private void W11Relancer_Click(object s, RoutedEventArgs e) => VerifierWin11();

    private void W11Update_Click(object s, RoutedEventArgs e)
        => Systeme.Ouvrir("ms-settings:windowsupdate");

    // ===== TEST DE VITESSE DU DISQUE =====
    // On mesure et on compare à des repères, de façon parlante.

    private void PreparerVitesse()
    {
        VitLecteur.Items.Clear();
        // Lists only ready fixed or removable drives. The label drops the trailing backslash,
        // while the Tag keeps the root path used for the test.
        foreach (DriveInfo d in DriveInfo.GetDrives().Where(d => d.IsReady
            && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)))
        {
            string nom = d.Name.TrimEnd('\\') + (string.IsNullOrEmpty(d.VolumeLabel) ? "" : " " + d.VolumeLabel)
                + (d.DriveType == DriveType.Removable ? " (clé USB)" : "");
            VitLecteur.Items.Add(new ComboBoxItem { Content = nom, Tag = d.Name });
        }
        VitLecteur.SelectedIndex = 0;
        // Resets the ring to empty before any test runs.
        Anneau(VitAnneau, 0);
    }

    private async void VitLancer_Click(object s, RoutedEventArgs e)
    {
        if (VitLecteur.SelectedItem is not ComboBoxItem it || it.Tag is not string lecteur) return;
        // Stops early when the drive lacks the free space the test needs; if the space cannot be
        // read, the test goes ahead anyway.
        try { if (new DriveInfo(lecteur).AvailableFreeSpace < TestDisque.PlaceNecessaire) { VitPhase.Text = "Pas assez de place pour le test"; VitChiffre.Text = "–"; return; } }
        catch { }
        VitBtn.IsEnabled = false;
        VitStop.Visibility = Visibility.Visible;
        VitResultats.Visibility = Visibility.Collapsed;
        // A fresh token per run is stored in vitStop so the Stop button cancels only the current
        // test.
        vitStop = new CancellationTokenSource();
        // Created on the UI thread, Progress posts each report back to it, so the controls can be
        // set here directly.
        var progres = new Progress<(string phase, double frac, double mb)>(p =>
        {
            VitPhase.Text = p.phase + "…";
            VitBarre.Value = p.frac;
            VitChiffre.Text = $"{p.mb:0}";
            // Log scale where 7000 MB/s fills the ring. Example: 700 MB/s gives log10(700) /
            // log10(7000) ≈ 0.74. Speeds under 1 MB/s are raised to 1, which keeps the fraction at
            // 0 or above.
            Anneau(VitAnneau, Math.Log10(Math.Max(1, p.mb)) / Math.Log10(7000));
        });
        try
        {
            var r = await TestDisque.Mesurer(lecteur, progres, vitStop.Token);
            // A test gain is recorded only when the measurement completes.
            Journal.Ajouter(TypeGain.TestDisque, 1, 0);
            AfficherVitesse(r);
        }
        catch (OperationCanceledException) { VitPhase.Text = "Test arrêté"; }
        catch (Exception ex) { VitPhase.Text = "Impossible de tester ce disque"; VitChiffre.Text = "–"; MessageBox.Show(ex.Message, "Vitesse du disque"); }
        finally
        {
            // Runs on success, cancellation and error alike, so the button always comes back.
            VitBtn.IsEnabled = true;
            VitBtn.Content = "Refaire le test";
            VitStop.Visibility = Visibility.Collapsed;
        }
    }

    private void VitStop_Click(object s, RoutedEventArgs e) => vitStop?.Cancel();

    private void AfficherVitesse(ResultatDisque r)
    {
        (string verdict, string couleur, string conseil) = TestDisque.Juger(r);
        VitPhase.Text = "Test terminé";
        VitBarre.Value = 100;
        VitChiffre.Text = $"{r.Lecture:0}";
        Anneau(VitAnneau, Math.Log10(Math.Max(1, r.Lecture)) / Math.Log10(7000));
        VitLecture.Text = $"{r.Lecture:N0} Mo/s";
        VitEcriture.Text = $"{r.Ecriture:N0} Mo/s";
        VitAlea.Text = $"{r.Aleatoire:N1} Mo/s";
        VitVerdict.Text = verdict;
        // TestDisque.Juger returns the colour as a string, and BrushConverter parses it into a
        // brush.
        VitVerdict.Foreground = (Brush)new BrushConverter().ConvertFromString(couleur)!;
        VitConseil.Text = conseil;

        // Comparaison visuelle, à la Crystal parlante : le disque mesuré dans le classement des familles connues.
        var refs = new List<(string nom, double mb, bool moi)>
        {
            ("Clé USB", 30, false), ("Disque dur classique", 130, false),
            ("SSD", 530, false), ("SSD NVMe", 3500, false), ("Ton disque", r.Lecture, true)
        };
        // The measured disk is sorted in among the reference families by speed. Widths use the
        // same log scale, up to 380 px at 7000 MB/s and at least 8. Example: 130 MB/s gives about
        // 380 × 2.11 / 3.85 ≈ 209 px.
        VitComparaison.ItemsSource = refs.OrderBy(x => x.mb).Select(x => new BarreVitesse
        {
            Nom = x.nom,
            Valeur = $"{x.mb:N0} Mo/s",
            Largeur = Math.Max(8, 380 * Math.Log10(Math.Max(2, x.mb)) / Math.Log10(7000)),
            Couleur = x.moi ? "#E3B341" : "#26385A",
            Poids = x.moi ? FontWeights.Bold : FontWeights.Normal,
            CouleurTexte = x.moi ? "#F2CB6B" : "#93A3BF"
        }).ToList();

        VitConseilBtn.Content = licence.Inclut(Formule.Premium) ? "Voir les conseils d'amélioration" : "Que changer sur mon PC ? (Conseils)";
        VitResultats.Visibility = Visibility.Visible;
    }

    private void HelpCard_Click2(object s, RoutedEventArgs e) => Systeme.Ouvrir(Liens.Aide);

    // ===== TRACES WINDOWS =====

    private void ChargerTraces()
    {
        // Reloads the list, so all earlier check marks are lost.
        traces = Traces.Lister();
        TracesListe.ItemsSource = traces;
    }

    private void TracesActualiser_Click(object s, RoutedEventArgs e) { ChargerTraces(); TracesStatus.Text = ""; }

    private async void TracesEffacer_Click(object s, RoutedEventArgs e)
    {
        if (!licence.Inclut(Formule.Essentiel)) return;            // Essentiel, Complet, Premium
        var sel = traces.Where(t => t.Selected).ToList();
        if (sel.Count == 0) { TracesStatus.Text = "Rien de coché."; return; }
        if (MessageBox.Show("Effacer ces traces ?\n\n• " + string.Join("\n• ", sel.Select(t => t.Nom))
            + "\n\nAucun de tes fichiers n'est supprimé, seulement les listes que Windows garde.",
            "Traces de Windows", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        int faits = 0;
        // The clipboard is cleared here on the UI thread, because the WPF clipboard needs an STA
        // thread and the pool threads used below are not.
        if (sel.Any(t => t.Id == "presse")) { try { Clipboard.Clear(); faits++; } catch { } }
        // Traces.Effacer returns a count for each trace; their sum is added to the clipboard
        // result.
        faits += await Task.Run(() => sel.Sum(t => Traces.Effacer(t)));
        // At least one trace is recorded even if nothing reported success.
        Journal.Ajouter(TypeGain.Traces, Math.Max(1, faits), 0);
        ChargerTraces();
        TracesStatus.Text = $"✔ C'est fait : {faits} trace{(faits > 1 ? "s" : "")} effacée{(faits > 1 ? "s" : "")}.";
        TracesStatus.Foreground = Vert;
    }

    // ===== LOGICIELS INUTILISÉS =====

    private void InuDuree_Changed(object s, SelectionChangedEventArgs e) => ChargerInutilises();
    private void InuActualiser_Click(object s, RoutedEventArgs e) => ChargerInutilises();

    private async void ChargerInutilises()
    {
        if (InuDuree.SelectedItem is not ComboBoxItem choix || choix.Tag is not string tag) return;
        // Each duration item's Tag holds a number of months as text; int.Parse throws if it is not
        // numeric.
        int mois = int.Parse(tag);
        InuStatus.Text = "Lecture du journal de lancement de Windows…";
        (List<LogicielOublie> trouves, bool journalActif) = await Task.Run(() => Inutilises.Chercher(mois));
        InuGrid.ItemsSource = trouves;
        // Sizes are in kilobytes and are multiplied by 1024 before formatting; for example 51,200
        // Ko becomes 52,428,800 bytes.
        long octets = trouves.Sum(x => x.Logiciel.TailleKo);
        InuStatus.Text = trouves.Count == 0
            ? "✔ Aucun logiciel oublié : tu te sers de tout ce qui est installé."
            : $"{trouves.Count} logiciel{(trouves.Count > 1 ? "s" : "")} pas ouvert{(trouves.Count > 1 ? "s" : "")} depuis au moins {choix.Content}"
              + (octets > 0 ? " · environ " + CleanItem.Fmt(octets * 1024) + " à récupérer" : "")
              + (journalActif ? "" : " · Journal de lancement de Windows désactivé : seuls les logiciels ouverts depuis le menu Démarrer sont pris en compte.");
    }

    private void InuDesinstaller_Click(object s, RoutedEventArgs e)
    {
        if (!licence.Inclut(Formule.Essentiel)) return;            // Essentiel, Complet, Premium
        if (InuGrid.SelectedItem is not LogicielOublie li) { InuStatus.Text = "Sélectionne d'abord un logiciel."; return; }
        if (MessageBox.Show($"Désinstaller « {li.Nom} » ?\n\nDernière ouverture : {li.Quand}.\nSon programme de désinstallation officiel va s'ouvrir : suis ses étapes.",
            "Logiciels inutilisés", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Only launches the program's own uninstaller. The gain is recorded when the launch
        // succeeds, not when removal finishes, which is why the user is told to refresh
        // afterwards.
        bool ok = Systeme.Desinstaller(li.Logiciel);
        if (ok) Journal.Ajouter(TypeGain.Desinstallation, 1, 0);
        InuStatus.Text = ok ? "Désinstallation de « " + li.Nom + " » lancée. Clique sur Actualiser quand elle est terminée."
                            : "Impossible de lancer la désinstallation : passe par Paramètres › Applications.";
    }
}
