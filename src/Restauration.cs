/*
 * Reads, creates and enables Windows system restore points through WMI's SystemRestore class.
 * Creer asks Windows for a point, then calls Lister to confirm that a new one appeared, because a
 * zero return code alone does not prove a point was written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace TalteLin;

/// <summary>
/// Points de restauration système (WMI, espace SystemRestore).
/// </summary>
public static class Restauration
{
    private const string Ns = @"\\.\root\default";

    /// <summary>Liste des points de restauration, du plus récent au plus ancien.</summary>
    public static List<PointRestauration> Lister()
    {
        var l = new List<PointRestauration>();
        foreach (var o in Systeme.Wmi(@"root\default", "SELECT * FROM SystemRestore"))
        {
            DateTime date;
            // A point whose CreationTime is missing or not a valid WMI date is left out rather
            // than shown with a wrong date.
            try { date = ManagementDateTimeConverter.ToDateTime(o["CreationTime"]?.ToString()); }
            catch { continue; }
            // A negative SequenceNumber is clamped to zero before the cast, and any
            // RestorePointType not in the switch is shown as Windows.
            l.Add(new PointRestauration
            {
                Numero = (uint)Math.Max(0, Systeme.N(o["SequenceNumber"])),
                Description = o["Description"]?.ToString() ?? "",
                Date = date,
                Type = Systeme.N(o["RestorePointType"]) switch
                {
                    0 => "Installation d'un logiciel",
                    1 => "Désinstallation d'un logiciel",
                    10 => "Installation d'un pilote",
                    12 => "Modification de réglages",
                    _ => "Windows",
                },
            });
        }
        return l.OrderByDescending(p => p.Date).ToList();
    }

    /// <summary>
    /// Crée un point de restauration. Retourne null si le point a été créé,
    /// sinon un message décrivant l'erreur.
    /// </summary>
    public static string? Creer(string description)
    {
        // Five seconds of slack: the newest point must be dated no earlier than this for Creer to
        // report success.
        var avant = DateTime.Now.AddSeconds(-5);
        uint code;
        try
        {
            using var cl = new ManagementClass(Ns, "SystemRestore", null);
            using var mp = cl.GetMethodParameters("CreateRestorePoint");
            mp["Description"] = description;
            mp["RestorePointType"] = 12;     // MODIFY_SETTINGS
            mp["EventType"] = 100;           // BEGIN_SYSTEM_CHANGE
            using var r = cl.InvokeMethod("CreateRestorePoint", mp, null);
            code = Convert.ToUInt32(r["ReturnValue"]);
        }
        catch (Exception ex)
        {
            return $"Windows a refusé la création ({ex.Message}).";
        }

        // 1058 / 0x80070422 : service désactivé
        if (code == 1058 || code == 0x80070422)
        {
            // A fixed marker rather than a sentence, unlike every other failure path of this
            // method.
            return "PROTECTION";
        }

        if (code != 0)
        {
            return $"Windows n'a pas pu créer le point (code {code}).";
        }

        var dernier = Lister().FirstOrDefault();
        // Example: called at 10:00:00, avant is 09:59:55; if the newest listed point is from
        // yesterday, Windows returned 0 without writing one, and the once-a-day message is
        // returned.
        if (dernier == null || dernier.Date < avant)
        {
            return dernier == null
                ? "Windows n'a pas créé de point. Vérifie que la protection du système est activée sur C:."
                : "Windows n'en crée qu'un par jour : ton dernier point date du " +
                  $"{dernier.DateTexte}. Il te protège déjà.";
        }
        return null;  // créé
    }

    /// <summary>Active la protection système sur C: (nécessaire pour créer un point).</summary>
    public static string? ActiverProtection()
    {
        try
        {
            using var cl = new ManagementClass(Ns, "SystemRestore", null);
            using var mp = cl.GetMethodParameters("Enable");
            // The root of the system directory, e.g. C:\ when Windows is installed on C:.
            mp["Drive"] = Path.GetPathRoot(Environment.SystemDirectory)!;
            using var r = cl.InvokeMethod("Enable", mp, null);
            var code = Convert.ToUInt32(r["ReturnValue"]);
            // Same convention as Creer: null means success, and any text is the error.
            return code == 0 ? null : $"code {code}";
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
}
