namespace TalteLin;

/// <summary>Un raccourci qui ne mène plus nulle part, ligne de l'écran Raccourcis cassés.</summary>
public class Raccourci
{
    public string Nom { get; set; } = "";      // nom affiché, sans « .lnk »
    public string Chemin { get; set; } = "";   // le fichier .lnk lui-même
    public string Cible { get; set; } = "";    // ce qu'il devait ouvrir
    /// <summary>
    /// Every broken shortcut found starts out ticked.
    /// </summary>
    public bool Selected { get; set; } = true;
}

/// <summary>
/// Raccourcis cassés du Bureau et du menu Démarrer (les tiens et ceux partagés par
/// tous les comptes). On ne juge que ce qu'on peut vérifier : une cible sur le réseau
/// ou sur une clé USB débranchée n'est pas « cassée », juste absente pour l'instant.
/// </summary>
public static class Raccourcis
{
    public static List<Raccourci> Chercher()
    {
        var liste = new List<Raccourci>();
        dynamic shell;
        // Without the WScript.Shell COM object, shortcuts cannot be read; the scan then returns an
        // empty list instead of failing.
        try { shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!; }
        catch { return liste; }

        var dossiers = new[]
        {
            Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory,
            Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.CommonStartMenu,
        };
        foreach (var special in dossiers)
        {
            string dossier = Environment.GetFolderPath(special);
            // GetFolderPath gives an empty string for folders this account does not have.
            if (string.IsNullOrEmpty(dossier) || !Directory.Exists(dossier)) continue;
            // Recursive so Start Menu program subfolders are covered. The default
            // EnumerationOptions skip inaccessible folders rather than throwing.
            foreach (string lnk in Directory.EnumerateFiles(dossier, "*.lnk", new EnumerationOptions { RecurseSubdirectories = true }))
            {
                string cible;
                // A .lnk that cannot be read is skipped, not reported as broken.
                try { cible = (string)shell.CreateShortcut(lnk).TargetPath; }
                catch { continue; }
                if (Casse(cible))
                {
                    liste.Add(new Raccourci { Nom = Path.GetFileNameWithoutExtension(lnk), Chemin = lnk, Cible = cible });
                }
            }
        }
        return liste.OrderBy(r => r.Nom, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// La cible a-t-elle vraiment disparu ? Cible vide (élément de Windows, appli du
    /// Store), chemin réseau, disque réseau ou lecteur absent : on ne peut pas dire, on laisse.
    /// </summary>
    private static bool Casse(string cible)
    {
        // UNC targets ("\\server\share\…") cannot be judged offline.
        if (string.IsNullOrWhiteSpace(cible) || cible.StartsWith(@"\\")) return false;
        try
        {
            string? racine = Path.GetPathRoot(cible);
            // A relative target has no root and is left alone.
            if (string.IsNullOrEmpty(racine)) return false;
            var lecteur = new DriveInfo(racine);
            // IsReady is false for an unplugged or empty removable drive. That counts as absent,
            // not broken.
            if (lecteur.DriveType == DriveType.Network || !lecteur.IsReady) return false;
        }
        catch { return false; }
        // Broken only when neither a file nor a folder exists at the target.
        return !File.Exists(cible) && !Directory.Exists(cible);
    }
}
