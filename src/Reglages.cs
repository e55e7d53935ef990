using System.IO;
using System.Text.Json;

namespace TalteLin;

/// Les réglages de l'application, dans le même dossier que la licence.
public class Reglages
{
    public bool AuDemarrage { get; set; }
    public bool VerifierVersions { get; set; } = false;   // opt-in : aucune connexion tant que je ne choisis pas
    public bool BulleVue { get; set; }               // l'astuce du premier lancement a déjà été donnée
    /// <summary>
    /// MinValue is the value until a check date is stored.
    /// </summary>
    public DateTime DerniereVerif { get; set; } = DateTime.MinValue;

    // Alertes (bulles Windows discrètes). Par défaut, toutes activées.
    public bool Alertes { get; set; } = true;
    public bool AlerteDisque { get; set; } = true;
    public bool AlerteRam { get; set; } = true;
    public bool AlerteSecurite { get; set; } = true;
    public bool PresHorloge { get; set; } = true;          // âge du PC affiché sous l'horloge

    /// <summary>
    /// The file shares the licence folder, so settings are machine-wide, for all users.
    /// </summary>
    static string Fichier => Path.Combine(Licence.Dossier, "reglages.json");

    public static Reglages Charger()
    {
        // A file holding JSON null gives defaults, and properties absent from the file keep the
        // initializers above.
        try { return File.Exists(Fichier) ? JsonSerializer.Deserialize<Reglages>(File.ReadAllText(Fichier)) ?? new() : new(); }
        catch { return new(); }
    }

    public void Enregistrer()
    {
        // Any failure is swallowed, and the settings are simply not saved.
        try { Directory.CreateDirectory(Licence.Dossier); File.WriteAllText(Fichier, JsonSerializer.Serialize(this)); }
        catch { }
    }
}
