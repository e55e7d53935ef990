using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace TalteLin;

/// <summary>
/// La quarantaine TalteLin : on sort du démarrage ce qu'on juge dangereux, on n'efface pas.
///
/// Ce que TalteLin ne se contente pas d'éteindre, il le range dans un dossier dédié avec tout
/// ce qu'il faut pour tout remettre d'un clic : l'entrée de démarrage (ruche, clé, valeur et
/// son contenu exact), le fichier visé, et une fiche qui dit ce qu'il faut recréer.
///
/// Pourquoi ce n'est pas « supprimer » : effacer à l'aveugle en fait trop, et il arrive de
/// viser à côté (faux positif). La quarantaine rend l'opération réversible : dans le pire des
/// cas l'utilisateur retrouve son bien.
/// </summary>
public static class Quarantaine
{
    /// <summary>
    /// Fixed names inside every quarantine folder. Lister and Restaurer look for exactly these, so
    /// renaming one strands the items already quarantined.
    /// </summary>
    private const string Fiche = "element.json";
    private const string Exe = "fichier.quarantaine";
    private const string Lnk = "raccourci.quarantaine";
    private const string Xml = "tache.xml";
    private const string Reg = "reglages.reg";

    public static string Racine => Path.Combine(Licence.Dossier, "Quarantaine");

    /// <summary>
    /// Any value other than "HKLM" maps to the current user's hive, not only "HKCU".
    /// </summary>
    private static RegistryKey Hive(string r) => r == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;

    /// <summary>
    /// Returns null on success, otherwise the error message for the user. The fiche is written
    /// last, so only a complete quarantine is ever listed.
    /// </summary>
    public static string? Isoler(Suspect s)
    {
        // Timestamp plus six GUID characters keeps two items isolated in the same second apart.
        // The sortable "yyyyMMdd-HHmmss" prefix is also what Lister orders by.
        var dossier = Path.Combine(Racine,
            $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}");
        Directory.CreateDirectory(dossier);

        try
        {
            switch (s.Genre)
            {
                case Genre.Demarrage:
                    // Only the value is removed. Its data travels in the fiche as Donnee, which is
                    // what Restaurer writes back. A missing key gives null and nothing happens.
                    using (var k = Hive(s.Ruche).OpenSubKey(s.Cle, true))
                        k?.DeleteValue(s.Valeur, throwOnMissingValue: false);
                    break;
                case Genre.DossierDemarrage:
                    System.IO.File.Move(s.Lien!, Path.Combine(dossier, Lnk));
                    break;
                case Genre.Tache:
                    // The task name is appended with + rather than Path.Combine, so it must start
                    // with a backslash. The XML is copied before deletion so the task can be
                    // recreated; if the copy throws, the task is left alone.
                    System.IO.File.Copy(Path.Combine(Environment.SystemDirectory, "Tasks")
                        + s.Tache!, Path.Combine(dossier, Xml));
                    if (Cmd.Lancer(Cmd.Systeme32("schtasks.exe"),
                        $"/Delete /TN \"{s.Tache}\" /F").GetAwaiter().GetResult().code != 0)
                        throw new Exception("Windows a refusé de supprimer la tâche");
                    break;
                case Genre.Politique:
                    // "HIVE\key" is the form reg.exe expects, so Ruche doubles as the reg.exe root
                    // name here.
                    var chemin = s.Ruche + "\\" + s.Cle;
                    var reg = Cmd.Systeme32("reg.exe");
                    // /save refuse de remplacer un fichier existant ; export avec /y écrase.
                    if (Cmd.Lancer(reg, $"export \"{chemin}\" \"{Path.Combine(dossier, Reg)}\" /y")
                        .GetAwaiter().GetResult().code != 0)
                        throw new Exception("sauvegarde des réglages impossible");
                    // Runs only after the export succeeded, so the removed subtree always has its
                    // .reg backup.
                    Hive(s.Ruche).DeleteSubKeyTree(s.Cle, throwOnMissingSubKey: false);
                    break;
                default:
                    // Thrown before anything is touched; the catch below then removes the
                    // still-empty folder.
                    throw new Exception("cet élément se désinstalle, il ne se met pas en quarantaine");
            }

            // This step runs for every kind, after the startup entry is gone.
            if (!string.IsNullOrEmpty(s.Fichier) && System.IO.File.Exists(s.Fichier))
            {
                // On tue d'abord ce qui tourne depuis le fichier, sinon le renommage échoue (fichier verrouillé).
                foreach (var p in Process.GetProcesses())
                using (p)
                {
                    // MainModule throws for processes that cannot be inspected or have already
                    // exited; the catch skips just that process. Each kill waits at most 3 s.
                    try { if (string.Equals(p.MainModule?.FileName, s.Fichier, StringComparison.OrdinalIgnoreCase))
                          { p.Kill(); p.WaitForExit(3000); } } catch { }
                }
                // Nulling Fichier keeps the fiche from pointing at a file that was never moved, so
                // Restaurer skips the file step.
                try { System.IO.File.Move(s.Fichier, Path.Combine(dossier, Exe)); }
                catch { s.Fichier = null; }  // le fichier reste en place, la fiche ne garde que l'entrée de démarrage
            }

            var fiche = new FicheQ(s.Genre, s.Type, s.Nom, s.Detail, s.Ruche, s.Cle, s.Valeur, s.Donnee,
                                  s.Fichier, s.Lien, s.Tache, DateTime.Now);
            // The fiche is written last; its presence is what marks the folder as a complete
            // quarantine.
            System.IO.File.WriteAllText(Path.Combine(dossier, Fiche), JsonSerializer.Serialize(fiche));
            return null;
        }
        catch (Exception ex)
        {
            // Sans fiche, on supprime le dossier seulement s'il est resté vide,
            // et on dit pourquoi ça a raté.
            if (!System.IO.File.Exists(Path.Combine(dossier, Fiche)))
            {
                // A folder that already holds a copied XML, an exported .reg or a moved .lnk is
                // kept, so nothing taken out is lost.
                try { if (!Directory.EnumerateFileSystemEntries(dossier).Any()) Directory.Delete(dossier); }
                catch { }
            }
            return ex.Message;
        }
    }

