using Xunit;

// Plusieurs tests partagent Licence.Dossier et des variables d'environnement : un à la fois.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalteLin.Tests;

/// <summary>Un dossier jetable sous le temp du système, supprimé avec tout son contenu à la fin.</summary>
sealed class DossierTemp : IDisposable
{
    /// <summary>
    /// A GUID in the name, so two runs never share a folder.
    /// </summary>
    public string Chemin { get; } = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "taltelin-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Écrit un fichier (dossiers compris) et le date si on le demande.</summary>
    public string Ecrire(string relatif, byte[] contenu, DateTime? modifie = null)
    {
        var f = Path.Combine(Chemin, relatif);
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        File.WriteAllBytes(f, contenu);
        // The date is set after writing, since writing updates the modification time.
        if (modifie is { } d) File.SetLastWriteTime(f, d);
        return f;
    }

    public string Ecrire(string relatif, string texte) => Ecrire(relatif, System.Text.Encoding.UTF8.GetBytes(texte));

    public void Dispose()
    {
        // Errors are ignored, so disposal never throws over the test's own result.
        try { Directory.Delete(Chemin, true); } catch { }
    }
}

/// <summary>
/// Met de côté les fichiers de Licence.Dossier que le test va toucher (le test part sans eux),
/// puis remet chacun tel qu'il était, ou l'efface s'il n'existait pas.
/// </summary>
sealed class FichiersMisDeCote : IDisposable
{
    /// <summary>
    /// Read when the helper is created, so Dispose removes the folder only if it was absent before
    /// and is empty now.
    /// </summary>
    readonly bool dossierExistait = Directory.Exists(Licence.Dossier);
    readonly Dictionary<string, byte[]?> avant = new();

    public FichiersMisDeCote(params string[] noms)
    {
        foreach (var nom in noms)
        {
            var f = Path.Combine(Licence.Dossier, nom);
            // null marks a file that did not exist. Dispose deletes it if the test created it.
            avant[f] = File.Exists(f) ? File.ReadAllBytes(f) : null;
            // Deleted up front so the test always starts without it.
            if (avant[f] != null) File.Delete(f);
        }
    }

    public void Dispose()
    {
        // Files are restored first, so the emptiness check below sees the final state.
        foreach (var (f, octets) in avant)
            if (octets != null) File.WriteAllBytes(f, octets);
            else if (File.Exists(f)) File.Delete(f);
        if (!dossierExistait && Directory.Exists(Licence.Dossier) && !Directory.EnumerateFileSystemEntries(Licence.Dossier).Any())
            Directory.Delete(Licence.Dossier);
    }
}

/// <summary>Change des variables d'environnement le temps d'un test, puis remet les anciennes valeurs.</summary>
sealed class Variables : IDisposable
{
    readonly Dictionary<string, string?> avant = new();

    public Variables(params (string nom, string valeur)[] nouvelles)
    {
        foreach (var (nom, valeur) in nouvelles)
        {
            // The previous value is saved, null when unset. Setting null in Dispose removes the
            // variable again.
            avant[nom] = Environment.GetEnvironmentVariable(nom);
            Environment.SetEnvironmentVariable(nom, valeur);
        }
    }

    /// <summary>AppData\Roaming et AppData\Local : sous Linux, .NET les lit dans XDG_CONFIG_HOME et XDG_DATA_HOME.</summary>
    public static Variables AppData(string itinerant, string local)
    {
        // Created so the redirected folders exist when the code under test looks them up.
        Directory.CreateDirectory(itinerant);
        Directory.CreateDirectory(local);
        return new(("XDG_CONFIG_HOME", itinerant), ("XDG_DATA_HOME", local));
    }

    public void Dispose()
    {
        foreach (var (nom, valeur) in avant) Environment.SetEnvironmentVariable(nom, valeur);
    }
}
