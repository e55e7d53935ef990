/*
 * Holds the window's fixed data and the file-recovery search. The tip list, the protected process
 * names, the menu entries and the colour brushes are static and built once, shared by all
 * instances. The date and ranking helpers are internal static and pure. RecBtn_Click checks the
 * Premium formula and reads the chosen drive, file types and places to search. It then runs up to
 * three searches in order, each on a background task, and merges their results. Finally it sorts
 * them with RangChances, stores them in recTous, restores the controls and writes a summary.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalteLin;

/// <summary>
/// TalteLin - Nettoyage et optimisation du PC.
/// Nettoie les fichiers temporaires, vide la corbeille, analyse les logiciels
/// installes, et detecte les programmes inutiles a retirer pour gagner en
/// vitesse.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Eighteen tips, one string each, in display wording. Nothing here fixes the order in which
    /// they are shown.
    /// </summary>
    private static readonly string[] Astuces = new[]
    {
        // 18 astuces Windows simples et utiles.
        "« Redémarrer » vaut mieux qu'« Arrêter » : avec le démarrage rapide, « Arrêter » garde une partie de Windows en veille. Un vrai redémarrage remet tout à zéro et termine les mises à jour.",
        "Un SSD est 5 à 50 fois plus rapide qu'un disque dur classique : c'est l'amélioration qui change le plus la vie d'un vieux PC. Teste ton disque dans « Vitesse du disque ».",
        "Garde au moins 15 % d'espace libre sur le disque C: : Windows en a besoin pour ses mises à jour et pour sa mémoire de secours.",
        "Chaque onglet ouvert dans le navigateur occupe de la mémoire vive (RAM). Trente onglets, c'est souvent plus de 3 Go.",
        "Windows + V affiche l'historique du presse-papiers : tout ce que tu as copié récemment, prêt à être recollé.",
        "Windows + Maj + S fait une capture d'une partie de l'écran, prête à coller dans un e-mail.",
        "Ctrl + Maj + Échap ouvre directement le Gestionnaire des tâches, sans passer par Ctrl + Alt + Suppr.",
        "Microsoft Defender, intégré à Windows, suffit pour la plupart des particuliers : pas besoin d'un antivirus payant en plus.",
        "Un SMS qui parle de colis, d'amende ou de compte bloqué, avec un lien : c'est presque toujours une arnaque. Ne clique pas.",
        "La poussière fait chauffer un PC, qui ralentit pour se protéger. Une fois par an, PC éteint, un coup de bombe d'air sec sur les grilles.",
        "Un point de restauration ne touche pas à tes documents : il garde seulement les réglages de Windows et des logiciels.",
        "Windows + L verrouille le PC en une seconde quand tu t'absentes.",
        "Les logiciels « gratuits » téléchargés ailleurs que sur le site officiel arrivent souvent avec des passagers clandestins : barres d'outils, pubs, faux antivirus.",
        "Windows + . (point) ouvre le panneau des émojis et des symboles, dans n'importe quel logiciel.",
        "Une batterie de portable préfère rester entre 20 et 80 % : inutile de la vider complètement avant de la recharger.",
        "Ctrl + Maj + T rouvre le dernier onglet fermé par erreur dans ton navigateur.",
        "Un mot de passe long vaut mieux qu'un mot de passe compliqué : trois mots au hasard, c'est plus solide et plus facile à retenir.",
        "Un fichier supprimé n'est pas tout de suite effacé : moins tu utilises le PC ensuite, plus tu as de chances de le récupérer.",
    };

    /// <summary>Processus de Windows (et TalteLin lui-même) à ne jamais arrêter.</summary>
    private static readonly string[] Protected = new[]
    {
        "explorer",
        "svchost",
        "system",
        "csrss",
        "winlogon",
        "lsass",
        "services",
        "dwm",
        "smss",
        "wininit",
        "TalteLin",
        "fontdrvhost",
        "MsMpEng",
        "Idle",
        "Registry",
        "MemCompression",
    };

    /// <summary>
    /// Les fonctions de TalteLin, dans l'ordre du menu : la page, le nom, le
    /// pictogramme, la formule demandée et, pour les fonctions payantes, la
    /// présentation et ses points.
    /// </summary>
    private static readonly Fonction[] Fonctions = new[]
    {
        new Fonction("PAccueil", "Accueil", "\uE80F", Formule.Gratuit),
        new Fonction("PGains", "Mes gains", "\uE9D2", Formule.Gratuit),
        new Fonction("PNettoyage", "Nettoyage", "\uE74D", Formule.Gratuit),
        new Fonction("PDemarrage", "Démarrage", "\uE7E8", Formule.Gratuit),
        new Fonction("PProcs", "Programmes lourds", "\uE9D9", Formule.Gratuit),
        new Fonction("PRestau", "Points de restauration", "\uE777", Formule.Gratuit),
        new Fonction("PInfos", "Ma config", "\uE7F4", Formule.Gratuit),
        new Fonction("PVitesse", "Vitesse du disque", "\uEC4A", Formule.Gratuit),
        new Fonction("PWin11", "Windows 11", "\uE7F4", Formule.Gratuit),
        new Fonction("POptim", "Optimisation 1 clic", "\uE945", Formule.Essentiel,
            "Un seul bouton pour tout nettoyer. Tu vois exactement ce qui sera fait avant de confirmer.",
            "Tout le nettoyage d'un coup, sans rien cocher",
            "En plus : corbeille, Firefox, caches DirectX et des cartes graphiques",
            "L'espace libre affiché avant et après"),
        new Fonction("PLogiciels", "Logiciels installés", "\uE71D", Formule.Essentiel,
            "Retrouve tous les logiciels installés, même ceux arrivés sans que tu le saches, et désinstalle-les proprement.",
            "Liste complète avec taille et date d'installation",
            "Repère les logiciels souvent classés indésirables",
            "Désinstallation par le programme officiel de chaque logiciel"),
        new Fonction("PDisque", "Espace disque", "\uEDA2", Formule.Essentiel,
            "Vois en un coup d'œil ce qui remplit ton disque, et fais de la place sans risque.",
            "Espace libre de chaque disque",
            "Dossiers et fichiers les plus lourds",
            "Suppression vers la corbeille : toujours récupérable"),
        new Fonction("PDoublons", "Fichiers en double", "\uE8C8", Formule.Essentiel,
            "Retrouve les photos, vidéos et documents copiés plusieurs fois, et récupère la place qu'ils prennent.",
            "Comparaison du contenu exact, pas seulement du nom",
            "Le plus ancien exemplaire est toujours gardé",
            "Suppression vers la corbeille : toujours récupérable"),
        new Fonction("PRaccourcis", "Raccourcis cassés", "\uE71B", Formule.Essentiel,
            "Fais le ménage dans les icônes du Bureau et du menu Démarrer qui ne mènent plus nulle part.",
            "Bureau et menu Démarrer analysés",
            "Ignore les disques réseau et les clés USB débranchées",
            "Suppression vers la corbeille : toujours récupérable"),
        new Fonction("PDefrag", "Optimiser les disques", "\uEDA2", Formule.Essentiel,
            "La bonne méthode pour chaque disque, et une vérification des erreurs sans redémarrer.",
            "TRIM pour les SSD, défragmentation pour les disques durs",
            "Recherche d'erreurs sur le disque, sans rien modifier",
            "Avec l'outil officiel de Windows"),
        new Fonction("PInutilises", "Logiciels inutilisés", "\uE71D", Formule.Essentiel,
            "Repère les logiciels que tu n'as pas ouverts depuis des mois, et récupère la place qu'ils prennent.",
            "Date de dernière ouverture lue dans le journal de Windows",
            "Pilotes et composants de Windows ignorés : aucun risque",
            "Désinstallation par le programme officiel de chaque logiciel"),
        new Fonction("PTraces", "Traces de Windows", "\uE75C", Formule.Essentiel,
            "Efface ce que Windows retient de ce que tu ouvres, tapes et copies. Idéal sur un PC partagé ou avant de le prêter.",
            "Documents récents, recherches, commandes tapées",
            "Presse-papiers et mémoire des adresses de sites",
            "Jamais l'historique de navigation, les cookies ni les mots de passe"),
        new Fonction("PSecurite", "Sécurité", "\uEA18", Formule.Complet,
            "Vérifie en quelques secondes que ton PC est vraiment protégé.",
            "Antivirus, protection en temps réel et dernière analyse",
            "Pare-feu, contrôle de compte et mises à jour de Windows",
            "Signes de logiciels publicitaires : proxy et fichier hosts détournés",
            "Analyse antivirus rapide en un clic"),
        new Fonction("PAntivirus", "Antivirus et pubs", "\uEBE8", Formule.Complet,
            "Débarrasse ton PC des virus et des logiciels publicitaires, sans installer un antivirus de plus.",
            "Analyse rapide, complète ou d'une clé USB par Microsoft Defender",
            "Logiciels publicitaires, programmes cachés au démarrage, navigateurs détournés",
            "Quarantaine : tout est réversible en un clic"),
        new Fonction("PSante", "Santé du PC", "\uE95E", Formule.Complet,
            "Repère une panne avant qu'elle n'arrive, et comprends d'où viennent les plantages.",
            "Santé, température et usure des disques",
            "Mémoire, écrans bleus et programmes qui plantent",
            "Durée réelle du démarrage de Windows",
            "Usure de la batterie des portables"),
        new Fonction("PEntretien", "Entretien automatique", "\uE823", Formule.Complet,
            "TalteLin nettoie ton PC chaque semaine, tout seul, même quand il est fermé.",
            "Fichiers temporaires, rapports d'erreurs et caches graphiques",
            "Le jour de ton choix, rattrapé au démarrage si le PC était éteint",
            "Ne touche jamais à tes fichiers personnels"),
        new Fonction("PMaj", "Mises à jour logiciels", "\uE895", Formule.Complet,
            "Les vieilles versions gardent des failles de sécurité. Mets tous tes logiciels à jour en un clic.",
            "Liste des logiciels qui ont une version plus récente",
            "Mises à jour officielles des éditeurs, via l'outil de Microsoft",
            "Point de restauration créé avant, au cas où"),
        new Fonction("PTurbo", "Mode Turbo", "\uE945", Formule.Complet,
            "Toute la puissance du PC pour un jeu, un montage ou un vieux PC à bout de souffle.",
            "Pause des services Windows qui tournent pour rien",
            "Mode d'alimentation « Performances élevées »",
            "Un clic remet tout comme avant"),
        new Fonction("PEco", "Mode Économie", "\uE83F", Formule.Complet,
            "Ton portable tient plus longtemps sur batterie, chauffe moins et fait moins de bruit.",
            "Mode d'alimentation « Économie d'énergie »",
            "Économiseur de batterie de Windows dès que tu débranches",
            "Luminosité réduite, et un clic remet tout comme avant"),
        new Fonction("PExtensions", "Extensions", "\uEA86", Formule.Complet,
            "Repère les extensions qui affichent des pubs, espionnent ta navigation ou changent ton moteur de recherche.",
            "Chrome, Edge, Brave, Opera et Firefox, tous profils",
            "Ce que chaque extension peut faire, expliqué simplement",
            "Rien n'est modifié sans toi : un clic ouvre la page pour la retirer"),
        new Fonction("PAlertes", "Alertes", "\uEA8F", Formule.Complet,
            "TalteLin veille près de l'horloge et te prévient quand il faut agir, sans te déranger le reste du temps.",
            "Disque presque plein, mémoire RAM saturée",
            "Antivirus coupé ou menace active",
            "Lancement discret à l'ouverture de session, si tu le veux"),
        new Fonction("PConseils", "Conseils d'amélioration", "\uE82F", Formule.Premium,
            "Sache exactement quoi améliorer pour que ton PC aille plus vite, sans acheter n'importe quoi.",
            "SSD, mémoire : ce qui fera vraiment la différence sur ton PC",
            "Emplacements libres, type de mémoire et maximum supporté",
            "Compatibilité Windows 11 et usure de la batterie",
            "Assistance prioritaire avec un technicien"),
        new Fonction("PBroyeur", "Broyeur de fichiers", "\uE74D", Formule.Premium,
            "Avant de vendre ou donner ton PC, ou pour un document sensible : efface pour de bon, sans retour possible.",
            "Fichier recouvert de données aléatoires, puis effacé",
            "Aucun logiciel de récupération ne le retrouve sur un disque dur",
            "Dossiers de Windows et des programmes protégés"),
        new Fonction("PRecup", "Récupérer des fichiers", "\uE7A7", Formule.Premium,
            "Une photo ou un document supprimé par erreur, même après avoir vidé la corbeille ? TalteLin part à sa recherche.",
            "Corbeille, copies gardées par Windows et analyse directe du disque",
            "Les chances de réussite indiquées pour chaque fichier",
            "Rien n'est écrit sur le disque analysé : tes chances sont préservées"),
    };

    /// <summary>
    /// The licence page is kept outside Fonctions with the free formula, so any code that walks
    /// Fonctions will not see it and must handle it separately.
    /// </summary>
    private static readonly Fonction PageLicence = new("PLicence", "Ma licence", "\uE8D7", Formule.Gratuit);

    /// <summary>
    /// Shared brushes built once from hex colour strings through Pinceau. Because they are static,
    /// every control using one of them receives the same instance.
    /// </summary>
    private static readonly Brush Or = Pinceau("#E3B341");
    private static readonly Brush Vert = Pinceau("#3DDC97");
    private static readonly Brush Orange = Pinceau("#FF9F43");
    private static readonly Brush Rouge = Pinceau("#FF6B6B");
    private static readonly Brush Gris = Pinceau("#93A3BF");
    private static readonly Brush GrisFonce = Pinceau("#64748F");
    private static readonly Brush Nuit = Pinceau("#060A13");
    private static readonly Brush Clair = Pinceau("#C9D4E5");

    /// <summary>
    /// Starts with Sunday so that the names line up with the DayOfWeek enum, where Sunday is 0; for
    /// example, NomsJours[(int)DayOfWeek.Monday] gives "lundi".
    /// </summary>
    private static readonly string[] NomsJours = { "dimanche", "lundi", "mardi", "mercredi", "jeudi", "vendredi", "samedi" };

    /// <summary>Une date, ou « jamais » pour une date vide ou antérieure à 2001.</summary>
    internal static string DateOuJamais(DateTime? d) =>
        d is { } date && date.Year > 2000 ? date.ToString("dd/MM/yyyy") : "jamais";

    /// <summary>
    /// Rang d'un fichier retrouvé selon ses chances de réussite : 0 pour la
    /// corbeille et les copies de Windows, puis 1, 2 et 3 du meilleur au moins bon.
    /// </summary>
    internal static int RangChances(Recuperable r) =>
        r.Source == "Corbeille" || r.Source.StartsWith("Copie") ? 0 :
        r.Chances == "Excellentes" || r.Chances == "Bonnes" ? 1 :
        r.Chances.StartsWith("Possibles") ? 2 : 3;

    /// <summary>
    /// Recherche des fichiers supprimés : corbeille, copies gardées par Windows
    /// et analyse directe du disque, selon les cases cochées.
    /// </summary>
    private async void RecBtn_Click(object sender, RoutedEventArgs e)
    {
        // Without the Premium formula the click does nothing, with no message and no change to the
        // controls.
        if (!licence.Inclut(Formule.Premium)) return;

        // Uses the Tag of the selected drive item. If nothing is selected or the Tag is not a
        // string, the search falls back to "C:\\".
        string lecteur = (RecLecteur.SelectedItem as ComboBoxItem)?.Tag as string ?? "C:\\";
        // The same extension filter is passed to all three searches, so they share one set of
        // criteria.
        var ext = RecExtensions();
        // IsChecked is a nullable bool; comparing it with true treats an indeterminate box as
        // unchecked.
        bool corbeille = RecCorbeille.IsChecked == true;
        bool copies = RecCopies.IsChecked == true;
        bool disque = RecDisque.IsChecked == true;
        // All three places unchecked means there is nothing to run. The method returns here,
        // before any control is disabled or shown, so the form stays usable.
        if (!corbeille && !copies && !disque)
        {
            RecStatus.Text = "Coche au moins un endroit où chercher.";
            return;
        }

        // The button is disabled until the end so that a second click cannot start a parallel
        // search that would overwrite recStop and recTous.
        RecBtn.IsEnabled = false;
        RecStop.Visibility = Visibility.Visible;
        RecBarre.Visibility = Visibility.Visible;
        // The bar is reset because a previous run may have left it at its last value.
        RecBarre.Value = 0;
        // Each search gets a fresh source, and the token taken from it is what the later steps
        // test and receive.
        recStop = new CancellationTokenSource();
        CancellationToken tok = recStop.Token;
        var trouves = new List<Recuperable>();

        try
        {
            // The recycle-bin search gets no token, so it cannot be interrupted. Cancellation is
            // checked only before the next two steps and inside the calls that receive tok.
            if (corbeille)
            {
                RecStatus.Text = "Recherche dans la corbeille…";
                trouves.AddRange(await Task.Run(() => Recuperation.Corbeille(ext)));
            }
            if (copies && !tok.IsCancellationRequested)
            {
                RecStatus.Text = "Recherche dans les copies gardées par Windows…";
                // For a drive starting with C (case-insensitive), the copies search covers the
                // user's profile folder rather than the whole drive. Any other drive, such as
                // "D:\\", is searched from the drive path itself.
                string dossier = lecteur.StartsWith("C", StringComparison.OrdinalIgnoreCase)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                    : lecteur;
                trouves.AddRange(await Task.Run(() => Recuperation.CopiesWindows(dossier, ext, tok)));
            }
            if (disque && !tok.IsCancellationRequested)
            {
                RecStatus.Text = "Analyse approfondie du disque…";
                // The SSD check runs off the UI thread, and its result is only passed on to the
                // deep scan.
                bool ssd = await Task.Run(() => EstSsd(lecteur));
                // Progress is created here on the UI thread, so its callback runs there and may
                // update the bar and text directly. The "0" format rounds to a whole percent, so
                // 42.6 shows as "43 %".
                var prog = new Progress<double>(p =>
                {
                    RecBarre.Value = p;
                    RecStatus.Text = $"Analyse approfondie du disque… {p:0} %";
                });
                // Each await returns to the UI thread, so the results are added to trouves one
                // step at a time with no locking needed.
                trouves.AddRange(await Task.Run(() => Recuperation.Approfondie(lecteur, ext, ssd, prog, tok)));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (UnauthorizedAccessException)
        {
            MessageBox.Show("Windows a refusé l'accès direct au disque.", "Récupération");
        }
        catch (Exception ex)
        {
            MessageBox.Show("L'analyse s'est arrêtée : " + ex.Message, "Récupération");
        }

        // Files are sorted by rank first (0 first) and then newest first within a rank. For
        // example, a recycle-bin file ranks ahead of a "Bonnes" file found by the disk scan,
        // whatever their dates.
        recTous = trouves.OrderBy(RangChances).ThenByDescending(r => r.Date).ToList();
        // Every exception is caught above, so these lines run after success, cancellation or error
        // alike, restoring the button and hiding the stop button and bar.
        RecBtn.IsEnabled = true;
        RecStop.Visibility = Visibility.Collapsed;
        RecBarre.Visibility = Visibility.Collapsed;
        AfficherRecup();

        // Counts ranks 0 and 1 together, so recycle-bin and Windows copies count as good chances
        // alongside "Excellentes" and "Bonnes".
        int bonnes = recTous.Count(r => RangChances(r) <= 1);
        int n = recTous.Count;
        // A cancelled search reports its count even when it is zero. Otherwise the plural suffixes
        // follow n: 1 gives "1 fichier trouvé" and 3 gives "3 fichiers trouvés". Zero results
        // suggest widening the file-type filter.
        RecStatus.Text = tok.IsCancellationRequested
            ? $"Recherche arrêtée : {n} fichier(s) trouvé(s)."
            : n != 0
                ? $"{n} fichier{(n > 1 ? "s" : "")} trouvé{(n > 1 ? "s" : "")}, dont {bonnes} avec de bonnes chances. Coche ceux que tu veux, puis Récupérer."
                : "Aucun fichier supprimé trouvé avec ces critères. Essaie « Tous les fichiers ».";
    }
}
