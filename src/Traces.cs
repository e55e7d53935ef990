/*
 * Lists activity traces (recent-file shortcuts, taskbar jump lists, Run and Explorer typed
 * history, clipboard, DNS cache) and deletes the ones the user picks. Lister builds the Trace
 * entries and computes each Detail at call time, with Compter for folders and CompterValeurs for
 * registry keys. Effacer switches on the same string Id to call Vider, ViderCle or the DNS flush,
 * and adds up what was removed. Errors from the filesystem, the registry or the DNS call are
 * caught and turned into "?" or a smaller count rather than thrown.
 */
using System.IO;
using Microsoft.Win32;

namespace TalteLin;

/// <summary>
/// « Efface tes traces » : fait maison, pour lever notre seule faiblesse face à un outil
/// comme CCleaner — qui efface aussi la liste « Récents » de l'Explorateur et les commandes
/// tapées dans Exécuter.
///
/// Deux principes, dans l'esprit du reste du projet (« Fort, pas bourrin ») :
/// — chaque élément est listé avec ce qu'il est exactement ; tu choisis ce qui part ;
/// — jamais un fichier utilisé par Windows : on supprime ce qu'il recrée tout seul (journal
///   des sauts, historique), pas la base d'un navigateur enregistré pendant qu'il tourne.
/// </summary>
public static class Traces
{
    /// <summary>
    /// Path under HKCU. The trailing backslash lets a subkey name be appended directly, as in
    /// Explorer + "RunMRU".
    /// </summary>
    private const string Explorer = @"Software\Microsoft\Windows\CurrentVersion\Explorer\";

    /// <summary>
    /// Native call into the Windows DNS client. Its bool result is what Effacer counts as one item.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dnsapi.dll")]
    private static extern bool DnsFlushResolverCache();

    private static string Recents => Environment.GetFolderPath(Environment.SpecialFolder.Recent);

    /// <summary>
    /// Selected is the default choice shown to the user. "sauts" starts unchecked because clearing
    /// jump lists also removes pinned items.
    /// </summary>
    public static List<Trace> Lister() =>
    [
        new Trace
        {
            Id = "recents", Nom = "Documents ouverts récemment", Selected = true,
            Detail = Compter(Recents, "*.lnk"),
            Explication = "La liste « Récents » de l'Explorateur et de l'Accueil : chaque fichier ouvert y laisse une trace. Tes fichiers eux-mêmes ne sont pas touchés.",
        },
        new Trace
        {
            Id = "sauts", Nom = "Listes de la barre des tâches", Selected = false,
            Detail = Compter(Path.Combine(Recents, "AutomaticDestinations"), "*") + " · " +
                     Compter(Path.Combine(Recents, "CustomDestinations"), "*"),
            Explication = "Le menu qui s'ouvre d'un clic droit sur une icône de la barre des tâches (Word, Explorateur…) avec tes derniers fichiers.",
            Attention = "Efface aussi les éléments que tu as épinglés dans ces menus.",
        },
        new Trace
        {
            Id = "executer", Nom = "Commandes tapées dans « Exécuter »", Selected = true,
            Detail = CompterValeurs(Explorer + @"RunMRU"),
            Explication = "La fenêtre Windows + R se souvient de tout ce que tu y as tapé.",
        },
        new Trace
        {
            Id = "recherches", Nom = "Recherches dans l'Explorateur", Selected = true,
            Detail = CompterValeurs(Explorer + @"WordWheelQuery") + " · " + CompterValeurs(Explorer + @"TypedPaths"),
            Explication = "Ce que tu as cherché ou tapé dans la barre d'adresse de l'Explorateur de fichiers.",
        },
        new Trace
        {
            Id = "presse", Nom = "Presse-papiers", Selected = true,
            Detail = "le dernier élément copié",
            Explication = "Ce que tu as copié (Ctrl+C) reste en mémoire : un mot de passe copié, par exemple. Pour l'historique complet, appuie sur Windows + V puis « Effacer tout ».",
        },
        new Trace
        {
            Id = "dns", Nom = "Mémoire des adresses de sites (cache DNS)", Selected = true,
            Detail = "vidée sans risque",
            Explication = "Windows retient l'adresse des sites visités pour aller plus vite. La vider règle aussi des sites qui « ne chargent plus » après un changement de box.",
        },
    ];

    private static string Compter(string dossier, string motif)
    {
        try
        {
            // A missing folder counts as 0 and shows "vide". Any enumeration error shows "?"
            // instead.
            var n = Directory.Exists(dossier) ? Directory.EnumerateFiles(dossier, motif).Count() : 0;
            return n == 0 ? "vide" : $"{n} élément{(n > 1 ? "s" : "")}";
        }
        catch { return "?"; }
    }

    private static string CompterValeurs(string cle)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(cle);
            // MRUList and MRUListEx only record ordering, and "" is the default value, so none of
            // them is an entry. For example, values a, b and MRUList give "2 éléments".
            var n = k == null ? 0 : k.GetValueNames().Count(v => v != "MRUList" && v != "MRUListEx" && v != "");
            return n == 0 ? "vide" : $"{n} élément{(n > 1 ? "s" : "")}";
        }
        catch { return "?"; }
    }

    /// <summary>Exécute un nettoyage ; renvoie le nombre d'éléments supprimés.</summary>
    public static int Effacer(Trace t)
    {
        int fait = 0;
        // An Id with no case here deletes nothing and returns 0.
        switch (t.Id)
        {
            case "recents":
                fait += Vider(Recents, "*.lnk");
                break;
            case "sauts":
                fait += Vider(Path.Combine(Recents, "AutomaticDestinations"), "*");
                fait += Vider(Path.Combine(Recents, "CustomDestinations"), "*");
                break;
            case "executer":
                fait += ViderCle(Explorer + @"RunMRU");
                break;
            case "recherches":
                fait += ViderCle(Explorer + @"WordWheelQuery");
                fait += ViderCle(Explorer + @"TypedPaths");
                break;
            case "dns":
                // Counts as one item only when the flush reports success. An exception from the
                // native call is swallowed.
                try { if (DnsFlushResolverCache()) fait++; } catch { }
                break;
        }
        return fait;
    }

    private static int Vider(string dossier, string motif)
    {
        int fait = 0;
        try
        {
            if (!Directory.Exists(dossier)) return 0;
            // ToList takes a snapshot before any deletion, so deleting files does not disturb the
            // enumeration. Each file is deleted on its own, so a locked file is skipped while the
            // rest still go.
            foreach (var f in Directory.EnumerateFiles(dossier, motif).ToList())
            {
                try { File.Delete(f); fait++; } catch { /* utilisé : Windows le recrée */ }
            }
        }
        catch { }
        return fait;
    }

    private static int ViderCle(string cle)
    {
        int fait = 0;
        try
        {
            // The key is opened writable so values and subkeys can be deleted. A missing key
            // returns 0.
            using var k = Registry.CurrentUser.OpenSubKey(cle, true);
            if (k == null) return 0;
            foreach (var v in k.GetValueNames())
            {
                // The ordering values are deleted along with the entries but are not counted, so
                // the total lines up with what CompterValeurs showed.
                try { k.DeleteValue(v); if (v != "MRUList" && v != "MRUListEx") fait++; } catch { }
            }
            // Each subkey is removed with its whole subtree and counts as one item.
            foreach (var sous in k.GetSubKeyNames())
            {
                try { k.DeleteSubKeyTree(sous); fait++; } catch { }
            }
        }
        catch { }
        return fait;
    }
}
