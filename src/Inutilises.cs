using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TalteLin;

/// <summary>Un logiciel installé qu'on n'ouvre plus, ligne de l'écran Logiciels inutilisés.</summary>
public class LogicielOublie
{
    public Logiciel Logiciel { get; set; } = null!;
    public string Nom => Logiciel.Nom;
    public DateTime? Derniere { get; set; }
    public string Quand => MainWindow.DateOuJamais(Derniere);
}

/// <summary>
/// Repère les logiciels qu'on n'a pas ouverts depuis des mois. La date de dernière
/// ouverture vient de ce que Windows note déjà : le journal de lancement (Prefetch,
/// un fichier par programme réécrit à chaque démarrage) et les lancements depuis le
/// menu Démarrer ou l'Explorateur (UserAssist). Pilotes et composants de Windows
/// sont laissés de côté.
/// </summary>
public static class Inutilises
{
    // Les noms de programme du Prefetch sont coupés à 29 caractères
    private const int LongueurPrefetch = 29;

    // Pilotes, moteurs d'exécution et mises à jour : on n'y touche pas
    private static readonly Regex Pilotes = new(
        @"\b(Drivers?|Pilotes?|Intel|Realtek|NVIDIA|AMD|Synaptics|Redistributable|Runtime|Update for)\b",
        RegexOptions.IgnoreCase);
    private static readonly string[] ComposantsMicrosoft = { "Visual C++", ".NET", "Windows", "Edge", "Update" };

    /// <summary>
    /// Logiciels pas ouverts depuis <paramref name="mois"/> mois (ou jamais), les plus
    /// gros d'abord ; journalActif dit si le journal de lancement de Windows a pu être lu.
    /// </summary>
    public static (List<LogicielOublie> trouves, bool journalActif) Chercher(int mois)
    {
        var limite = DateTime.Now.AddMonths(-mois);
        var derniers = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        // Only a readable Prefetch folder sets journalActif. Garder keeps the later date, so the
        // order of the two reads does not change the result.
        bool journalActif = LirePrefetch(derniers);
        LireUserAssist(derniers);

        // Depth 4 limits the scan cost on large install folders; folders that cannot be read are
        // skipped rather than failing the scan.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            MaxRecursionDepth = 4,
        };
        var trouves = new List<LogicielOublie>();
        List<Logiciel> logiciels;
        // If the installed list cannot be read, the result is an empty list with the journal flag
        // still set.
        try { logiciels = Systeme.LogicielsInstalles(); }
        catch { return (trouves, journalActif); }

        foreach (var l in logiciels)
        {
            // A program installed after the limit is too recent to be judged forgotten.
            if (string.IsNullOrEmpty(l.Dossier) || l.Date > limite || DeWindows(l)) continue;
            DateTime? derniere = null;
            try
            {
                if (!Directory.Exists(l.Dossier)) continue;
                // Le plus récent lancement d'un de ses programmes
                foreach (var exe in Directory.EnumerateFiles(l.Dossier, "*.exe", options))
                {
                    // While derniere is null, the comparison is false, so the first date found is
                    // taken; after that, only a later date replaces it.
                    if (derniers.TryGetValue(Cle(Path.GetFileName(exe)), out var d) && !(derniere >= d))
                        derniere = d;
                }
            }
            catch { continue; }
            // Programs never seen in either log count as unused.
            if (derniere == null || derniere < limite)
                trouves.Add(new LogicielOublie { Logiciel = l, Derniere = derniere });
        }
        // Largest first, since those free the most space.
        return (trouves.OrderByDescending(x => x.Logiciel.TailleKo).ToList(), journalActif);
    }

    /// <summary>Pilote ou composant de Windows, d'après son nom et son éditeur.</summary>
    private static bool DeWindows(Logiciel l) =>
        Pilotes.IsMatch(l.Nom) || Pilotes.IsMatch(l.Editeur ?? "") ||
        ((l.Editeur ?? "").Contains("Microsoft Corporation", StringComparison.OrdinalIgnoreCase) &&
         ComposantsMicrosoft.Any(m => l.Nom.Contains(m, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Journal de lancement : "CHROME.EXE-1A2B3C4D.pf", réécrit à chaque démarrage du
    /// programme. Faux si le Prefetch est désactivé ou illisible.
    /// </summary>
    private static bool LirePrefetch(Dictionary<string, DateTime> derniers)
    {
        bool lu = false;
        try
        {
            var dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");
            foreach (var pf in new DirectoryInfo(dossier).EnumerateFiles("*.pf"))
            {
                // Set as soon as one .pf file is listed; an empty folder counts as "not readable".
                lu = true;
                int tiret = pf.Name.LastIndexOf('-');   // le nom du programme peut lui-même contenir un tiret
                // "CHROME.EXE-1A2B3C4D.pf" gives "CHROME.EXE"; a name with no dash after its first
                // character is ignored.
                if (tiret > 0) Garder(derniers, pf.Name[..tiret], pf.LastWriteTime);
            }
        }
        catch { }
        return lu;
    }

    /// <summary>
    /// Lancements notés par Windows pour l'utilisateur (menu Démarrer, Explorateur) :
    /// noms en ROT13, et dans les 72 octets de données, la date du dernier lancement
    /// (FILETIME aux octets 60 à 67, 0 = jamais).
    /// </summary>
    private static void LireUserAssist(Dictionary<string, DateTime> derniers)
    {
        try
        {
            using var racine = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist");
            if (racine == null) return;
            foreach (var guid in racine.GetSubKeyNames())
            {
                try
                {
                    using var k = racine.OpenSubKey(guid + @"\Count");
                    if (k == null) continue;
                    foreach (var nom in k.GetValueNames())
                    {
                        // Le chemin peut commencer par un dossier connu ({6D809377-…}\…) : seul le nom du programme compte
                        var chemin = Rot13(nom);
                        if (!chemin.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                        // Fewer than 68 bytes cannot hold the date at bytes 60 to 67.
                        if (k.GetValue(nom) is not byte[] { Length: >= 68 } donnees) continue;
                        long ft = BitConverter.ToInt64(donnees, 60);
                        // Keeps what follows the last backslash; with no backslash, LastIndexOf
                        // returns -1 and the whole name is kept.
                        if (ft > 0) Garder(derniers, chemin[(chemin.LastIndexOf('\\') + 1)..], DateTime.FromFileTime(ft));
                    }
                }
                catch { }
            }
        }
        catch { }   // pas de registre (autre système que Windows)
    }

    private static void Garder(Dictionary<string, DateTime> derniers, string exe, DateTime quand)
    {
        var cle = Cle(exe);
        // Per program, only the latest launch across both sources is kept.
        if (!derniers.TryGetValue(cle, out var d) || d < quand) derniers[cle] = quand;
    }

    /// <summary>
    /// Both sides go through this truncation, so a long executable name matches its Prefetch entry
    /// cut at 29 characters; the dictionary ignores case.
    /// </summary>
    private static string Cle(string exe) => exe.Length > LongueurPrefetch ? exe[..LongueurPrefetch] : exe;

    /// <summary>ROT13 : seules les lettres tournent.</summary>
    private static string Rot13(string s) => string.Concat(s.Select(c =>
        c is >= 'a' and <= 'z' ? (char)('a' + (c - 'a' + 13) % 26) :
        c is >= 'A' and <= 'Z' ? (char)('A' + (c - 'A' + 13) % 26) : c));
}
