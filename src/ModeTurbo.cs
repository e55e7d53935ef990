using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalteLin;

/// <summary>Un service proposé par le mode Turbo, tel que testé sur le système.</summary>
public class ServiceTurbo
{
    public string Nom { get; set; }
    public string Libelle { get; set; }
    public string Effet { get; set; }
    public bool Selected { get; set; }
    public string Etat { get; set; }
    public bool Disponible { get; set; }
}

/// <summary>Ce que le mode Turbo a changé — pour pouvoir tout annuler.</summary>
public class EtatTurbo
{
    public List<string> Services { get; set; } = new();
    public string? PlanAvant { get; set; }
    public DateTime Depuis { get; set; }
}

/// <summary>
/// Le mode Turbo : met en pause des services Windows qui tournent pour rien et passe en
/// « Performances élevées ». Tout ce qu'il change est noté dans turbo.json, pour tout remettre d'un clic.
/// </summary>
public static class Turbo
{
    // Les services qu'on peut mettre en pause sans rien casser : ils repartent au prochain démarrage au plus tard.
    private static readonly (string Nom, string Libelle, string Effet)[] Liste =
    {
        ("WSearch", "Indexation de la recherche", "Le disque arrête de tourner pour ranger tes fichiers"),
        ("SysMain", "SysMain (préchargement)", "Moins de mémoire et de disque pris en arrière-plan"),
        ("Spooler", "File d'impression", "Libère de la mémoire (tu ne pourras plus imprimer pendant le Turbo)"),
        ("DiagTrack", "Télémétrie de Windows", "Windows arrête d'envoyer ses statistiques"),
        ("WerSvc", "Rapport d'erreurs Windows", "Plus de rapports préparés quand un logiciel plante"),
        ("MapsBroker", "Cartes hors connexion", "Plus de mises à jour des cartes en arrière-plan"),
    };

    private static string Fichier => Path.Combine(Licence.Dossier, "turbo.json");

    /// <summary>Les services de la liste, avec leur état sur ce PC.</summary>
    public static List<ServiceTurbo> Services()
    {
        // One WMI query with an OR clause per listed service. Lookups ignore case.
        var etats = Systeme.Wmi(@"root\cimv2", "SELECT Name, State FROM Win32_Service WHERE "
                + string.Join(" OR ", Liste.Select(s => $"Name = '{s.Nom}'")))
            .ToDictionary(o => o["Name"]?.ToString() ?? "", o => o["State"]?.ToString(), StringComparer.OrdinalIgnoreCase);
        return Liste.Select(s =>
        {
            // Only running services are available and pre-selected. Services not found are shown
            // as absent.
            bool present = etats.TryGetValue(s.Nom, out var etat), marche = etat == "Running";
            return new ServiceTurbo
            {
                Nom = s.Nom, Libelle = s.Libelle, Effet = s.Effet,
                Etat = !present ? "Absent de ce PC" : marche ? "En marche" : "Arrêté",
                Disponible = marche, Selected = marche,
            };
        }).ToList();
    }

    /// <summary>Met les services en pause et, si demandé, passe en « Performances élevées ».</summary>
    public static string Activer(List<string> services, bool perf)
    {
        var etat = new EtatTurbo { Depuis = DateTime.Now };
        var rates = new List<string>();
        foreach (var nom in services)
        {
            // Only services that really stopped are recorded, so deactivation restarts only those.
            if (Piloter(nom, "StopService")) etat.Services.Add(nom);
            else rates.Add(Liste.FirstOrDefault(s => s.Nom == nom).Libelle ?? nom);
        }
        if (perf)
        {
            // On note le mode actuel avant d'en changer, sinon impossible de revenir en arrière.
            var avant = Regex.Match(Powercfg("/getactivescheme").Sortie, @"[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}");
            // The old plan is recorded only if its GUID was found and the switch to SCHEME_MIN
            // succeeded.
            if (avant.Success && Powercfg("/setactive SCHEME_MIN").Code == 0) etat.PlanAvant = avant.Value;
            else rates.Add("mode Performances élevées");
        }

        string pasPu = rates.Count > 0 ? " Pas pu : " + string.Join(", ", rates) + "." : "";
        // Nothing changed, so nothing is written and there is nothing to undo.
        if (etat.Services.Count == 0 && etat.PlanAvant == null)
            return "Rien n'a changé." + (rates.Count > 0 ? pasPu : " Coche au moins un service ou le mode Performances élevées.");

        // This file is the only record used by Desactiver to undo the changes.
        try { Directory.CreateDirectory(Licence.Dossier); File.WriteAllText(Fichier, JsonSerializer.Serialize(etat)); }
        catch (Exception ex)
        {
            // Sans turbo.json, le Turbo ne pourrait plus être désactivé : on remet tout de suite comme avant.
            foreach (var nom in etat.Services) Piloter(nom, "StartService");
            if (etat.PlanAvant != null) Powercfg($"/setactive {etat.PlanAvant}");
            return "Turbo pas activé : impossible de noter ce qu'il change (" + ex.Message + "). Tout est revenu comme avant.";
        }
        int n = etat.Services.Count;
        return $"{(rates.Count == 0 ? "✔ " : "")}Turbo activé : {n} service{(n > 1 ? "s" : "")} en pause"
            + (etat.PlanAvant != null ? ", mode Performances élevées." : ".") + pasPu;
    }

    /// <summary>Ce que le Turbo a changé, ou null s'il n'est pas actif.</summary>
    public static EtatTurbo? Actuel()
    {
        try { return File.Exists(Fichier) ? JsonSerializer.Deserialize<EtatTurbo>(File.ReadAllText(Fichier)) : null; }
        catch { return null; }
    }

    /// <summary>Relance les services mis en pause et remet le mode d'alimentation d'avant.</summary>
    public static string Desactiver()
    {
        var etat = Actuel();
        if (etat == null) return "Le Turbo n'était pas actif.";
        // A name not in Liste gives a default tuple with a null label, hence the fallback to the
        // raw name.
        var rates = etat.Services.Where(nom => !Piloter(nom, "StartService"))
            .Select(nom => Liste.FirstOrDefault(s => s.Nom == nom).Libelle ?? nom).ToList();
        if (etat.PlanAvant != null && Powercfg($"/setactive {etat.PlanAvant}").Code != 0)
            rates.Add("mode d'alimentation d'avant");
        // The file is removed even after partial failures, so Turbo always counts as off
        // afterwards.
        try { File.Delete(Fichier); } catch { }
        return rates.Count == 0 ? "✔ Turbo désactivé : tout est revenu comme avant."
            : "Turbo désactivé, mais pas pu remettre : " + string.Join(", ", rates) + ". Un redémarrage s'en chargera.";
    }

    // Démarre ou arrête un service par WMI ; vrai si Windows accepte (0), ou si le service tourne déjà (10).
    private static bool Piloter(string nom, string methode) =>
        Systeme.Wmi(@"root\cimv2", $"SELECT * FROM Win32_Service WHERE Name = '{nom}'").Any(o =>
        {
            // No matching service instance makes Any return false.
            try { return Systeme.N(o.InvokeMethod(methode, null)) is 0 or 10; }
            catch { return false; }
        });

    private static (int Code, string Sortie) Powercfg(string arguments)
    {
        // Blocks until powercfg finishes. Any exception becomes code -1 with empty output.
        try { return Cmd.Lancer(Cmd.Systeme32("powercfg.exe"), arguments).GetAwaiter().GetResult(); }
        catch { return (-1, ""); }
    }
}
