/*
 * Collects the PC's hardware and Windows details from WMI and from the Systeme and Memoire
 * helpers, and turns them into CarteInfo cards with plain-French summaries, detail lines, a
 * verdict and a colour. InfosPC.Lire builds every card in one pass, and EnTexte flattens the cards
 * into a plain-text sheet. TestDisque times a sequential write, a sequential read and random 4 Ko
 * reads on a temporary file opened without the Windows cache, and Juger maps the read speed to a
 * verdict. Trace is a bindable item whose Detail and Selected go through Observable's Set.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace TalteLin;

/// <summary>Une carte de « Ma config » : un composant, expliqué simplement, avec ses lignes de détail</summary>
public class CarteInfo
{
    public string Titre { get; set; } = "";
    public string Glyphe { get; set; } = "";
    public string Resume { get; set; } = "";
    public string Explication { get; set; } = "";
    public string Verdict { get; set; } = "";
    public string Couleur { get; set; } = "#3DDC97";
    public List<LigneInfo> Lignes { get; } = new();

    /// <summary>Ajoute une ligne, sauf si Windows n'a rien donné : une ligne vide n'apprend rien</summary>
    public void Ajouter(string nom, string? valeur)
    {
        // Callers rely on this filter: any detail they want hidden is passed as "" or null, which
        // is why so many lines below end in `: ""`.
        if (!string.IsNullOrEmpty(valeur)) Lignes.Add(new LigneInfo(nom, valeur));
    }
}

public record LigneInfo(string Nom, string Valeur);

// ===== Les vraies caracteristiques de l'ordinateur, pour l'ordinateur du proprietaire =====
// Les filtres : les faux materiels (VPN, cartes virtuelles...) ne doivent
// jamais etre confondus avec le vrai ordinateur.

public static class InfosPC
{
    /// <summary>
    /// Colours are kept as hex strings rather than brushes; Vert is also the default colour of a
    /// new CarteInfo.
    /// </summary>
    const string Vert = "#3DDC97", Orange = "#FF9F43", Rouge = "#FF6B6B", Bleu = "#7C9DFF";

    /// <summary>
    /// Thresholds are binary powers, 2^40 and 2^30 bytes. For example, 17179869184 bytes gives "16
    /// Go", and 536870912 bytes falls below 1 Go and gives "512 Mo".
    /// </summary>
    static string Go(long o) => o >= 1099511627776 ? (o / 1099511627776.0).ToString("0.#") + " To" : o >= 1073741824 ? (o / 1073741824.0).ToString("0.#") + " Go" : (o / 1048576.0).ToString("0") + " Mo";
    /// <summary>
    /// Whitespace is collapsed before the marks are removed, so "Intel(R) Core(TM)  i5" becomes
    /// "Intel Core i5".
    /// </summary>
    static string Propre(object? o) => Regex.Replace(o?.ToString() ?? "", @"\s+", " ").Replace("(R)", "").Replace("(TM)", "").Replace("(tm)", "").Trim();

    /// <summary>Toutes les caracteristiques, deja mises en page pour l'ecran (a l'oppose des fiches d'usine)</summary>
    public static List<CarteInfo> Lire()
    {
        var m = Systeme.LireMateriel();
        var cartes = new List<CarteInfo>();

        // Only the first processor row is used; without any row, no processor card is added at
        // all.
        var cpu = Systeme.Wmi(@"root\cimv2", "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, LoadPercentage FROM Win32_Processor").FirstOrDefault();
        if (cpu != null)
        {
            long coeurs = Systeme.N(cpu["NumberOfCores"]), fils = Systeme.N(cpu["NumberOfLogicalProcessors"]), mhz = Systeme.N(cpu["MaxClockSpeed"]);
            var c = new CarteInfo { Titre = "Processeur", Glyphe = "\uE950", Resume = Propre(cpu["Name"]),
                Explication = "Le cerveau du PC : il fait tous les calculs. Les cœurs sont des cerveaux qui travaillent en même temps : plus il y en a, plus le PC mène de tâches de front." };
            c.Ajouter("Cœurs", coeurs > 0 ? $"{coeurs} cœurs, {fils} fils d'exécution" : "");
            c.Ajouter("Fréquence maximale", mhz > 0 ? $"{mhz / 1000.0:0.0#} GHz" : "");
            long charge = Systeme.N(cpu["LoadPercentage"]);
            c.Ajouter("Occupé en ce moment", charge >= 0 ? $"{charge} %" : "");
            // Returns -1 when no plausible sensor reading exists, so the "T > 0" test hides the
            // line.
            int T = TemperatureCarteMere();
            c.Ajouter("Température (capteur de la carte mère)", T > 0 ? $"{T} °C" : "");
            // Cores decide both verdict and colour: 8 cores gives "Puissant" in green, 4 gives
            // "Correct" in green, 2 gives "Modeste" in orange, and an unknown count leaves the
            // verdict empty and the colour green.
            c.Verdict = coeurs >= 6 ? "Puissant : à l'aise pour tout, même le montage vidéo" : coeurs >= 4 ? "Correct pour un usage courant" : coeurs > 0 ? "Modeste : évite d'ouvrir trop de choses à la fois" : "";
            c.Couleur = coeurs >= 4 ? Vert : coeurs > 0 ? Orange : Vert;
            cartes.Add(c);
        }

        int charges = Memoire.Etat().PctOccupe;
        double ramGo = m.RamTotale / 1073741824.0;
        // The RAM card is always added, even when the total is unknown, in which case the summary
        // is "?".
        var ram = new CarteInfo { Titre = "Mémoire vive (RAM)", Glyphe = "\uE964", Resume = m.RamTotale > 0 ? Go(m.RamTotale) + (m.RamType != "" ? " " + m.RamType : "") : "?",
            Explication = "Le plan de travail du PC : il y pose tout ce qui est ouvert. Plus il est grand, plus tu peux ouvrir d'onglets et de logiciels sans ralentir. Elle se vide à chaque arrêt." };
        ram.Ajouter("Utilisée en ce moment", charges >= 0 ? $"{charges} %" : "");
        ram.Ajouter("Vitesse", m.RamVitesse);
        // With both counts known, this reads "2 sur 4 emplacements". With only the module count it
        // shows that number alone, and otherwise nothing.
        ram.Ajouter("Barrettes", m.Emplacements > 0 ? $"{m.Barrettes} sur {m.Emplacements} emplacements" : m.Barrettes > 0 ? $"{m.Barrettes}" : "");
        // The board maximum is only worth showing when it exceeds what is installed.
        ram.Ajouter("Maximum accepté par la carte mère", m.RamMax > m.RamTotale ? Go(m.RamMax) : "");
        // Limits sit just under 16 and 8 Go, so a total reported as 15.8 Go still counts as
        // "Confortable" and 7.8 Go as "Suffisant".
        ram.Verdict = ramGo >= 15 ? "Confortable" : ramGo >= 7.5 ? "Suffisant pour un usage courant" : ramGo > 0 ? "Un peu juste pour Windows 11" : "";
        ram.Couleur = ramGo >= 7.5 ? Vert : ramGo > 0 ? Orange : Vert;
        cartes.Add(ram);

        foreach (var d in m.Disques)
        {
            // The drive type is recognised only by "HDD" appearing in the technology text;
            // anything else gets the SSD explanation.
            bool hdd = d.techno.Contains("HDD");
            var disque = new CarteInfo { Titre = d.estWindows ? "Disque principal (Windows)" : "Autre disque", Glyphe = "\uEDA2",
                Resume = d.techno + " · " + Go(d.taille),
                Explication = hdd ? "Un disque dur classique a un plateau qui tourne et une tête qui lit, comme un tourne-disque. Un SSD n'a aucune pièce mobile : il est 5 à 50 fois plus rapide."
                                  : "Un SSD garde tes fichiers dans des puces, sans pièce mobile. C'est ce qui rend un PC rapide au démarrage et à l'ouverture des logiciels." };
            disque.Ajouter("Modèle", d.nom);
            disque.Ajouter("Température", d.temp > 0 ? $"{d.temp} °C" : "");
            disque.Ajouter("Usure", d.usure >= 0 ? $"{d.usure} %" : "");
            disque.Ajouter("Heures d'utilisation", d.heures > 0 ? $"{d.heures:N0} h" : "");
            disque.Ajouter("Santé selon Windows", d.sante == 0 ? "Bonne" : d.sante == 1 ? "À surveiller" : d.sante == 2 ? "Mauvaise" : "");
            // Health 2 is checked first, so a failing SSD or disk always shows red, whatever its
            // type. A hard disk carrying Windows comes next, in orange.
            if (d.sante == 2) { disque.Verdict = "Disque en mauvaise santé : sauvegarde tes fichiers"; disque.Couleur = Rouge; }
            else if (hdd && d.estWindows) { disque.Verdict = "Le passage à un SSD rendrait ton PC beaucoup plus rapide"; disque.Couleur = Orange; }
            else { disque.Verdict = hdd ? "Parfait pour stocker photos et vidéos" : "Rapide"; disque.Couleur = Vert; }
            cartes.Add(disque);
        }

        foreach (var v in Systeme.Wmi(@"root\cimv2", "SELECT Name, AdapterRAM, DriverVersion, DriverDate, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController"))
        {
            string nom = Propre(v["Name"]);
            // Generic and remote display adapters do not describe real hardware, so they get no
            // card.
            if (nom.Contains("Basic Display", StringComparison.OrdinalIgnoreCase) || nom.Contains("Remote", StringComparison.OrdinalIgnoreCase)) continue;
            // The first pattern marks graphics built into the processor, and the second vetoes
            // names with discrete series numbers. So "Intel UHD Graphics 620" counts as
            // integrated, and "NVIDIA GeForce RTX 3060" matches neither pattern and counts as
            // dedicated.
            bool integree = Regex.IsMatch(nom, @"Intel.*(UHD|HD Graphics|Iris|Arc\(TM\) Graphics)|Radeon\(?T?M?\)? Graphics|Radeon Vega|Microsoft", RegexOptions.IgnoreCase) && !Regex.IsMatch(nom, @"Arc A\d|RX \d", RegexOptions.IgnoreCase);
            var g = new CarteInfo { Titre = "Carte graphique et écran", Glyphe = "\uE7F4", Resume = nom,
                Explication = "Elle dessine tout ce que tu vois à l'écran. Indispensable pour les jeux et le montage vidéo, beaucoup moins pour internet et la bureautique." };
            long H = Systeme.N(v["CurrentHorizontalResolution"]), V = Systeme.N(v["CurrentVerticalResolution"]), Hz = Systeme.N(v["CurrentRefreshRate"]);
            g.Ajouter("Type", integree ? "Intégrée au processeur" : "Dédiée (puce séparée)");
            // Resolution is shown only when the width is known, and a rate of 0 or 1 is dropped,
            // leaving for example "1920 × 1080 pixels, 60 images par seconde".
            g.Ajouter("Affichage", H > 0 ? $"{H} × {V} pixels" + (Hz > 1 ? $", {Hz} images par seconde" : "") : "");
            g.Ajouter("Version du pilote", v["DriverVersion"]?.ToString());
            // The WMI datetime string is converted to a local date; if it cannot be parsed, the
            // line is simply left out.
            try { if (v["DriverDate"] is string dd) g.Ajouter("Date du pilote", ManagementDateTimeConverter.ToDateTime(dd).ToString("dd/MM/yyyy")); } catch { }
            g.Verdict = integree ? "Parfaite pour internet, la bureautique et les vidéos" : "Prête pour les jeux et le montage";
            g.Couleur = Vert;
            cartes.Add(g);
        }

        var os = Systeme.Wmi(@"root\cimv2", "SELECT InstallDate, OSArchitecture FROM Win32_OperatingSystem").FirstOrDefault();
        var windows = new CarteInfo { Titre = "Windows", Glyphe = "\uE770", Resume = m.VersionWindows,
            Explication = "Le système qui fait tourner tout le reste. Ses mises à jour de sécurité bouchent les failles utilisées par les pirates : un Windows qui n'en reçoit plus devient risqué." };
        windows.Ajouter("Numéro de version", m.Build > 0 ? m.Build.ToString() : "");
        try { if (os?["InstallDate"] is string id) windows.Ajouter("Installé le", ManagementDateTimeConverter.ToDateTime(id).ToString("dd/MM/yyyy")); } catch { }
        windows.Ajouter("Architecture", os?["OSArchitecture"]?.ToString());
        // Uptime of 2.5 days shows as "2 j 12 h", and 3 h 20 min shows as "3 h 20 min".
        if (m.DemarreLe is DateTime dt) { var up = DateTime.Now - dt; windows.Ajouter("Allumé depuis", up.TotalDays >= 1 ? $"{(int)up.TotalDays} j {up.Hours} h" : $"{up.Hours} h {up.Minutes} min"); }
        windows.Ajouter("Puce de sécurité TPM 2.0", m.Tpm2 == true ? "Oui" : m.Tpm2 == false ? "Non" : "");
        windows.Ajouter("Démarrage sécurisé", m.SecureBoot == true ? "Activé" : m.SecureBoot == false ? "Désactivé" : "");
        bool vieux = m.Build > 0 && m.Build < 22000;   // moins de 22000 = Windows 10
        // An old build takes priority over the restart reminder; otherwise more than seven days
        // since boot gives the reminder, in blue.
        windows.Verdict = vieux ? "Windows 10 ne reçoit plus de mises à jour gratuites depuis le 14 octobre 2025" : (m.DemarreLe is DateTime up2 && (DateTime.Now - up2).TotalDays > 7 ? "Pense à redémarrer : ça termine les mises à jour" : "À jour et soutenu par Microsoft");
        windows.Couleur = vieux ? Orange : (m.DemarreLe is DateTime up3 && (DateTime.Now - up3).TotalDays > 7 ? Bleu : Vert);
        cartes.Add(windows);

        var ord = Systeme.Wmi(@"root\cimv2", "SELECT Manufacturer, Model FROM Win32_ComputerSystem").FirstOrDefault();
        var cm = Systeme.Wmi(@"root\cimv2", "SELECT Manufacturer, Product FROM Win32_BaseBoard").FirstOrDefault();
        var bios = Systeme.Wmi(@"root\cimv2", "SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS").FirstOrDefault();
        // Manufacturer and model are joined and trimmed, so a missing model leaves just the
        // manufacturer.
        var mod = new CarteInfo { Titre = "Modèle et carte mère", Glyphe = "\uE9F5", Resume = (Propre(ord?["Manufacturer"]) + " " + Propre(ord?["Model"])).Trim(),
            Explication = "La carte mère relie tous les composants entre eux. Le BIOS est le petit programme qui réveille le PC avant que Windows démarre." };
        mod.Ajouter("Carte mère", (Propre(cm?["Manufacturer"]) + " " + Propre(cm?["Product"])).Trim());
        mod.Ajouter("Version du BIOS", bios?["SMBIOSBIOSVersion"]?.ToString());
        try { if (bios?["ReleaseDate"] is string rd) mod.Ajouter("Date du BIOS", ManagementDateTimeConverter.ToDateTime(rd).ToString("dd/MM/yyyy")); } catch { }
        // No verdict is given for this card; it stays in the default green.
        mod.Verdict = "";
        cartes.Add(mod);

        var bat = Systeme.Wmi(@"root\cimv2", "SELECT EstimatedChargeRemaining, BatteryStatus FROM Win32_Battery").FirstOrDefault();
        // The battery card exists only when Win32_Battery returns a row, so desktops never get
        // one.
        if (bat != null)
        {
            // Only the first cycle-count row is read; with no row the default 0 hides the line.
            long cyc = Systeme.Wmi(@"root\wmi", "SELECT CycleCount FROM BatteryCycleCount").Select(o => Systeme.N(o["CycleCount"])).FirstOrDefault();
            var pile = new CarteInfo { Titre = "Batterie", Glyphe = "\uE83F", Resume = Systeme.N(bat["EstimatedChargeRemaining"]) + " % chargée",
                Explication = "Une batterie s'use un peu à chaque cycle de charge. Après 300 à 500 cycles, elle garde souvent 80 % de sa capacité d'origine : c'est normal." };
            pile.Ajouter("Usure", m.UsureBatterie is int u ? $"{u} % de capacité perdue" : "");
            pile.Ajouter("Cycles de charge", cyc > 0 ? cyc.ToString() : "");
            // Status codes 2 and 6 to 9 count as plugged in; every other code, including unknown
            // ones, shows "Non".
            long statut = Systeme.N(bat["BatteryStatus"]); pile.Ajouter("Branchée sur secteur", (statut == 2 || (statut >= 6 && statut <= 9)) ? "Oui" : "Non");
            // Wear under 20 % is green, 20 to 39 % is orange, and 40 % or more is red. Without a
            // wear figure the verdict stays empty.
            pile.Verdict = m.UsureBatterie is int us ? (us < 20 ? "En bonne santé" : us < 40 ? "Usure normale avec l'âge" : "Très usée : un remplacement redonnera de l'autonomie") : "";
            pile.Couleur = m.UsureBatterie is int u2 ? (u2 < 20 ? Vert : u2 < 40 ? Orange : Rouge) : Vert;
            cartes.Add(pile);
        }

        var net = new CarteInfo { Titre = "Réseau", Glyphe = "\uE701", Resume = "", Explication = "Le câble (Ethernet) est plus stable et plus rapide que le Wi-Fi. En Wi-Fi, la distance et les murs avec la box comptent beaucoup." };
        // Only adapters whose connection status is 2 are listed.
        foreach (var a in Systeme.Wmi(@"root\cimv2", "SELECT Name, Speed, NetConnectionID, PhysicalAdapter FROM Win32_NetworkAdapter WHERE NetConnectionStatus = 2"))
        {
            // An adapter that reports PhysicalAdapter as false is skipped; a missing value lets it
            // through to the name filter.
            if (a["PhysicalAdapter"] is bool b && !b) continue;
            string nom = a["Name"]?.ToString() ?? "";
            // Tunnels and virtual adapters are dropped by name so they never appear as the PC's
            // real connection.
            if (Regex.IsMatch(nom, @"TAP-|Virtual|VPN|Hyper-V|Loopback|Miniport|VirtualBox|VMware|WireGuard|Tailscale|ZeroTier", RegexOptions.IgnoreCase)) continue;
            long vit = Systeme.N(a["Speed"]);
            string conn = a["NetConnectionID"]?.ToString() ?? "";
            bool wifi = Regex.IsMatch(conn + " " + a["Name"], @"Wi-?Fi|Wireless|WLAN|802\.11", RegexOptions.IgnoreCase);
            // The first real adapter decides the summary; later ones only add detail lines keyed
            // by their connection name.
            if (net.Resume == "") net.Resume = wifi ? "Wi-Fi" : "Câble (Ethernet)";
            // Speed is added only between 0 and that upper limit. For example, 1000000000 shows "1
            // Gbit/s" and 100000000 shows "100 Mbit/s".
            net.Ajouter(conn, Propre(a["Name"]) + (vit > 0 && vit < 4611686018427387903 ? " · " + (vit >= 1e9 ? $"{vit / 1e9:0.#} Gbit/s" : $"{vit / 1e6:0} Mbit/s") : ""));
        }
        // With no adapter left after filtering, the card says "Non connecté" in orange instead of
        // being dropped.
        if (net.Resume == "") { net.Resume = "Non connecté"; net.Couleur = Orange; }
        cartes.Add(net);
        return cartes;
    }

    /// <summary>
    /// Returns the first thermal-zone reading inside the plausible range, rounded, or -1 when there
    /// is none.
    /// </summary>
    static int TemperatureCarteMere()
    {
        foreach (var o in Systeme.Wmi(@"root\wmi", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
        {
            // The value is taken as tenths of a kelvin: 3231 gives 323.1 - 273.15 = 49.95,
            // returned as 50.
            double C = Systeme.N(o["CurrentTemperature"]) / 10.0 - 273.15;
            if (C > 25 && C < 110) return (int)Math.Round(C);
        }
        return -1;
    }

    /// <summary>La fiche en texte simple, pour la coller et l'envoyer a un technicien</summary>
    public static string EnTexte(IEnumerable<CarteInfo> cartes)
    {
        // A header line is followed, for each card, by a blank line, a "== Titre : Resume" line
        // and its detail lines, indented three spaces; cards with no lines still get their header.
        var s = new StringBuilder($"Fiche TalteLin du {DateTime.Now:dd/MM/yyyy HH:mm}{Environment.NewLine}");
        foreach (var c in cartes)
        {
            s.AppendLine().AppendLine($"== {c.Titre} : {c.Resume}");
            foreach (var l in c.Lignes) s.AppendLine($"   {l.Nom} : {l.Valeur}");
        }
        return s.ToString();
    }
}

// ===== Test de vitesse reel du disque (fichier temporaire efface aussitot) =====

public class ResultatDisque { public double Ecriture, Lecture, Aleatoire; }

public static class TestDisque
{
    /// <summary>
    /// Every sequential read and write uses exactly this size, at offsets that are multiples of it.
    /// </summary>
    const int Bloc = 4 * 1024 * 1024;     // 4 Mo par bloc : comme une installation
    const long Taille = 128L * Bloc;      // 512 Mo
    const FileOptions SansCache = (FileOptions)0x20000000;   // FILE_FLAG_NO_BUFFERING : on vise le disque, pas la RAM

    /// <summary>Espace dont le test occupe le disque le temps de la mesure (il efface son fichier aussitot)</summary>
    public static long PlaceNecessaire => 3 * Taille;

    /// <summary>Ecrit 512 Mo puis les relit sur le disque demande (le plus souvent C:), en pur : SSD et disque dur y passent. Mesure honnete : acces direct, sans le cache de Windows</summary>
    public static Task<ResultatDisque> Mesurer(string lecteur, IProgress<(string etape, double pct, double mbs)> progres, CancellationToken stop) => Task.Run(() =>
    {
        // Sur C:, le temp de l'utilisateur est certain d'etre ecrivable ; sur un autre disque, la racine
        string dossier = lecteur.StartsWith("C", StringComparison.OrdinalIgnoreCase) ? Path.GetTempPath() : lecteur;
        // A fresh GUID name together with FileMode.CreateNew means an existing file is never
        // overwritten; a name clash would throw instead.
        string fichier = Path.Combine(dossier, $"TalteLin-vitesse-{Guid.NewGuid():N}.tmp");

        // Tampon epingle en memoire, aligne a la main sur 4096 octets : c'est ce qu'exige le mode sans cache
        var retenu = GC.AllocateUninitializedArray<byte>(Bloc + 4096, pinned: true);
        long adresse = Marshal.UnsafeAddrOfPinnedArrayElement(retenu, 0).ToInt64();
        // If the address modulo 4096 is 2624, the window starts 1472 bytes later; the outer modulo
        // makes an already aligned address give 0 rather than 4096.
        int decalage = (int)((4096 - adresse % 4096) % 4096);
        Memory<byte> bloc = retenu.AsMemory(decalage, Bloc);
        Random.Shared.NextBytes(bloc.Span);   // du bruit, pour qu'un SSD sans cache ne "triche" pas en repetant

        var r = new ResultatDisque();
        try
        {
            // The handle is created with the full 512 Mo size. Because the using declaration
            // belongs to the try block, the handle is closed before the finally block deletes the
            // file.
            using var f = File.OpenHandle(fichier, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, SansCache | FileOptions.WriteThrough | FileOptions.DeleteOnClose, Taille);
            var chrono = Stopwatch.StartNew();

            // 1) ECRITURE : 512 Mo, bloc apres bloc
            for (long done = 0; done < Taille; done += Bloc)
            {
                // Cancellation is checked before each block, and the OperationCanceledException
                // ends the task as cancelled; the finally block still removes the file.
                stop.ThrowIfCancellationRequested();
                RandomAccess.Write(f, bloc.Span, done);
                // The one-millisecond floor avoids dividing by zero on the first report.
                double s = Math.Max(chrono.Elapsed.TotalSeconds, 0.001);
                // Each phase fills one third of the bar. The first write block reports about 0.26
                // % and the last one 33.3 %; the speed is in decimal MB/s.
                progres.Report(("Écriture", 100.0 * (done + Bloc) / Taille / 3, (done + Bloc) / 1e6 / s));
            }
            // Speed is megabytes (10^6 bytes) per second over the whole phase: 512 Mo written in 2
            // s gives about 268 MB/s.
            r.Ecriture = (Taille / 1e6) / chrono.Elapsed.TotalSeconds;

            // 2) LECTURE directe : pour vraiment lire du disque et pas du cache
            chrono.Restart();
            // This reads back the same offsets that were written, into the same buffer, so no
            // extra memory is needed.
            for (long done = 0; done < Taille; done += Bloc)
            {
                stop.ThrowIfCancellationRequested();
                RandomAccess.Read(f, bloc.Span, done);
                double s = Math.Max(chrono.Elapsed.TotalSeconds, 0.001);
                // This phase reports from 33.3 % up to about 66.6 %.
                progres.Report(("Lecture", 33.3 + 100.0 * (done + Bloc) / Taille / 3, (done + Bloc) / 1e6 / s));
            }
            r.Lecture = (Taille / 1e6) / chrono.Elapsed.TotalSeconds;

            // 3) PETITS FICHIERS : la ou un vieux disque dur s'effondre, car sa tete saute d'un endroit a l'autre
            var petit = bloc[..4096];
            // 512 Mo / 4 Ko gives 131072 possible offsets, so every random read lies inside the
            // file on a 4096-byte boundary.
            long positions = Taille / 4096;           // le fichier est lu par morceaux de 4 Ko, a des endroits au hasard
            long nr = 0;
            chrono.Restart();
            // This phase runs for a fixed four seconds rather than a fixed amount of data, so a
            // slow disk simply completes fewer reads.
            while (chrono.Elapsed.TotalSeconds < 4)
            {
                stop.ThrowIfCancellationRequested();
                RandomAccess.Read(f, petit.Span, Random.Shared.NextInt64(positions) * 4096);
                nr++;
                // Reports are sent every 64 reads to limit progress traffic, and the percentage
                // grows from 66.6 toward 100 with elapsed time.
                if ((nr & 63) == 0) progres.Report(("Petits fichiers", 66.6 + chrono.Elapsed.TotalSeconds / 4 * 33.4, nr * 4096.0 / 1e6 / chrono.Elapsed.TotalSeconds));
            }
            r.Aleatoire = (nr * 4096.0 / 1e6) / chrono.Elapsed.TotalSeconds;
        }
        finally { try { File.Delete(fichier); } catch { } }
        return r;
    }, stop);

    /// <summary>Le verdict, en francais simple</summary>
    public static (string texte, string couleur, string conseil) Juger(ResultatDisque r)
    {
        // Only the sequential read speed decides the verdict; the write and random results are
        // ignored here. For example, 500 MB/s gives "Rapide".
        double L = r.Lecture;
        if (L >= 1500) return ("Fusée : un SSD NVMe parmi les plus rapides", "#3DDC97", "Ton disque n'est pas ce qui ralentit ton PC. Si ça rame, regarde plutôt le démarrage et la mémoire vive (RAM).");
        if (L >= 350) return ("Rapide : un bon SSD", "#3DDC97", "Ton disque est rapide. Garde au moins 15 % d'espace libre pour qu'il le reste.");
        if (L >= 150) return ("Correct, sans plus", "#FF9F43", "Un SSD récent serait 3 à 20 fois plus rapide. Si ton disque est presque plein, libère de la place : ça aide aussi.");
        return ("Lent : c'est sûrement lui qui fait ramer ton PC", "#FF6B6B", "Remplacer ce disque dur par un SSD est l'amélioration la plus efficace qui soit : démarrage 3 à 5 fois plus rapide. Un technicien peut t'aider à choisir et tout transférer.");
    }
}

/// <summary>Une transformation de TalteLin, vue par l'utilisateur</summary>
public class Trace : Observable
{
    public string Id { get; set; }
    public string Nom { get; set; }
    public string Explication { get; set; }
    public string Attention { get; set; } = "";
    string detail;
    /// <summary>
    /// Detail and Selected go through Observable's Set, while the other properties are plain
    /// auto-properties.
    /// </summary>
    public string Detail { get => detail; set => Set(ref detail, value); }   // ce que ca a fait, ou pourquoi on l'a saute
    bool sel;
    public bool Selected { get => sel; set => Set(ref sel, value); }
    /// <summary>
    /// Collapsed when Attention is null or empty, Visible otherwise.
    /// </summary>
    public Visibility AttentionVisible => string.IsNullOrEmpty(Attention) ? Visibility.Collapsed : Visibility.Visible;
}
