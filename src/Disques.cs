using System.IO;
using System.Management;

namespace TalteLin;

/// <summary>Un volume de l'ordinateur, prêt à être entretenu.</summary>
public class VolumeDisque : Observable
{
    public string Lettre { get; set; }          // "C:"
    public string Nom { get; set; }
    public string Type { get; set; }            // SSD / Disque dur
    public string Methode { get; set; }         // TRIM / Défragmentation
    public bool Selected { get; set; } = true;
    private string etat = "";
    public string Etat { get => etat; set => Set(ref etat, value); }
}

/// <summary>
/// Les disques de l'ordinateur vus par l'API Storage de Windows : lettre,
/// étiquette et — surtout — nature (SSD ou disque dur), sans autre outil externe.
/// </summary>
public static class Disques
{
    private const string Storage = @"root\Microsoft\Windows\Storage";

    /// <summary>Volumes fixes de l'ordinateur, avec la bonne méthode pour chacun.</summary>
    public static List<VolumeDisque> Lister()
    {
        // Numéro de disque -> nature physique
        var natures = new Dictionary<string, long>();
        foreach (var o in Systeme.Wmi(Storage, "SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk"))
        {
            // Keys are the disk number as text, so they match the DiskNumber strings built below.
            natures[o["DeviceId"]?.ToString() ?? ""] = Systeme.N(o["MediaType"]);
        }

        // Lettre de volume -> numéro de disque physique
        var volumes = new Dictionary<char, string>();
        foreach (var o in Systeme.Wmi(Storage, "SELECT DriveLetter, DiskNumber FROM MSFT_Partition"))
        {
            // Partitions without a drive letter are skipped. Letters are stored upper-case to
            // match DriveInfo names.
            if (o["DriveLetter"] is char lettre && char.IsLetter(lettre))
            {
                volumes[char.ToUpperInvariant(lettre)] = Systeme.N(o["DiskNumber"]).ToString();
            }
        }

        var liste = new List<VolumeDisque>();
        // IsReady is checked first because reading VolumeLabel on a drive that isn't ready throws.
        foreach (var d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
        {
            char lettre = char.ToUpperInvariant(d.Name[0]);
            // A letter missing from either map gives 0, which falls through to the generic type
            // and method.
            long media = volumes.TryGetValue(lettre, out var num) && natures.TryGetValue(num, out var m) ? m : 0;

            string type = media == 4 ? "SSD" : media == 3 ? "Disque dur (HDD)" : "Disque";
            string methode = media == 4 ? "Optimisation TRIM (quelques secondes)" :
                             media == 3 ? "Défragmentation (de quelques minutes à 1 heure)" :
                                          "Méthode choisie par Windows";

            liste.Add(new VolumeDisque
            {
                Lettre = $"{lettre}:",
                Nom = string.IsNullOrEmpty(d.VolumeLabel) ? $"{lettre}:" : $"{lettre}: {d.VolumeLabel}",
                Type = type,
                Methode = methode,
                Etat = "Prêt",
            });
        }
        return liste;
    }

    /// <summary>
    /// defrag.exe /O : choisit tout seul la bonne façon — TRIM pour un SSD,
    /// défragmentation pour un disque dur.
    /// </summary>
    public static async Task<int> Optimiser(string lettre)
    {
        try
        {
            // /O picks the optimisation for the media type and /H runs at normal priority. The
            // exit code is returned as is.
            var (code, _) = await Cmd.Lancer(Cmd.Systeme32("defrag.exe"), $"{lettre} /O /H");
            return code;
        }
        catch { return -1; }
    }
}
