/*
 * Checks whether this PC meets the Windows 11 requirements and returns a list of Verif entries to
 * show the user. Verifier reads the hardware through Systeme.LireMateriel and a WMI processor
 * query, then adds one entry about the current Windows version and one per requirement: processor,
 * 64-bit, memory, disk, TPM and Secure Boot. Processeur grades the processor from its name alone,
 * and the core and clock checks in Verifier can then replace that verdict. Entries that carry an
 * Action also give a Cible, which is a settings URI, a "nav:" page name or the help link.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TalteLin;

/// <summary>Compatibilité avec Windows 11.</summary>
public static class Win11
{
    /// <returns>Les vérifications, le nombre de critères non remplis, et si le PC tourne déjà sous Windows 11.</returns>
    public static (List<Verif> Resultats, int Bloquants, bool DejaEleve) Verifier()
    {
        var m = Systeme.LireMateriel();
        var r = new List<Verif>();
        const string sectionPC = "Ton PC aujourd'hui", sectionConditions = "Les conditions de Windows 11";
        // Windows 11 builds start at 22000, so any lower build is treated as Windows 10.
        bool dejaEleve = m.Build >= 22000;

        // 1) Situation actuelle
        if (!dejaEleve)
            r.Add(new Verif
            {
                Section = sectionPC,
                Etat = Etat.Probleme,
                Titre = $"Ton PC est sous {m.VersionWindows}",
                Detail = "Windows 10 ne reçoit plus de mises à jour de sécurité. Si les conditions ci-dessous sont réunies, le passage à Windows 11 est gratuit.",
                Action = "Ouvrir Windows Update",
                Cible = "ms-settings:windowsupdate",
            });
        else
            r.Add(new Verif { Section = sectionPC, Etat = Etat.Ok, Titre = $"Tu es déjà sur {m.VersionWindows}", Detail = "Ton PC reçoit les mises à jour de sécurité de Microsoft. Rien à faire de ce côté." });

        // 2) Processeur
        var proc = Systeme.Wmi("root\\cimv2", "SELECT Name, NumberOfCores, MaxClockSpeed FROM Win32_Processor").FirstOrDefault();
        // Runs of whitespace are collapsed to one space for both the regexes and the title. With
        // no WMI result the name is empty, and Processeur then returns its "to check" Attention
        // verdict.
        string nom = Regex.Replace(proc?["Name"]?.ToString() ?? "", @"\s+", " ").Trim();
        // A value of zero or less means unknown, and the checks below then skip it.
        long coeurs = Systeme.N(proc?["NumberOfCores"]);
        long mhz = Systeme.N(proc?["MaxClockSpeed"]);
        var (etatCpu, noteCpu) = Processeur(nom);
        // These checks override the verdict from the name. The clock check runs last, so a 1-core
        // CPU at 800 MHz ends up with the 1 GHz note.
        if (coeurs > 0 && coeurs < 2) { etatCpu = Etat.Probleme; noteCpu = "Windows 11 demande au moins 2 cœurs."; }
        if (mhz > 0 && mhz < 1000) { etatCpu = Etat.Probleme; noteCpu = "Windows 11 demande au moins 1 GHz."; }
        r.Add(new Verif
        {
            Section = sectionConditions, Etat = etatCpu,
            Titre = "Processeur : " + (nom == "" ? "non identifié" : nom),
            Detail = noteCpu + (coeurs > 0 ? $" ({coeurs} cœurs)" : ""),
        });

        // 3) 64 bits
        r.Add(Environment.Is64BitOperatingSystem
            ? new Verif { Section = sectionConditions, Etat = Etat.Ok, Titre = "Windows 64 bits", Detail = "Windows 11 n'existe qu'en 64 bits : c'est bon." }
            : new Verif { Section = sectionConditions, Etat = Etat.Probleme, Titre = "Windows 32 bits", Detail = "Windows 11 n'existe qu'en 64 bits. Sur ce PC, il faudrait une réinstallation complète, si le processeur le permet." });

        // 4) RAM
        double ram = m.RamTotale / (1024.0 * 1024 * 1024);
        // The total is in binary gigabytes. Below 3.8 is a Probleme, from 3.8 up to 7.5 is
        // Attention, and 7.5 or more is Ok. For example, 6 gives Attention and 7.9 gives Ok.
        r.Add(ram < 3.8
            ? new Verif { Section = sectionConditions, Etat = Etat.Probleme, Titre = $"Mémoire vive : {ram:0.#} Go", Detail = "Windows 11 demande au moins 4 Go. Sur beaucoup de PC, ajouter une barrette coûte quelques dizaines d'euros." }
            : new Verif { Section = sectionConditions, Etat = ram >= 7.5 ? Etat.Ok : Etat.Attention, Titre = $"Mémoire vive : {ram:0} Go", Detail = ram >= 7.5 ? "Au moins 4 Go demandés : c'est confortable." : "Le minimum (4 Go) est atteint, mais 8 Go rendent Windows 11 bien plus fluide." });

        // 5) Disque
        double dTotal = m.TotalC / 1e9, dLibre = m.LibreC / 1e9;
        // Disk sizes use decimal gigabytes. When the total size is unknown (zero), no disk entry
        // is added at all.
        if (m.TotalC > 0)
        {
            // A disk that is too small takes precedence over low free space. The 30 GB free-space
            // check applies only before the upgrade.
            if (dTotal < 64)
                r.Add(new Verif { Section = sectionConditions, Etat = Etat.Probleme, Titre = $"Disque système : {dTotal:0} Go", Detail = "Windows 11 demande un disque d'au moins 64 Go. Un SSD plus grand règle le problème, et accélère le PC." });
            else if (!dejaEleve && dLibre < 30)
                r.Add(new Verif { Section = sectionConditions, Etat = Etat.Attention, Titre = $"Espace libre sur C: : {dLibre:0} Go", Detail = "La mise à niveau a besoin d'environ 30 Go libres. Fais d'abord de la place avec le Nettoyage.", Action = "Nettoyer", Cible = "nav:PNettoyage" });
            else
                r.Add(new Verif { Section = sectionConditions, Etat = Etat.Ok, Titre = $"Disque système : {dTotal:0} Go, dont {dLibre:0} Go libres", Detail = "Assez de place pour Windows 11." });
        }

        // 6) TPM
        r.Add(m.Tpm2 == true
            ? new Verif { Section = sectionConditions, Etat = Etat.Ok, Titre = "Puce de sécurité TPM 2.0 : présente", Detail = "Elle protège tes mots de passe et le chiffrement du disque." }
            : new Verif
            {
                Section = sectionConditions, Etat = Etat.Probleme,
                Titre = "Puce de sécurité TPM 2.0 : non détectée",
                Detail = Bios + " Dans le BIOS, elle s'appelle souvent « PTT » (Intel) ou « fTPM » (AMD).",
                Action = "Un technicien m'aide", Cible = Liens.Aide,
            });

        // 7) Démarrage sécurisé
        r.Add(m.SecureBoot switch
        {
            true => new Verif { Section = sectionConditions, Etat = Etat.Ok, Titre = "Démarrage sécurisé : activé", Detail = "Il empêche un logiciel malveillant de se lancer avant Windows." },
            false => new Verif { Section = sectionConditions, Etat = Etat.Attention, Titre = "Démarrage sécurisé : désactivé", Detail = "Ton PC le prend en charge : il suffit de l'activer dans le BIOS (« Secure Boot »).", Action = "Un technicien m'aide", Cible = Liens.Aide },
            _ => new Verif { Section = sectionConditions, Etat = Etat.Attention, Titre = "Démarrage sécurisé : non disponible", Detail = "Ton PC démarre en mode ancien (« Legacy »). Une conversion est possible sans tout effacer, mais mieux vaut être guidé.", Action = "Un technicien m'aide", Cible = Liens.Aide },
        });

        // Only Probleme entries in the conditions section count. The Windows 10 entry and any
        // Attention entries are excluded.
        int bloquants = r.Count(v => v.Section == sectionConditions && v.Etat == Etat.Probleme);
        return (r, bloquants, dejaEleve);
    }

    /// <summary>Repère le modèle de processeur dans son nom.</summary>
    private static (Etat, string) Processeur(string n)
    {
        // Processeurs au-delà de la génération testée : on laisse passer
        if (Regex.IsMatch(n, @"Snapdragon|Microsoft SQ|Core\(TM\) Ultra|Core Ultra", RegexOptions.IgnoreCase))
            return (Etat.Ok, "Génération prise en charge par Windows 11.");

        // Captures the 3 to 5 digits that follow i3-, i5-, i7- or i9- as the model number.
        var intel = Regex.Match(n, @"\bi[3579]-(\d{3,5})", RegexOptions.IgnoreCase);
        if (intel.Success)
        {
            string code = intel.Groups[1].Value;
            // Examples: "920" has 3 digits, so gen 1. "10400" has 5, so gen 10. "8700" starts with
            // 8, so gen 8. "1115" starts with '1', so gen 11. Anything below 8 is a Probleme.
            int gen = code.Length == 3 ? 1 : code.Length == 5 || code[0] == '1' ? int.Parse(code[..2]) : int.Parse(code[..1]);
            return gen < 8
                ? (Etat.Probleme, $"Processeur Intel de {gen}e génération : Windows 11 demande la 8e génération ou plus récent (à partir de 2017-2018).")
                : (Etat.Ok, "Génération prise en charge par Windows 11.");
        }

        // Skips "Threadripper", "AI <n>" or a single-digit tier with an optional PRO, then
        // captures the first digit of the 3- or 4-digit model. "Ryzen 5 3600" gives 3, "Ryzen 7
        // PRO 2700" gives 2, and "Ryzen AI 9 365" gives 3.
        var amd = Regex.Match(n, @"Ryzen\s+(?:Threadripper\s+|AI\s+\d+\s+|\d\s+(?:PRO\s+)?)(\d)\d{2,3}", RegexOptions.IgnoreCase);
        if (amd.Success)
        {
            // Series 3 and above are Ok, series 2 is Attention, and lower series are a Probleme.
            int serie = int.Parse(amd.Groups[1].Value);
            return serie >= 3
                ? (Etat.Ok, "Génération prise en charge par Windows 11.")
                : serie == 2
                    ? (Etat.Attention, "Ryzen série 2000 : la plupart sont compatibles, certains modèles portables ou à graphique intégré ne le sont pas. Windows Update tranchera.")
                    : (Etat.Probleme, "Ryzen série 1000 : Windows 11 demande la série 2000 ou plus récente.");
        }

        // Plus assez généreux pour Windows 11
        if (Regex.IsMatch(n, @"Core\(TM\)2|Core 2|Pentium\(R\) (D|4)|Athlon\(tm\) (II|64)|Phenom|Atom|AMD A\d|AMD E\d|FX-", RegexOptions.IgnoreCase))
            return (Etat.Probleme, "Processeur trop ancien pour Windows 11.");

        // Reached for any name that matches none of the patterns, including an empty one.
        return (Etat.Attention, "Modèle à vérifier : ouvre Windows Update, Windows 11 y est proposé si ton processeur est pris en charge.");
    }

    // BIOS
    private const string Bios = "Souvent, la puce est présente mais désactivée dans le BIOS. On peut te guider au téléphone pour l'activer, en 5 minutes.";
}
