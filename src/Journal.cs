/*
 * Keeps a JSON history of the user's actions in the shared licence folder and derives totals,
 * badges and a level from it. Ajouter reads the whole list, appends one entry, trims it to the
 * newest 2000 entries and rewrites the file. Lire hands back an empty list when the file is
 * missing or unreadable. Badges turns the history into twelve entries, and the number obtained can
 * be passed to Niveau.
 */
using System.IO;
using System.Text.Json;

namespace TalteLin;

public static class Journal
{
    /// <summary>
    /// Guards both reading and the read-modify-write in Ajouter within this process; Ajouter calls
    /// Lire while already holding it, which works because C# locks are reentrant.
    /// </summary>
    static readonly object Verrou = new();
    static string Fichier => Path.Combine(Licence.Dossier, "gains.json");

    public static List<Gain> Lire()
    {
        lock (Verrou)
        {
            try
            {
                return File.Exists(Fichier)
                    ? JsonSerializer.Deserialize<List<Gain>>(File.ReadAllText(Fichier)) ?? new()
                    : new();
            }
            catch { return new(); }
        }
    }

    public static void Ajouter(TypeGain type, int nombre = 1, long octets = 0)
    {
        // An entry with a count of zero but some bytes is still recorded; only when both are zero
        // or negative is nothing written.
        if (nombre <= 0 && octets <= 0) return;   // rien n'a été fait : pas de ligne fantôme
        lock (Verrou)
        {
            try
            {
                // If this throws, control jumps to the empty catch and the new entry is silently
                // dropped, rather than Lire's empty fallback being written over the file.
                if (File.Exists(Fichier)) File.OpenRead(Fichier).Dispose();   // illisible pour l'instant : on n'écrase pas l'historique
                var liste = Lire();
                liste.Add(new Gain { Date = DateTime.Now, Type = type, Nombre = nombre, Octets = octets });
                // With 2001 entries, Skip(1) drops the oldest and keeps the newest 2000.
                if (liste.Count > 2000) liste = liste.Skip(liste.Count - 2000).ToList();   // on garde les 2000 derniers
                Directory.CreateDirectory(Licence.Dossier);
                File.WriteAllText(Fichier, JsonSerializer.Serialize(liste));
            }
            catch { }
        }
    }

    public static int Nombre(List<Gain> l, TypeGain t) => l.Where(g => g.Type == t).Sum(g => g.Nombre);
    /// <summary>
    /// Only Doublons entries contribute their bytes here; every other kind of saving comes through
    /// Compteur.Total().
    /// </summary>
    public static long Octets(List<Gain> l) => Compteur.Total() + l.Where(g => g.Type == TypeGain.Doublons).Sum(g => g.Octets);

    /// <summary>
    /// Uses integer division on binary units, so 10 GiB gives 2 HD films at 4 GiB each, with the
    /// plural appearing from 8 GiB. 300 MiB gives 75 photos at 4 MiB each. Anything under 4 MiB
    /// gets the fallback sentence.
    /// </summary>
    public static string Equivalent(long o) =>
        o >= 4L * 1024 * 1024 * 1024 ? $"soit environ {o / (4L << 30)} film{(o >= 8L << 30 ? "s" : "")} en HD"
        : o >= 200L * 1024 * 1024    ? $"soit environ {o / (4L << 20):N0} photos de vacances"
        : o >= 4L << 20              ? $"soit environ {o / (4L << 20):N0} chanson{(o >= 8L << 20 ? "s" : "")}"
        : "chaque méga-octet compte";

    public static List<Badge> Badges(List<Gain> l)
    {
        var o = Octets(l);
        // A non-zero Compteur.Total() counts as one extra action, so the first badge can unlock
        // without any Nettoyage entry.
        int actions = Nombre(l, TypeGain.Nettoyage) + (Compteur.Total() > 0 ? 1 : 0);
        // Niveau's top threshold of 12 matches the twelve badges listed here.
        return new()
        {
            Creer("Premier ménage",        "Faire un premier nettoyage",                 "\uE74D", actions > 0,                                                 "Fais un nettoyage"),
            Creer("1 Go libéré",           "Libérer 1 Go au total",                      "\uEDA2", o >= 1L << 30,                                               CleanItem.Fmt(o) + " sur 1 Go"),
            Creer("10 Go libérés",         "Libérer 10 Go au total",                     "\uE8B7", o >= 10L << 30,                                              CleanItem.Fmt(o) + " sur 10 Go"),
            Creer("Démarrage allégé",      "Retirer un programme du démarrage",          "\uE7E8", Nombre(l, TypeGain.Demarrage) > 0,                           "Va dans Démarrage"),
            Creer("Filet de sécurité",     "Créer un point de restauration",             "\uE777", Nombre(l, TypeGain.PointRestauration) > 0,                   "Va dans Points de restauration"),
            Creer("Pilote d'essai",        "Tester la vitesse du disque",                "\uEC4A", Nombre(l, TypeGain.TestDisque) > 0,                          "Va dans Vitesse du disque"),
            Creer("Curieux",              "Découvrir ce qu'il y a dans ton PC",          "\uE7F4", Nombre(l, TypeGain.Infos) > 0,                               "Va dans Ma config"),
            Creer("Chasseur de doublons", "Supprimer des fichiers en double",            "\uE8C8", Nombre(l, TypeGain.Doublons) > 0,                            "Formule Essentiel"),
            Creer("Discret",              "Effacer les traces de Windows",               "\uE75C", Nombre(l, TypeGain.Traces) > 0,                              "Formule Essentiel"),
            Creer("Bouclier",             "Faire une analyse antivirus",                 "\uEA18", Nombre(l, TypeGain.Analyse) + Nombre(l, TypeGain.Menaces) > 0, "Formule Complet"),
            Creer("À jour",               "Mettre à jour un logiciel",                   "\uE895", Nombre(l, TypeGain.MisesAJour) > 0,                         "Formule Complet"),
            Creer("Sauveteur",            "Récupérer un fichier supprimé",              "\uE7A7", Nombre(l, TypeGain.Recuperation) > 0,                        "Formule Premium"),
        };
    }

    /// <summary>
    /// When the badge is obtained, the progress hint is replaced by "Débloqué".
    /// </summary>
    internal static Badge Creer(string t, string d, string g, bool ok, string prog = "") =>
        new() { Titre = t, Description = d, Glyphe = g, Obtenu = ok, Progression = ok ? "Débloqué" : prog };

    /// <summary>
    /// Thresholds are 2, 5, 9 and 12. For example, 7 badges gives "Bricoleur averti" with "Encore 2
    /// badges pour devenir Expert", and the "s" is dropped when only one badge remains.
    /// </summary>
    public static (string nom, string suivant) Niveau(int badges) =>
        badges >= 12 ? ("Maître du PC", "Tous les badges sont à toi. Chapeau !")
        : badges >= 9 ? ("Expert", $"Encore {12 - badges} badge{(12 - badges > 1 ? "s" : "")} pour devenir Maître du PC")
        : badges >= 5 ? ("Bricoleur averti", $"Encore {9 - badges} badge{(9 - badges > 1 ? "s" : "")} pour devenir Expert")
        : badges >= 2 ? ("Apprenti", $"Encore {5 - badges} badge{(5 - badges > 1 ? "s" : "")} pour devenir Bricoleur averti")
        : ("Débutant", $"Encore {2 - badges} badge{(2 - badges > 1 ? "s" : "")} pour devenir Apprenti");
}
