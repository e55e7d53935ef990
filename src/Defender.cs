using System.IO;
using System.Management;
using System.Text.RegularExpressions;

namespace TalteLin;

/// <summary>Une menace : détectée, qui attend ou en quarantaine.</summary>
public class Menace
{
    public DateTime? Date { get; set; }
    public string? Nom { get; set; }
    public string? Gravite { get; set; }
    public string? Fichiers { get; set; }
    public string? Etat { get; set; }
    /// <summary>Vrai quand la menace n'est pas encore réglée : c'est ce que l'analyse propose de traiter.</summary>
    public bool Active { get; set; }
    public string DateTexte => Date?.ToString("dd/MM/yyyy HH:mm") ?? "";
}

public class EtatDefender
{
    public bool Disponible;
    public bool TempsReel;
    public DateTime? Definitions, DerniereRapide, DerniereComplete;
}

/// <summary>
/// Microsoft Defender par le meilleur des outils : MpCmdRun, conçu pour ce travail.
/// </summary>
public static class Defender
{
    public static string Exe => Systeme.MpCmdRun;
    private const string Ns = @"root\Microsoft\Windows\Defender";

    private static DateTime? Date(object? o)
    {
        try { return o != null ? ManagementDateTimeConverter.ToDateTime(o.ToString()) : null; }
        catch { return null; }
    }

    /// <summary>L'état de la protection et l'âge des définitions.</summary>
    public static EtatDefender Etat()
    {
        var et = new EtatDefender { Disponible = File.Exists(Exe) };
        var o = Systeme.Wmi(Ns, "SELECT * FROM MSFT_MpComputerStatus").FirstOrDefault();
        if (o == null) return et;
        et.TempsReel = o["RealTimeProtectionEnabled"] is bool b && b;
        et.Definitions = Date(o["AntivirusSignatureLastUpdated"]);
        et.DerniereRapide = Date(o["QuickScanEndTime"]);
        et.DerniereComplete = Date(o["FullScanEndTime"]);
        return et;
    }

    /// <summary>Lance une analyse. type : 1 rapide, 2 complète, 3 ciblée (chemin).</summary>
    public static async Task<int> Analyser(int type, string? chemin = null)
    {
        if (!File.Exists(Exe)) return -1;
        string arg = type == 3 ? "-Scan -ScanType 3 -File \"" + (chemin!.EndsWith('\\') ? chemin + "\\" : chemin) + "\"" : $"-Scan -ScanType {type}";
        try { return (await Cmd.Lancer(Exe, arg)).code; } catch { return -2; }
    }

    public static async Task Annuler()
    {
        try { await Cmd.Lancer(Exe, "-Scan -Cancel"); } catch { }
    }

    /// <summary>Les états possibles d'une menace détectée.</summary>
    private static readonly Dictionary<long, string> Etats = new()
    {
        [1] = "Détectée", [2] = "Nettoyée", [3] = "En quarantaine", [4] = "Supprimée",
        [5] = "Autorisée par toi", [6] = "Bloquée", [102] = "Échec de la quarantaine",
        [103] = "Échec de la suppression", [105] = "Abandonnée",
    };

    public static List<Menace> Menaces()
    {
        var noms = new Dictionary<long, (string Nom, long Grav, bool Active)>();
        foreach (var o in Systeme.Wmi(Ns, "SELECT ThreatID, ThreatName, SeverityID, IsActive FROM MSFT_MpThreat"))
            noms[Systeme.N(o["ThreatID"])] = (
                o["ThreatName"]?.ToString() ?? "?",
                Systeme.N(o["SeverityID"]),
                o["IsActive"] is bool b && b);

        var liste = new List<Menace>();
        foreach (var o in Systeme.Wmi(Ns, "SELECT * FROM MSFT_MpThreatDetection"))
        {
            long id = Systeme.N(o["ThreatID"]);
            noms.TryGetValue(id, out var inf);
            var ressources = (o["Resources"] as string[] ?? Array.Empty<string>())
                .Select(r => { int i = r.IndexOf(":_"); return i >= 0 ? r[(i + 2)..] : r; });
            long etat = Systeme.N(o["ThreatStatusID"]);
            liste.Add(new Menace
            {
                Date = Date(o["InitialDetectionTime"]),
                Nom = inf.Nom ?? "Menace inconnue",
                Gravite = inf.Grav switch { 1 => "Faible", 2 => "Moyenne", 4 => "Élevée", 5 => "Grave", _ => "?" },
                Fichiers = string.Join(" ; ", ressources),
                Etat = Etats.TryGetValue(etat, out var e) ? e : "Voir Sécurité Windows",
                // Détectée, ou un traitement qui a échoué ou a été abandonné : elle attend encore.
                Active = inf.Active && etat is 1 or (>= 102 and <= 103) or 105,
            });
        }
        return liste.OrderByDescending(m => m.Date).ToList();
    }

    /// <summary>Traite les menaces qui attendent encore un choix, puisque c'est ce que la
    /// fenêtre de Sécurité Windows propose : les supprimer.</summary>
    public static async Task<bool> TraiterActives()
    {
        try
        {
            return (await Cmd.Lancer(Cmd.Systeme32(@"WindowsPowerShell\v1.0\powershell.exe"),
                "-NoProfile -NonInteractive -Command Remove-MpThreat")).code == 0;
        }
        catch { return false; }
    }

    // =============================================== Quarantaine

    /// <summary>Ce que Defender a mis en quarantaine. MpCmdRun -Restore n'a pas de sortie
    /// en colonnes sûre : on lit ses lignes, qui sont stables depuis des années.</summary>
    public static async Task<List<ElementQuarantaine>> Quarantaine()
    {
        var liste = new List<ElementQuarantaine>();
        if (!File.Exists(Exe)) return liste;
        string sortie;
        try { sortie = (await Cmd.Lancer(Exe, "-Restore -ListAll")).outStd; }
        catch { return liste; }

        string? nom = null;
        foreach (string ligne in sortie.Split('\n'))
        {
            string l = ligne.Trim();
            var mn = Regex.Match(l, @"^ThreatName\s*=\s*(.+)$");
            if (mn.Success) { nom = mn.Groups[1].Value.Trim(); continue; }
            var m = Regex.Match(l, @"^(\w+):(.+?)\s+quarantined at\s+(.+)$");
            if (m.Success && nom != null)
                liste.Add(new ElementQuarantaine
                {
                    Source = "Microsoft Defender", Nom = nom,
                    Detail = m.Groups[2].Value.Trim(),
                    DateTexte = m.Groups[3].Value.Trim(),
                    Chemin = m.Groups[1].Value == "file" ? m.Groups[2].Value.Trim() : null,
                });
        }
        return liste;
    }

    /// <summary>Remet un élément à sa place d'origine.</summary>
    public static async Task<bool> Restaurer(ElementQuarantaine e)
    {
        if (string.IsNullOrEmpty(e.Chemin)) return false;
        try
        {
            return (await Cmd.Lancer(Exe, "-Restore -FilePath \"" + e.Chemin + "\"")).code == 0;
        }
        catch { return false; }
    }
}