    /// <summary>
    /// Folders without a readable fiche are skipped silently; an empty list when Racine does not
    /// exist.
    /// </summary>
    public static List<ElementQuarantaine> Lister()
    {
        var liste = new List<ElementQuarantaine>();
        if (!Directory.Exists(Racine)) return liste;
        foreach (var d in Directory.EnumerateDirectories(Racine))
        {
            try
            {
                var f = JsonSerializer.Deserialize<FicheQ>(System.IO.File.ReadAllText(Path.Combine(d, Fiche)));
                liste.Add(new ElementQuarantaine
                {
                    Source = "TalteLin",
                    Nom = $"{f!.Type} · {f.Nom}",
                    Detail = f.Fichier ?? f.Detail,
                    DateTexte = f.Date.ToString("dd/MM/yyyy HH:mm"),
                    Dossier = d,
                });
            }
            catch { }
        }
        // Descending on the folder path puts the newest first, thanks to the timestamp prefix.
        return liste.OrderByDescending(e => e.Dossier).ToList();
    }

    /// <summary>
    /// Returns null on success, otherwise a message. On any failure the folder stays, so the
    /// restore can be retried.
    /// </summary>
    public static string? Restaurer(ElementQuarantaine e)
    {
        try
        {
            var f = JsonSerializer.Deserialize<FicheQ>(System.IO.File.ReadAllText(Path.Combine(e.Dossier, Fiche)))!;
            var chemin = Path.Combine(e.Dossier, Exe);

            // The file goes back before the entry that launches it. overwrite: false makes a file
            // now sitting at that path an error instead of losing it. On a retry the file is
            // already gone from the folder, so this step is skipped.
            if (!string.IsNullOrEmpty(f.Fichier) && System.IO.File.Exists(chemin))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(f.Fichier)!);
                System.IO.File.Move(chemin, f.Fichier, overwrite: false);
            }

            switch (f.Genre)
            {
                case Genre.Demarrage:
                    // CreateSubKey also recreates the key if it disappeared meanwhile.
                    using (var k = Hive(f.Ruche!).CreateSubKey(f.Cle!)!)
                        k.SetValue(f.Valeur!, f.Donnee!);
                    break;
                case Genre.DossierDemarrage:
                    System.IO.File.Move(Path.Combine(e.Dossier, Lnk), f.Lien!, overwrite: false);
                    break;
                case Genre.Tache:
                    if (Cmd.Lancer(Cmd.Systeme32("schtasks.exe"),
                        $"/Create /TN \"{f.Tache}\" /XML \"{Path.Combine(e.Dossier, Xml)}\" /F")
                        .GetAwaiter().GetResult().code != 0)
                        return "Windows a refusé de recréer la tâche planifiée.";
                    break;
                case Genre.Politique:
                    if (Cmd.Lancer(Cmd.Systeme32("reg.exe"),
                        $"import \"{Path.Combine(e.Dossier, Reg)}\"").GetAwaiter().GetResult().code != 0)
                        return "Windows a refusé de réimporter les réglages.";
                    break;
            }

            // Reached only once every step succeeded; the quarantine copy is deleted here.
            Directory.Delete(e.Dossier, recursive: true);
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// Permanent: deletes the only copy. Returns false if any of the folder could not be removed.
    /// </summary>
    public static bool Supprimer(ElementQuarantaine e)
    {
        try { Directory.Delete(e.Dossier, recursive: true); return true; }
        catch { return false; }
    }

    private record FicheQ(Genre Genre, string Type, string Nom, string Detail, string? Ruche, string? Cle,
                         string? Valeur, string? Donnee, string? Fichier, string? Lien, string? Tache,
                         DateTime Date);
}
