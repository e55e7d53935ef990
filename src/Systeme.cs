/*
 * Reads Windows state from WMI, the registry, event logs and the file system, and turns it into
 * plain-language verdicts (Verif) and data lists for display. The helpers Wmi, N, Reg and
 * Evenements turn every failure into an empty list, -1, null or a partial list, so each check
 * falls back to "unknown" instead of throwing. LireMateriel must run first: it fills a Materiel
 * snapshot, and BilanSante and Conseils then read that snapshot rather than query the hardware
 * again. BilanSante still reads event logs on its own, and BilanSecurite queries everything
 * directly. Both verdict methods return checks in the order they were added, except that Conseils
 * can put items at the front.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TalteLin;

/// <summary>Lectures système (WMI, registre, journaux).</summary>
public static class Systeme
{
    /// <summary>
    /// XPath filter fragment added to event-log queries in BilanSante. timediff returns
    /// milliseconds, and 2,592,000,000 = 30 × 86,400,000, so only events created in the last 30
    /// days match.
    /// </summary>
    private const string Depuis30Jours =
        "TimeCreated[timediff(@SystemTime) <= 2592000000]";

    // ══════════════════════════════════════  OUTILS COMMUNS

    internal static List<ManagementObject> Wmi(string ns, string requete)
    {
        // Any failure (unknown namespace or class, access denied, WMI service error) gives an
        // empty list. Callers therefore test Count or FirstOrDefault and never catch anything
        // themselves.
        try
        {
            // ToList enumerates the whole result before the searcher is disposed at the end of the
            // try block.
            using var s = new ManagementObjectSearcher(ns, requete);
            return s.Get().OfType<ManagementObject>().ToList();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Converts any WMI or registry value to long using invariant culture. Null or anything
    /// unconvertible becomes -1, and callers read -1 as "unknown". For example, a string "42" gives
    /// 42, null gives -1 and "abc" gives -1. Many callers clamp the result with Math.Max(0, …)
    /// before adding it up.
    /// </summary>
    internal static long N(object? o)
    {
        try { return o == null ? -1 : Convert.ToInt64(o, System.Globalization.CultureInfo.InvariantCulture); }
        catch { return -1; }
    }

    /// <summary>
    /// Returns null when the key is missing, the value is missing, or opening the key throws.
    /// Wrapped in N, each of these cases becomes -1.
    /// </summary>
    private static object? Reg(RegistryKey hive, string chemin, string valeur)
    {
        try { using var k = hive.OpenSubKey(chemin); return k?.GetValue(valeur); }
        catch { return null; }
    }

    /// <summary>Événements récents d'un journal Windows (XML).</summary>
    private static List<EventRecord> Evenements(string journal, string xpath, int max = 300)
    {
        // The list is created outside the try, so a failure partway through reading still returns
        // the events already collected. A missing or unreadable log gives an empty list.
        var res = new List<EventRecord>();
        try
        {
            // ReverseDirection gives newest events first, so index 0 is always the most recent.
            // BilanSante relies on this for the dates of the last crash and the last power loss.
            var q = new EventLogQuery(journal, PathType.LogName, xpath) { ReverseDirection = true };
            using var lecteur = new EventLogReader(q);
            EventRecord? e;
            while (res.Count < max && (e = lecteur.ReadEvent()) != null) res.Add(e);
        }
        catch { }
        return res;
    }

    /// <summary>« il y a 3 jours », « hier », « aujourd'hui » — mots qu'un non-technicien comprend.</summary>
    private static string Jours(double j) =>
        j < 1 ? "aujourd'hui" : j < 2 ? "hier" : $"il y a {Math.Floor(j)} jours";

    /// <summary>Ouvre une page (URL, uri réglage ms-settings:, ou exe avec arguments).</summary>
    public static void Ouvrir(string cible)
    { try { Process.Start(new ProcessStartInfo(cible) { UseShellExecute = true }); } catch { } }

    // ══════════════════════════════════════  LOGICIELS INSTALLÉS

    public static List<Logiciel> LogicielsInstalles()
    {
        // The key is "name|version", compared case-insensitively. TryAdd keeps the first entry
        // seen, so when the same program appears in several places the 64-bit machine hive wins
        // over the 32-bit view, which wins over the current user's hive.
        var map = new Dictionary<string, Logiciel>(StringComparer.OrdinalIgnoreCase);
        var racines = new[]
        {
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.CurrentUser,  @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        };
        // Each root and each subkey has its own try, so one unreadable key skips only that key and
        // not the rest of the scan.
        foreach (var (hive, chemin) in racines)
        {
            try
            {
                using var racine = hive.OpenSubKey(chemin);
                if (racine == null) continue;
                foreach (var nom in racine.GetSubKeyNames())
                {
                    try
                    {
                        using var k = racine.OpenSubKey(nom);
                        // Entries without a display name or an uninstall command are not shown.
                        // They would have no label, or nothing for Desinstaller to run.
                        var nomLogiciel = k?.GetValue("DisplayName")?.ToString()?.Trim();
                        var desinstall = k?.GetValue("UninstallString")?.ToString();
                        if (string.IsNullOrEmpty(nomLogiciel) || string.IsNullOrEmpty(desinstall)) continue;
                        // SystemComponent equal to 1 hides the entry. If the value is absent, N
                        // returns -1, so the entry is kept.
                        if (N(k!.GetValue("SystemComponent")) == 1) continue;   // composant caché
                        // Any ParentKeyName value, whatever its content, marks the entry as
                        // belonging to another product and skips it.
                        if (k.GetValue("ParentKeyName") != null) continue;      // mise à jour rattachée
                        var type = k.GetValue("ReleaseType")?.ToString() ?? "";
                        if (type is "Update" or "Hotfix" or "Security Update") continue;

                        var version = k.GetValue("DisplayVersion")?.ToString() ?? "";
                        DateTime? date = null;
                        // InstallDate is used only when it is exactly eight digits in
                        // year-month-day order. Any other format or a missing value leaves Date
                        // null, and then no "this week" remark can apply.
                        if (DateTime.TryParseExact(k.GetValue("InstallDate")?.ToString(),
                            "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var d)) date = d;

                        var l = new Logiciel
                        {
                            Nom = nomLogiciel, Version = version, Desinstall = desinstall, Date = date,
                            Editeur = k.GetValue("Publisher")?.ToString() ?? "",
                            TailleKo = Math.Max(0, N(k.GetValue("EstimatedSize"))),
                            Dossier = k.GetValue("InstallLocation")?.ToString()?.Trim('"', ' '),
                            Icone = k.GetValue("DisplayIcon")?.ToString()
                        };

                        // The match is a case-insensitive substring test against the Indesirables
                        // list. This remark takes precedence over the recent-install remark.
                        // DateTime.Today is midnight, so an install dated exactly 7 days ago still
                        // counts as "this week".
                        if (Indesirables.Any(x => nomLogiciel.Contains(x, StringComparison.OrdinalIgnoreCase)))
                            l.Remarque = "Souvent indésirable";
                        else if (date is { } && (DateTime.Today - date.Value).TotalDays <= 7)
                            l.Remarque = "Installé cette semaine";

                        // A later duplicate of the same name and version is silently dropped; the
                        // first one found is kept.
                        map.TryAdd(nomLogiciel + "|" + version, l);
                    }
                    catch { }
                }
            }
            catch { }
        }
        // The final list is sorted by display name in the current culture, ignoring case.
        return map.Values.OrderBy(l => l.Nom, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Lance la désinstallation (la commande du registre, avec le bon nuance msiexec).</summary>
    public static bool Desinstaller(Logiciel l)
    {
        try
        {
            string exe, argsInit;
            // The uninstall command line is split into an executable and its arguments. If the
            // line starts with a quote, the path runs up to the next quote; otherwise it runs up
            // to the first ".exe".
            var ligne = l.Desinstall.Trim();
            if (ligne.StartsWith('"'))
            {
                // If there is no closing quote, IndexOf returns -1 and Substring throws. The outer
                // catch then returns false and nothing is started.
                int fin = ligne.IndexOf('"', 1);
                exe = ligne.Substring(1, fin - 1);
                argsInit = ligne[(fin + 1)..].Trim();
            }
            else
            {
                int fin = ligne.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (fin < 0) { exe = ligne; argsInit = ""; }
                else { exe = ligne[..(fin + 4)]; argsInit = ligne[(fin + 4)..].Trim(); }
            }
            // For msiexec only, the install switch before a product code is changed to the removal
            // switch, ignoring case. For example, /I{code} becomes /X{code}; $1 puts the opening
            // brace back.
            if (Path.GetFileName(exe).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase))
                argsInit = Regex.Replace(argsInit, @"/I(\{)", "/X$1", RegexOptions.IgnoreCase);
            // With shell execution, a bare program name such as MsiExec.exe is resolved through
            // the search path. The method returns true as soon as the process starts and does not
            // wait for the uninstall to finish.
            Process.Start(new ProcessStartInfo(exe, argsInit) { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    // ══════════════════════════════════════  ESPACE DISQUE

    public static List<Lecteur> Lecteurs() =>
        DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => new Lecteur
            {
                Nom = string.IsNullOrEmpty(d.VolumeLabel) ? d.Name : d.Name + " " + d.VolumeLabel,
                Total = d.TotalSize, Libre = d.AvailableFreeSpace
            }).ToList();

    /// <summary>Les 15 plus gros dossiers de premier niveau du profil (les 2 AppData remontés à part).</summary>
    public static List<ElementDisque> DossiersLourds()
    {
        // The sizes come from Nettoyage.DirSize, computed for each top-level profile folder plus
        // the two AppData subfolders.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var candidats = new List<string>();
        try
        {
            foreach (var d in new DirectoryInfo(home).EnumerateDirectories())
            {
                // Reparse points (junctions, symbolic links) are skipped so that their targets are
                // not counted a second time. Folders starting with a dot and AppData itself are
                // left out here.
                if (d.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                if (d.Name.StartsWith('.') || d.Name.Equals("AppData", StringComparison.OrdinalIgnoreCase)) continue;
                candidats.Add(d.FullName);
            }
        }
        catch { }
        // AppData\Local and AppData\Roaming are added even if the enumeration above failed, so at
        // least those two are measured. Other AppData subfolders are never measured.
        candidats.Add(Path.Combine(home, @"AppData\Local"));
        candidats.Add(Path.Combine(home, @"AppData\Roaming"));

        var res = new System.Collections.Concurrent.ConcurrentBag<ElementDisque>();
        // Folders are measured in parallel. ConcurrentBag collects results from several threads,
        // and because their order is arbitrary they are sorted afterwards. The EndsWith tests give
        // the two AppData folders readable names.
        Parallel.ForEach(candidats, d => res.Add(new ElementDisque
        {
            Nom = d.EndsWith(@"AppData\Local") ? "Données des logiciels"
                : d.EndsWith("AppData\\Roaming") ? "Réglages des logiciels" : Path.GetFileName(d),
            Chemin = d, Taille = Nettoyage.DirSize(d)
        }));
        // Folders of size zero are dropped. The rest are sorted largest first, and at most 15 are
        // kept.
        return res.Where(e => e.Taille > 0).OrderByDescending(e => e.Taille).Take(15).ToList();
    }

    /// <summary>Les plus gros fichiers du profil, sans tout trier.</summary>
    public static List<ElementDisque> FichiersLourds(int combien = 40)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // This is a min-heap keyed on file length that never holds more than combien files, so
        // TryPeek always shows the smallest file kept so far. Example with combien = 3: the heap
        // holds 5, 8 and 9; a new file of 7 replaces the 5 (giving 7, 8, 9), and a new file of 5
        // is ignored. A file is added only if it is strictly larger, so ties keep the earlier
        // file.
        var top = new PriorityQueue<FileInfo, long>();
        // No recursion here, because the stack below walks the folders. Inaccessible entries,
        // system entries and reparse points are skipped, which also avoids endless loops through
        // linked folders.
        var opt = new System.IO.EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint };
        // This is a depth-first walk with an explicit stack. Its depth is not limited by the call
        // stack, and an error in one folder skips only that folder.
        var pile = new Stack<DirectoryInfo>(new[] { new DirectoryInfo(home) });
        while (pile.Count > 0)
        {
            var dir = pile.Pop();
            try
            {
                foreach (var f in dir.EnumerateFiles("*", opt))
                {
                    // Reading Length can throw if the file disappeared or cannot be read. Such
                    // files are skipped.
                    long t; try { t = f.Length; } catch { continue; }
                    if (top.Count < combien) top.Enqueue(f, t);
                    else if (top.TryPeek(out var pire, out var pt) && t > pt) { top.Dequeue(); top.Enqueue(f, t); }
                }
                // AppData is excluded only when it sits directly under the profile. A folder with
                // the same name deeper down is still walked.
                foreach (var sous in dir.EnumerateDirectories("*", opt))
                    if (!(dir.FullName == home && sous.Name.Equals("AppData", StringComparison.OrdinalIgnoreCase)))
                        pile.Push(sous);
            }
            catch { }
        }
        var liste = new List<ElementDisque>();
        // Dequeue returns files from smallest to largest, so the list is reversed afterwards to
        // put the largest file first. f.Length and LastWriteTime are read from the FileInfo again
        // at this point.
        while (top.Count > 0) { var f = top.Dequeue(); liste.Add(new ElementDisque { Nom = f.Name, Chemin = f.FullName, Taille = f.Length, Modifie = f.LastWriteTime }); }
        liste.Reverse();
        return liste;
    }

    // ══════════════════════════════════════  SÉCURITÉ

    /// <summary>Décode le `productState` du Centre de sécurité Windows : actif et à jour.</summary>
    private static (bool actif, bool aJour) EtatProduit(long etat) =>
        (((etat >> 12) & 0xF) == 0x1, ((etat >> 4) & 0xF) == 0x0);

    /// <summary>
    /// The path is rebuilt from the Program Files folder on every access. AnalyseRapide and
    /// DefenderDisponible both test whether it exists.
    /// </summary>
    public static string MpCmdRun => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        @"Windows Defender\MpCmdRun.exe");

    /// <summary>
    /// Security checks, in display order: antivirus, Defender details, firewall, Windows version,
    /// latest update, pending reboot, UAC, proxy and the hosts file. Each check adds zero or one
    /// Verif.
    /// </summary>
    public static List<Verif> BilanSecurite()
    {
        var vers = new List<Verif>();

        // Antivirus enregistrés auprès du Centre de sécurité
        var av = Wmi(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct")
                 .Select(o => (nom: o["displayName"]?.ToString() ?? "?", e: EtatProduit(N(o["productState"])))).ToList();
        // A product counts as active when bits 12 to 15 of productState equal 1, and as up to date
        // when bits 4 to 7 are 0 (see EtatProduit).
        var avActifs = av.Where(a => a.e.actif).ToList();
        // Cases in order: no product registered, products present but none active, every active
        // product up to date, otherwise some active product out of date. Whether an inactive
        // product is up to date never affects the result.
        if (av.Count == 0)
            vers.Add(new Verif { Section = "Protection contre les virus", Etat = Etat.Probleme,
                Titre = "Aucun antivirus détecté",
                Detail = "Windows ne signale aucun antivirus. Active Microsoft Defender dans Sécurité Windows.",
                Action = "Ouvrir Sécurité Windows", Cible = "windowsdefender:" });
        else if (avActifs.Count == 0)
            vers.Add(new Verif { Section = "Protection contre les virus", Etat = Etat.Probleme,
                Titre = "Antivirus désactivé", Detail = string.Join(", ", av.Select(a => a.nom)) +
                    " est installé mais désactivé : ton PC n'est pas protégé.",
                Action = "Ouvrir Sécurité Windows", Cible = "windowsdefender:" });
        else if (avActifs.All(a => a.e.aJour))
            vers.Add(new Verif { Section = "Protection contre les virus", Etat = Etat.Ok,
                Titre = "Antivirus actif : " + string.Join(", ", avActifs.Select(a => a.nom)),
                Detail = "Activé et à jour." });
        else
            vers.Add(new Verif { Section = "Protection contre les virus", Etat = Etat.Attention,
                Titre = "Antivirus pas à jour : " + string.Join(", ", avActifs.Select(a => a.nom)),
                Detail = "Ses définitions de virus sont anciennes : il risque de ne pas reconnaître les menaces récentes.",
                Action = "Ouvrir Sécurité Windows", Cible = "windowsdefender:" });

        // État détaillé de Defender (module WMI dédié)
        var st = Wmi(@"root\Microsoft\Windows\Defender", "SELECT * FROM MSFT_MpComputerStatus").FirstOrDefault();
        // Defender details are added only when an active antivirus name contains "Defender" and
        // the Defender WMI class returned a row. With another antivirus, this whole block is
        // skipped.
        bool defenderActif = avActifs.Any(a => a.nom.Contains("Defender", StringComparison.OrdinalIgnoreCase));
        if (st != null && defenderActif)
        {
            // A missing value or a value that is not a bool counts as "off", so the real-time
            // protection verdict is then a Problem.
            bool tempsReel = st["RealTimeProtectionEnabled"] is bool b && b;
            vers.Add(tempsReel
                ? new Verif { Section = "Protection contre les virus", Etat = Etat.Ok, Titre = "Protection en temps réel activée",
                              Detail = "Les fichiers sont vérifiés dès qu'ils arrivent sur le PC." }
                : new Verif { Section = "Protection contre les virus", Etat = Etat.Probleme, Titre = "Protection en temps réel désactivée",
                              Detail = "Un virus peut s'installer sans être bloqué. Réactive-la dans Sécurité Windows.",
                              Action = "Ouvrir Sécurité Windows", Cible = "windowsdefender:" });

            // A negative value (missing, or -1) or a value above 3650 days is treated as "no
            // scan". From 15 to 3650 days the result is Attention, and from 0 to 14 it is Ok. For
            // example, 20 gives "il y a 20 jours" with Attention, and 1 gives "hier". The Cible
            // "scan" is not a URL; it is a keyword for the caller.
            long age = N(st["QuickScanAge"]);   // jours depuis la dernière analyse rapide, -1 = jamais
            if (age < 0 || age > 3650)
                vers.Add(new Verif { Section = "Protection contre les virus", Etat = Etat.Attention,
                    Titre = "Aucune analyse antivirus récente",
                    Detail = "Lance une analyse rapide : quelques minutes, et tu peux continuer à utiliser ton PC.",
                    Action = "Analyse rapide", Cible = "scan" });
            else if (age > 14)
                vers.Add(new Verif { Section = "Protection contre les virus", Etat = Etat.Attention,
                    Titre = $"Dernière analyse antivirus il y a {age} jours",
                    Detail = "Une analyse rapide par semaine est une bonne habitude.",
                    Action = "Analyse rapide", Cible = "scan" });
            else
                vers.Add(new Verif { Section = "Protection contre les virus", Etat = Etat.Ok,
                    Titre = "Dernière analyse antivirus : " + Jours(age),
                    Detail = "Microsoft Defender analyse régulièrement ton PC.", Action = "Analyse rapide", Cible = "scan" });
        }

        // Pare-feu
        bool fwStd = N(Reg(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile", "EnableFirewall")) == 1;
        // Each profile counts as on only if its EnableFirewall value is exactly 1. A missing key
        // reads as -1 and therefore counts as off.
        bool fwPub = N(Reg(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\PublicProfile", "EnableFirewall")) == 1;
        // Third-party firewalls are filtered with the same productState bits as antivirus
        // products. A null displayName stays in the list.
        var autres = Wmi(@"root\SecurityCenter2", "SELECT displayName, productState FROM FirewallProduct")
                     .Where(o => EtatProduit(N(o["productState"])).actif)
                     .Select(o => o["displayName"]?.ToString()).ToList();
        // Windows Firewall is Ok only when both the standard and the public profile are on;
        // otherwise any active third-party firewall is enough. In the Problem text, when only the
        // public profile is on the message names "privés", and when neither is on it names both.
        if (fwStd && fwPub)
            vers.Add(new Verif { Section = "Pare-feu et réseau", Etat = Etat.Ok, Titre = "Pare-feu Windows actif",
                Detail = "Il bloque les connexions non autorisées, à la maison comme sur un Wi-Fi public." });
        else if (autres.Count > 0)
            vers.Add(new Verif { Section = "Pare-feu et réseau", Etat = Etat.Ok, Titre = "Pare-feu actif : " + string.Join(", ", autres!),
                Detail = "Un pare-feu d'un autre éditeur protège ton PC." });
        else
            vers.Add(new Verif { Section = "Pare-feu et réseau", Etat = Etat.Probleme, Titre = "Pare-feu désactivé",
                Detail = "Désactivé pour les réseaux " + (!fwStd && !fwPub ? "privés et publics" : !fwStd ? "privés" : "publics") +
                         ". Ton PC est exposé, surtout sur un Wi-Fi public.",
                Action = "Réactiver", Cible = "windowsdefender://network" });

        // Mises à jour
        int.TryParse(Reg(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild")?.ToString(), out var build);
        // DisplayVersion is only added to the Windows 11 title when it is not empty.
        var ver = Reg(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion")?.ToString() ?? "";
        // A build below 22000 is reported as Windows 10. A build of 0 (value missing or not a
        // number) adds no version verdict at all.
        if (build > 0 && build < 22000)
            vers.Add(new Verif { Section = "Mises à jour de Windows", Etat = Etat.Probleme,
                Titre = "Windows 10 ne reçoit plus de mises à jour de sécurité",
                Detail = "Les failles découvertes ne sont plus corrigées. Passe à Windows 11 si ton PC est compatible, sinon demande conseil.",
                Action = "Vérifier Windows 11", Cible = "ms-settings:windowsupdate" });
        else if (build >= 22000)
            vers.Add(new Verif { Section = "Mises à jour de Windows", Etat = Etat.Ok, Titre = "Windows 11" + (ver != "" ? " " + ver : ""),
                Detail = $"Version suivie par Microsoft (build {build})." });

        // Keeps the most recent hotfix installation date across all Win32_QuickFixEngineering
        // rows.
        DateTime? dernier = null;
        foreach (var o in Wmi(@"root\cimv2", "SELECT InstalledOn FROM Win32_QuickFixEngineering"))
        {
            string? txt = o["InstalledOn"]?.ToString();
            // InstalledOn is parsed first as US month/day, then in the current culture. A date
            // more than one day in the future is ignored, and rows that cannot be parsed are
            // skipped. When no row parses, no update-age verdict is added.
            if (DateTime.TryParse(txt, System.Globalization.CultureInfo.GetCultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out var dt) ||
                DateTime.TryParse(txt, out dt))
                if (dt <= DateTime.Now.AddDays(1) && (dernier == null || dt > dernier)) dernier = dt;
        }
        if (dernier is { } d)
        {
            // Thresholds: 40 days or less is Ok, 41 to 90 is Attention, more is Problem. For
            // example, 55 days gives Attention with the text "il y a 55 jours". Cible is always
            // set, but Action is null when the result is Ok.
            var age = (DateTime.Now - d).TotalDays;
            var et = age <= 40 ? Etat.Ok : age <= 90 ? Etat.Attention : Etat.Probleme;
            vers.Add(new Verif { Section = "Mises à jour de Windows", Etat = et,
                Titre = "Dernière mise à jour installée : " + Jours(age),
                Detail = et == Etat.Ok ? "Windows installe ses correctifs de sécurité."
                                       : "Windows ne s'est pas mis à jour depuis longtemps : des failles connues restent ouvertes.",
                Action = et == Etat.Ok ? null : "Ouvrir Windows Update", Cible = "ms-settings:windowsupdate" });
        }
        // A reboot is needed if either registry key exists; their values are not read. Both keys
        // are disposed once the check is done.
        using (var requis = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
        using (var attente = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
        if (requis != null || attente != null)
            vers.Add(new Verif { Section = "Mises à jour de Windows", Etat = Etat.Attention,
                Titre = "Redémarrage nécessaire",
                Detail = "Des mises à jour attendent un redémarrage pour être installées. « Arrêter » ne suffit pas : choisis « Redémarrer »." });

        // UAC
        bool uac = N(Reg(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA")) != 0;
        // EnableLUA counts as off only when it is explicitly 0. A missing value reads as -1, so
        // UAC is then treated as on.
        vers.Add(!uac
            ? new Verif { Section = "Pare-feu et réseau", Etat = Etat.Probleme, Titre = "Contrôle de compte d'utilisateur désactivé",
                          Detail = "N'importe quel programme peut modifier Windows sans te demander. Réactive-le (Panneau de configuration › Comptes d'utilisateurs).",
                          Action = "Ouvrir le réglage", Cible = "useraccountcontrolsettings.exe" }
            : new Verif { Section = "Pare-feu et réseau", Etat = Etat.Ok, Titre = "Contrôle de compte d'utilisateur actif",
                          Detail = "Windows te demande ton accord avant qu'un programme modifie le système." });

        // Signes d'intrusion
        bool proxy = N(Reg(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyEnable")) == 1;
        // A proxy switch equal to 1 or any auto-configuration script URL triggers the warning.
        // When both are set, the message names the proxy server, which is read again from the
        // registry just for the text.
        string? pac = Reg(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", "AutoConfigURL")?.ToString();
        if (proxy || !string.IsNullOrEmpty(pac))
            vers.Add(new Verif { Section = "Signes d'intrusion de logiciels indésirables", Etat = Etat.Attention,
                Titre = "Ta connexion internet passe par un intermédiaire",
                Detail = "Un " + (proxy ? $"proxy ({Reg(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyServer")})"
                                         : $"script de configuration ({pac})") +
                         " est réglé. Normal en entreprise, suspect sur un PC personnel si tu ne l'as pas installé toi-même.",
                Action = "Voir le réglage", Cible = "ms-settings:network-proxy" });
        else
            vers.Add(new Verif { Section = "Signes d'intrusion de logiciels indésirables", Etat = Etat.Ok,
                Titre = "Connexion internet directe", Detail = "Aucun proxy n'intercepte ta navigation." });

        // Each hosts line is trimmed. Blank lines, comment lines and any line containing
        // "localhost" are dropped. The second whitespace-separated token is then kept as the
        // redirected name, and lines with a single token drop out. If the file cannot be read,
        // this check adds nothing.
        try
        {
            var hosts = File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts"))
                .Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith('#') && !x.Contains("localhost", StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1)).Where(x => x != null).ToList();
            // At most three names are listed. For example, 5 entries show the first three followed
            // by "et 2 autre(s)".
            vers.Add(hosts.Count == 0
                ? new Verif { Section = "Signes d'intrusion de logiciels indésirables", Etat = Etat.Ok, Titre = "Fichier hosts normal",
                              Detail = "Aucun site n'est redirigé en douce." }
                : new Verif { Section = "Signes d'intrusion de logiciels indésirables", Etat = Etat.Attention,
                              Titre = $"{hosts.Count} site(s) redirigé(s) par le fichier hosts",
                              Detail = string.Join(", ", hosts.Take(3)) + (hosts.Count > 3 ? $" et {hosts.Count - 3} autre(s)" : "") +
                                       ". Certains logiciels le font volontairement, des logiciels malveillants aussi. Demande conseil si tu ne sais pas pourquoi." });
        }
        catch { }

        // Callers receive the verdicts in the order they were added and can group them by Section.
        return vers;
    }

    /// <summary>Lance une analyse rapide Defender. Retourne 0 si elle s'est bien passée.</summary>
    public static async Task<int> AnalyseRapide()
    {
        // Returns -1 when MpCmdRun is absent, kept separate from the scanner's own exit codes.
        // Otherwise the method runs the scan with no window and waits for it to finish before
        // returning its exit code.
        if (!File.Exists(MpCmdRun)) return -1;
        using var p = Process.Start(new ProcessStartInfo(MpCmdRun, "-Scan -ScanType 1")
        { UseShellExecute = false, CreateNoWindow = true });
        await p.WaitForExitAsync();
        return p.ExitCode;
    }

    /// <summary>
    /// Used to decide whether a scan can be offered at all.
    /// </summary>
    public static bool DefenderDisponible() => File.Exists(MpCmdRun);

    // ══════════════════════════════════════  MATÉRIEL ET SANTÉ

    public static Materiel LireMateriel()
    {
        // Fills a Materiel snapshot step by step. Each step guards itself, so a missing source
        // leaves its fields at their defaults or at -1, and the snapshot is still returned.
        var m = new Materiel();

        // Disques physiques : santé, technologie, chauffe, usure, erreurs de lecture
        string? diskC = Wmi(@"root\Microsoft\Windows\Storage", "SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter = 'C'")
                        .Select(p => N(p["DiskNumber"]).ToString()).FirstOrDefault();
        // diskC holds the disk number of the partition with drive letter C, turned into a string.
        // Each physical disk whose DeviceId matches it is flagged as the Windows disk.
        foreach (var p in Wmi(@"root\Microsoft\Windows\Storage", "SELECT * FROM MSFT_PhysicalDisk"))
        {
            long media = N(p["MediaType"]), bus = N(p["BusType"]);
            // MediaType 4 gives an SSD label (NVMe when BusType is 17), MediaType 3 gives a
            // hard-disk label, BusType 7 gives a USB label, and anything else gives the generic
            // "Disque". Conseils tests these exact labels.
            string techno = media == 4 ? (bus == 17 ? "SSD NVMe" : "SSD") : media == 3 ? "Disque dur (HDD)" : bus == 7 ? "Disque USB" : "Disque";
            // -1 means unknown for every reliability counter. BilanSante shows a value only when
            // it is positive or non-negative.
            int temp = -1, usure = -1; long heures = -1, erreurs = -1;
            try
            {
                // If several reliability-counter objects are related to a disk, the last one read
                // wins. If the query fails, the counters stay at -1.
                foreach (var c in p.GetRelated("MSFT_StorageReliabilityCounter").OfType<ManagementObject>())
                { temp = (int)N(c["Temperature"]); usure = (int)N(c["Wear"]); heures = N(c["PowerOnHours"]); erreurs = N(c["ReadErrorsUncorrected"]); }
            }
            catch { }
            // Tuple order: name, label, size in bytes, health code, temperature, wear, hours,
            // uncorrected read errors, is-Windows-disk. BilanSante and Conseils read these fields
            // by name.
            m.Disques.Add((p["FriendlyName"]?.ToString()?.Trim() ?? "Disque", techno, N(p["Size"]), (int)N(p["HealthStatus"]),
                temp, usure, heures, erreurs, p["DeviceId"]?.ToString() == diskC));
        }
        // Panne annoncée par l'autodiagnostic SMART d'un disque
        m.PanneAnnoncee = Wmi(@"root\wmi", "SELECT PredictFailure FROM MSStorageDriver_FailurePredictStatus")
            .Any(o => o["PredictFailure"] is bool b && b);

        // Mémoire
        var os = Wmi(@"root\cimv2", "SELECT TotalVisibleMemorySize, FreePhysicalMemory, LastBootUpTime FROM Win32_OperatingSystem").FirstOrDefault();
        // FreePhysicalMemory is in kilobytes, so it is multiplied by 1024 to get bytes.
        if (os != null)
        {
            m.RamLibre = N(os["FreePhysicalMemory"]) * 1024;
            // LastBootUpTime is a WMI (DMTF) date string. If conversion fails, DemarreLe stays
            // unset and the reboot checks are skipped.
            try { m.DemarreLe = ManagementDateTimeConverter.ToDateTime(os["LastBootUpTime"]?.ToString()); } catch { }
        }
        var barrettes = Wmi(@"root\cimv2", "SELECT Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType FROM Win32_PhysicalMemory");
        m.Barrettes = barrettes.Count;
        // The total is the sum of the memory modules' Capacity values in bytes, with unknown
        // values counted as 0.
        m.RamTotale = barrettes.Sum(b => Math.Max(0, N(b["Capacity"])));
        // When no module reports a capacity, the total falls back to the visible memory size (in
        // kilobytes), so memory verdicts can still appear.
        if (m.RamTotale <= 0 && os != null) m.RamTotale = N(os["TotalVisibleMemorySize"]) * 1024;   // secours (machines virtuelles)
        var b0 = barrettes.FirstOrDefault();
        if (b0 != null)
        {
            // The type code and the speed are read from the first module only. A type code not in
            // the table gives an empty string, and the type is then left out of the texts.
            m.RamType = N(b0["SMBIOSMemoryType"]) switch { 34 => "DDR5", 26 => "DDR4", 24 => "DDR3", 30 => "LPDDR4", 35 => "LPDDR5", _ => "" };
            // ConfiguredClockSpeed is preferred, with Speed as the fallback. When both are
            // unknown, RamVitesse is empty.
            long mhz = N(b0["ConfiguredClockSpeed"]); if (mhz <= 0) mhz = N(b0["Speed"]);
            m.RamVitesse = mhz > 0 ? mhz + " MHz" : "";
        }
        var plateforme = Wmi(@"root\cimv2", "SELECT MemoryDevices, MaxCapacityEx, MaxCapacity FROM Win32_PhysicalMemoryArray");
        // The number of slots is added up across all memory arrays, with unknown counts treated as
        // 0.
        m.Emplacements = (int)plateforme.Sum(t => Math.Max(0, N(t["MemoryDevices"])));
        // The maximum is MaxCapacityEx, or MaxCapacity when that is not positive, in kilobytes and
        // added up across arrays. For example, 33,554,432 KiB gives 32 GiB.
        m.RamMax = plateforme.Sum(t => { long mo = N(t["MaxCapacityEx"]); if (mo <= 0) mo = N(t["MaxCapacity"]); return Math.Max(0, mo) * 1024; });

        // Durée du dernier démarrage (événement Windows 100) — les 5 dernières mesures
        foreach (var e in Evenements("Microsoft-Windows-Diagnostics-Performance/Operational",
                                     "*[System[EventID=100]]", 5))
        {
            // BootTime is read from the event XML in milliseconds and converted to whole seconds.
            // For example, 45,300 gives 45. The events come newest first, with at most 5 read.
            var m2 = Regex.Match(e.ToXml(), @"Name=[""']BootTime[""']>(\d+)<");
            if (m2.Success) m.DureesDemarrage.Add(int.Parse(m2.Groups[1].Value) / 1000);
        }

        // Usure de la batterie (portables uniquement)
        long design = Wmi(@"root\wmi", "SELECT DesignedCapacity FROM BatteryStaticData").Select(o => N(o["DesignedCapacity"])).FirstOrDefault();
        // Wear = 100 − 100·full/design, clamped to 0..100. For example, a design capacity of
        // 50,000 and a full charge of 40,000 give 20 %. Without a battery the queries return
        // nothing, FirstOrDefault gives 0, and UsureBatterie stays null.
        long full = Wmi(@"root\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity").Select(o => N(o["FullChargedCapacity"])).FirstOrDefault();
        if (design > 0 && full > 0) m.UsureBatterie = (int)Math.Clamp(100 - 100.0 * full / design, 0, 100);

        // Version de Windows et prérequis Windows 11
        int.TryParse(Reg(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild")?.ToString(), out int b);
        // A build that cannot be parsed leaves 0, which Conseils treats as "unknown version".
        m.Build = b;
        var versionAffichee = Reg(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion");
        // The label depends only on the 22000 build threshold, the same one BilanSecurite uses.
        m.VersionWindows = (b >= 22000 ? "Windows 11" : "Windows 10") + (versionAffichee != null ? " " + versionAffichee : "");
        var tpm = Wmi(@"root\cimv2\Security\MicrosoftTpm", "SELECT SpecVersion FROM Win32_Tpm").FirstOrDefault();
        // True only when SpecVersion starts with "2.0"; no TPM, or a failed query, gives false.
        m.Tpm2 = tpm?["SpecVersion"]?.ToString()?.StartsWith("2.0") == true;
        long sb = N(Reg(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled"));
        // Three states: null when the registry value is absent, true for 1, false for any other
        // value.
        m.SecureBoot = sb < 0 ? null : sb == 1;
        // If drive C cannot be read, LibreC and TotalC stay 0. Both BilanSante and Conseils check
        // TotalC > 0 before using them.
        try { var ci = new DriveInfo("C"); m.LibreC = ci.AvailableFreeSpace; m.TotalC = ci.TotalSize; } catch { }

        return m;
    }

    /// <summary>Dernières durées de démarrage connues (événement Windows 100), de la plus ancienne à la plus récente.</summary>
    public static List<(DateTime quand, int secondes)> Demarrages(int max)
    {
        // Reads up to max boot events. Events without a TimeCreated are skipped, and the list is
        // reversed so the oldest comes first.
        var l = new List<(DateTime, int)>();
        foreach (var e in Evenements("Microsoft-Windows-Diagnostics-Performance/Operational", "*[System[EventID=100]]", max))
        {
            var m = Regex.Match(e.ToXml(), @"Name=[""']BootTime[""']>(\d+)<");
            if (m.Success && e.TimeCreated is { } t) l.Add((t, int.Parse(m.Groups[1].Value) / 1000));
        }
        l.Reverse();
        return l;
    }

    /// <summary>
    /// Values below 1 GiB are shown in Mo, others in Go, with no decimals. For example, 536,870,912
    /// gives "512 Mo", and 1.5 GiB rounds to "2 Go".
    /// </summary>
    private static string Go(long octets) => octets < 1024L * 1024 * 1024 ? $"{octets / 1048576.0:F0} Mo" : $"{octets / 1073741824.0:F0} Go";

    // ══════════════════════════════════════  BILAN SANTÉ

    public static List<Verif> BilanSante(Materiel m)
    {
        // Turns the Materiel snapshot into health verdicts. Only the memory-test, crash and
        // power-loss checks read event logs live.
        var vers = new List<Verif>();

        // Disques
        if (m.PanneAnnoncee)
            vers.Add(new Verif { Section = "Disques", Etat = Etat.Probleme,
                Titre = "Un disque annonce une panne prochaine",
                Detail = "Son autodiagnostic (SMART) signale un risque de panne. Sauvegarde tes fichiers importants dès maintenant, puis appelle-nous." });
        // Details show only known values. Wear is shown only when the label starts with "SSD".
        foreach (var d in m.Disques)
        {
            var infos = new List<string> { d.techno, Go(d.taille) };
            if (d.temp > 0) infos.Add(d.temp + " °C");
            if (d.usure >= 0 && d.techno.StartsWith("SSD")) infos.Add("usure " + d.usure + " %");
            if (d.heures > 0) infos.Add(d.heures.ToString("N0") + " h d'utilisation");
            // Health code 2 gives Problem. Health code 1, wear of 80 or more, any uncorrected read
            // error, or 60 °C or more gives Attention. The comment text picks the first of these
            // reasons in that order; for example, health 0 with wear 85 and 65 °C shows the wear
            // message. Health 1 alone shows the generic warning.
            var et = d.sante == 2 ? Etat.Probleme
                   : d.sante == 1 || d.usure >= 80 || d.erreurs > 0 || d.temp >= 60 ? Etat.Attention : Etat.Ok;
            string commentaire = et == Etat.Probleme ? "Windows le signale en mauvaise santé : sauvegarde tes fichiers et prévois son remplacement."
                : et == Etat.Attention ? (d.usure >= 80 ? "SSD très usé : prévois son remplacement et garde une sauvegarde à jour."
                    : d.erreurs > 0 ? $"{d.erreurs} erreur(s) de lecture non corrigée(s) : surveille-le et sauvegarde tes fichiers."
                    : d.temp >= 60 ? "Il chauffe beaucoup : vérifie que les aérations du PC ne sont pas bouchées."
                    : "Windows signale un avertissement sur ce disque.")
                : "En bonne santé.";
            vers.Add(new Verif { Section = "Disques", Etat = et, Titre = d.nom + (d.estWindows ? " (Windows)" : ""),
                Detail = string.Join(" · ", infos) + ". " + commentaire });
        }
        // Free-space thresholds: below 10 % is Problem and below 20 % is Attention. For example,
        // 50 GB free out of 500 is 10 %, so Attention with the advice to free space.
        if (m.TotalC > 0)
        {
            double pct = 100.0 * m.LibreC / m.TotalC;
            vers.Add(new Verif { Section = "Disques", Etat = pct < 10 ? Etat.Probleme : pct < 20 ? Etat.Attention : Etat.Ok,
                Titre = $"Espace libre sur C: {Go(m.LibreC)} ({pct:F0} %)",
                Detail = pct < 20 ? "Windows a besoin d'au moins 15 à 20 % d'espace libre pour rester rapide et se mettre à jour." : "Suffisant pour que Windows reste rapide.",
                Action = pct < 20 ? "Libérer de l'espace" : null, Cible = "nav:POptim" });
        }

        // Mémoire
        if (m.RamTotale > 0)
        {
            // Percent in use = (total − free) / total. Below 4 GiB gives Problem; below 8 GiB, or
            // more than 85 % in use, gives Attention. The advice text checks usage before size.
            double pct = 100.0 * (m.RamTotale - m.RamLibre) / m.RamTotale;
            string details = $"{m.Barrettes} barrette(s)" + (m.RamType != "" ? " " + m.RamType : "") + (m.RamVitesse != "" ? " à " + m.RamVitesse : "") + $". Utilisée en ce moment : {pct:F0} %.";
            Etat et = m.RamTotale < 4L * 1073741824 ? Etat.Probleme : m.RamTotale < 8L * 1073741824 || pct > 85 ? Etat.Attention : Etat.Ok;
            vers.Add(new Verif { Section = "Mémoire", Etat = et, Titre = "Mémoire vive : " + Go(m.RamTotale),
                Detail = details + (et == Etat.Ok ? "" : pct > 85 ? " Ferme les programmes inutiles (onglet Programmes lourds)." : " C'est peu pour Windows 11 et un navigateur moderne.") });
        }
        // Only the single newest memory-diagnostics result is read. Event 1202 is reported as
        // errors found; any other matching event counts as a clean test.
        var mem = Evenements("System", "*[System[Provider[@Name='Microsoft-Windows-MemoryDiagnostics-Results'] and (EventID=1201 or EventID=1202)]]", 1).FirstOrDefault();
        if (mem == null)
            vers.Add(new Verif { Section = "Mémoire", Etat = Etat.Info, Titre = "Aucun test de la mémoire récent",
                Detail = "Si ton PC plante ou redémarre tout seul, teste la mémoire. Windows le fait au prochain redémarrage (environ 15 minutes).",
                Action = "Tester la mémoire", Cible = "mdsched" });
        else if (mem.Id == 1202)
            vers.Add(new Verif { Section = "Mémoire", Etat = Etat.Probleme, Titre = "Le dernier test a trouvé des erreurs de mémoire",
                Detail = $"Test du {mem.TimeCreated:dd/MM/yyyy}. Une barrette est probablement défectueuse : c'est une cause fréquente d'écrans bleus. Appelle-nous." });
        else
            vers.Add(new Verif { Section = "Mémoire", Etat = Etat.Ok, Titre = "Mémoire testée sans erreur",
                Detail = $"Dernier test du {mem.TimeCreated:dd/MM/yyyy}.", Action = "Refaire le test", Cible = "mdsched" });

        // Plantages
        var bsod = Evenements("System", "*[System[Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001 and " + Depuis30Jours + "]]");
        // The count covers the last 30 days, capped by Evenements' default of 300 records.
        if (bsod.Count == 0)
            vers.Add(new Verif { Section = "Plantages des 30 derniers jours", Etat = Etat.Ok, Titre = "Aucun écran bleu", Detail = "Windows n'a enregistré aucun plantage système." });
        else
        {
            // The code shown is the first space-separated word of the first property of the newest
            // event. If there is none, the code is left out of the text.
            string code = bsod[0].Properties.Count > 0 ? bsod[0].Properties[0].Value?.ToString()?.Split(' ')[0] : "";
            vers.Add(new Verif { Section = "Plantages des 30 derniers jours", Etat = Etat.Probleme,
                Titre = $"{bsod.Count} écran(s) bleu(s)",
                Detail = $"Le dernier le {bsod[0].TimeCreated:dd/MM/yyyy à HH:mm}" + (string.IsNullOrEmpty(code) ? "" : $" (code {code})") + ". Note ce code : il aide le technicien à trouver la cause.",
                Action = "Voir le guide", Cible = "https://depannage.example/ecran-bleu.html" });
        }
        // Power losses: 3 or more in 30 days give Problem, 1 or 2 give Attention, and none adds no
        // verdict.
        var coupures = Evenements("System", "*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41 and " + Depuis30Jours + "]]");
        if (coupures.Count > 0)
            vers.Add(new Verif { Section = "Plantages des 30 derniers jours", Etat = coupures.Count >= 3 ? Etat.Probleme : Etat.Attention,
                Titre = $"{coupures.Count} arrêt(s) brutal(aux)",
                Detail = $"Le PC s'est éteint sans passer par « Arrêter » (coupure de courant, bouton maintenu, plantage…), le dernier le {coupures[0].TimeCreated:dd/MM/yyyy}." });
        // Crashed programs are grouped by their first event property, ignoring case, and the three
        // most frequent are kept. Attention applies only when the most frequent one crashed 3
        // times or more; otherwise the verdict is Info.
        var appli = Evenements("Application", "*[System[Provider[@Name='Application Error'] and EventID=1000 and " + Depuis30Jours + "]]")
            .Select(e => e.Properties.Count > 0 ? e.Properties[0].Value?.ToString() : null)
            .Where(x => !string.IsNullOrEmpty(x)).GroupBy(x => x!, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).Take(3).ToList();
        if (appli.Count == 0)
            vers.Add(new Verif { Section = "Plantages des 30 derniers jours", Etat = Etat.Ok, Titre = "Aucun programme planté", Detail = "Aucune fermeture inattendue de programme." });
        else
            vers.Add(new Verif { Section = "Plantages des 30 derniers jours", Etat = appli[0].Count() >= 3 ? Etat.Attention : Etat.Info,
                Titre = "Programmes qui se sont fermés tout seuls",
                Detail = string.Join(" · ", appli.Select(g => $"{g.Key} ({g.Count()} fois)")) + ". Le plus souvent, une mise à jour ou une réinstallation du programme règle le problème." });

        // Démarrage
        if (m.DureesDemarrage.Count > 0)
        {
            // The average is truncated to whole seconds. Above 120 gives Problem and above 60
            // gives Attention; for example, 45, 70 and 80 average to 65, so Attention.
            int moy = (int)m.DureesDemarrage.Average();
            var et = moy > 120 ? Etat.Probleme : moy > 60 ? Etat.Attention : Etat.Ok;
            vers.Add(new Verif { Section = "Démarrage", Etat = et, Titre = $"Démarrage de Windows : environ {moy} secondes",
                Detail = $"Moyenne des {m.DureesDemarrage.Count} derniers démarrages, mesurée par Windows. " +
                         (et == Etat.Ok ? "C'est correct." : "C'est lent : désactive les programmes inutiles au démarrage."),
                Action = et == Etat.Ok ? null : "Gérer le démarrage", Cible = "nav:PDemarrage" });
        }
        if (m.DemarreLe is { } depuis)
        {
            // More than 7 days since the last boot gives Attention. Jours turns shorter spans into
            // "aujourd'hui", "hier" or "il y a N jours".
            double jours = (DateTime.Now - depuis).TotalDays;
            vers.Add(jours <= 7
                ? new Verif { Section = "Démarrage", Etat = Etat.Ok, Titre = "Dernier redémarrage : " + Jours(jours), Detail = "Windows a été remis à zéro récemment." }
                : new Verif { Section = "Démarrage", Etat = Etat.Attention, Titre = $"Pas de vrai redémarrage depuis {Math.Floor(jours)} jours",
                              Detail = "Avec le démarrage rapide, « Arrêter » ne remet pas Windows à zéro. Choisis « Redémarrer » au moins une fois par semaine : beaucoup de lenteurs disparaissent." });
        }

        // Batterie
        if (m.UsureBatterie is { } u)
            vers.Add(new Verif { Section = "Batterie", Etat = u < 40 ? Etat.Ok : u < 60 ? Etat.Attention : Etat.Probleme,
                Titre = "Batterie usée à " + u + " %",
                Detail = u >= 40 ? "Elle tient nettement moins longtemps qu'à l'origine. Une batterie de remplacement redonne de l'autonomie."
                                 : "Elle garde l'essentiel de sa capacité d'origine." });

        // The battery verdict uses 40 % and 60 % wear as its thresholds. Below 40 % the text says
        // the battery keeps most of its capacity.
        return vers;
    }

    // ══════════════════════════════════════  CONSEILS

    public static List<Verif> Conseils(Materiel m, int demarrageActifs)
    {
        // Builds upgrade advice from the snapshot plus the count of active startup programs. A "Le
        // plus utile pour ton PC" item is always present in the result, either real advice or the
        // fallback added at the end.
        var vers = new List<Verif>();

        // Disque de Windows
        var disqueWindows = m.Disques.FirstOrDefault(d => d.estWindows);
        // When no disk is flagged as the Windows disk, FirstOrDefault returns the default tuple
        // whose nom is null, and neither branch runs. The test relies on the hard-disk label that
        // LireMateriel produces.
        if (disqueWindows.nom != null && disqueWindows.techno.StartsWith("Disque dur"))
            vers.Add(new Verif { Section = "Le plus utile pour ton PC", Etat = Etat.Attention,
                Titre = "Remplace le disque dur par un SSD",
                Detail = "Windows est installé sur un disque dur mécanique. Avec un SSD, le PC démarre et ouvre les programmes 3 à 5 fois plus vite : c'est l'amélioration la plus rentable sur un PC lent. Un SSD de 500 Go suffit pour la plupart des usages, et tes fichiers peuvent être transférés.",
                Action = "Demander conseil", Cible = Liens.Aide });
        else if (disqueWindows.nom != null)
            vers.Add(new Verif { Section = "Déjà bien", Etat = Etat.Ok, Titre = "Windows est sur un " + disqueWindows.techno,
                Detail = "Rien à changer de ce côté : c'est déjà le plus rapide." });

        // Mémoire
        if (m.RamTotale > 0)
        {
            // Memory is rounded to whole GiB, so 7.8 GiB counts as 8 and falls into the "under 16"
            // advice instead of the "under 8" one.
            long go = (long)Math.Round(m.RamTotale / 1073741824.0);
            // Free slots = Emplacements − Barrettes. The "all slots full" sentence appears only
            // when the slot count is known (above 0), and the maximum only when RamMax is
            // positive.
            string detail = (m.Emplacements > m.Barrettes
                ? $" Ton PC a {m.Emplacements - m.Barrettes} emplacement(s) libre(s) : on peut ajouter une barrette{(m.RamType != "" ? " " + m.RamType : "")}{(m.RamVitesse != "" ? " à " + m.RamVitesse : "")}."
                : (m.Emplacements > 0 ? " Tous les emplacements sont occupés : il faudra remplacer une barrette par une plus grande." : ""))
                + (m.RamMax > 0 ? " Maximum supporté : " + Go(m.RamMax) + "." : "");
            if (go < 8)
                vers.Add(new Verif { Section = "Le plus utile pour ton PC", Etat = Etat.Attention,
                    Titre = $"Passe à 8 Go de mémoire, idéalement 16 Go (actuellement {go} Go)",
                    Detail = $"Avec {go} Go, Windows 11 et quelques onglets suffisent à saturer la mémoire : le PC rame dès qu'on fait deux choses à la fois." + detail + " Sur certains portables, la mémoire est soudée : vérifie avec nous avant d'acheter.",
                    Action = "Demander conseil", Cible = Liens.Aide });
            else if (go < 16)
                vers.Add(new Verif { Section = "À envisager", Etat = Etat.Info,
                    Titre = $"16 Go de mémoire pour plus de confort (actuellement {go} Go)",
                    Detail = $"{go} Go suffisent pour un usage courant. Si tu gardes beaucoup d'onglets ouverts ou fais de la retouche photo, 16 Go rendent le PC plus fluide." + detail,
                    Action = "Demander conseil", Cible = Liens.Aide });
            else
                vers.Add(new Verif { Section = "Déjà bien", Etat = Etat.Ok, Titre = $"{go} Go de mémoire", Detail = "Largement suffisant pour un usage courant." });
        }

        // Disque presque plein
        if (m.TotalC > 0 && m.LibreC * 100 / m.TotalC < 15)
            vers.Add(new Verif { Section = "Le plus utile pour ton PC", Etat = Etat.Attention, Titre = "Libère de la place sur C:",
                Detail = "Il reste " + Go(m.LibreC) + " : en dessous de 15 %, Windows ralentit et peut ne plus se mettre à jour. Lance l'optimisation, puis regarde l'Espace disque pour déplacer tes vidéos et photos sur un disque externe.",
                Action = "Optimiser", Cible = "nav:POptim" });

        // Windows 10
        if (m.Build > 0 && m.Build < 22000)
        {
            // Compatible requires TPM 2.0 and a Secure Boot state that is not explicitly off. An
            // unknown (null) Secure Boot state still counts as compatible.
            bool compatible = m.Tpm2 == true && m.SecureBoot != false;
            vers.Add(new Verif { Section = "Le plus utile pour ton PC", Etat = Etat.Attention,
                Titre = "Quitte Windows 10, qui n'est plus sécurisé",
                Detail = compatible
                    ? "Ton PC dispose du TPM 2.0 nécessaire : il est probablement compatible avec Windows 11 (mise à niveau gratuite)."
                    : "Ton PC ne semble pas avoir tous les prérequis de Windows 11 (TPM 2.0, démarrage sécurisé). Selon le cas, un réglage du BIOS suffit, ou il est temps d'envisager un nouveau PC.",
                Action = "Demander conseil", Cible = Liens.Aide });
        }

        // Batterie
        if (m.UsureBatterie is { } u && u >= 40)
            vers.Add(new Verif { Section = "À envisager", Etat = Etat.Info, Titre = "Change la batterie",
                Detail = $"Elle a perdu {u} % de sa capacité. Une batterie neuve redonne l'autonomie d'origine, pour bien moins cher qu'un nouveau portable.",
                Action = "Demander conseil", Cible = Liens.Aide });

        // Démarrage
        if (demarrageActifs > 8)
            vers.Add(new Verif { Section = "À envisager", Etat = Etat.Info, Titre = $"{demarrageActifs} programmes se lancent avec Windows",
                Detail = "Garde l'antivirus, le son et ce que tu utilises vraiment. Le reste ralentit chaque démarrage pour rien.",
                Action = "Gérer le démarrage", Cible = "nav:PDemarrage" });

        // Pas redémarré depuis longtemps
        if (m.DemarreLe is { } d && (DateTime.Now - d).TotalDays > 7)
            vers.Add(new Verif { Section = "À envisager", Etat = Etat.Info, Titre = "Redémarre ton PC chaque semaine",
                Detail = "« Arrêter » garde Windows en veille prolongée. Un vrai « Redémarrer » vide la mémoire et termine les mises à jour." });

        // Disque qui faiblit
        if (m.PanneAnnoncee || m.Disques.Any(disque => disque.sante >= 1 && disque.sante <= 2))
            vers.Insert(0, new Verif { Section = "Le plus utile pour ton PC", Etat = Etat.Probleme, Titre = "Sauvegarde tes fichiers maintenant",
                Detail = "Un disque montre des signes de faiblesse. Copie tes photos et documents sur un disque externe ou un cloud, puis appelle-nous pour le remplacer.",
                Action = "Demander conseil", Cible = Liens.Aide });

        // Rien à signaler en critique
        if (!vers.Any(v => v.Section == "Le plus utile pour ton PC"))
            vers.Insert(0, new Verif { Section = "Le plus utile pour ton PC", Etat = Etat.Ok, Titre = "Aucune amélioration urgente",
                Detail = "Ton PC est bien équipé pour un usage courant. Garde l'entretien automatique activé et redémarre-le régulièrement." });

        // Backup advice, when a disk has health 1 or 2 or a failure is predicted, is inserted at
        // index 0. If no item in the top section exists, the "nothing urgent" item is inserted at
        // index 0 afterwards, so the top section always leads the list.
        return vers;
    }

    // Logiciels connus pour leurs publicités et barres d'outils à l'installation
    private static readonly string[] Indesirables = { "OneLaunch", "Wave Browser", "WebNavigator", "Shift Browser",
        "PC App Store", "Segurazo", "SAntivirus", "ByteFence", "Search Protect", "Conduit", "MyPCBackup",
        "Reimage", "Restoro", "Fortect", "PC Accelerate", "Driver Support", "Web Companion",
        "Advanced PC Cleaner", "Smart PC Fixer", "PC Optimizer Pro", "Mobogenie" };
}
