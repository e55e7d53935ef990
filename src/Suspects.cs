using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;

namespace TalteLin;

/// <summary>Ce qui colle les publicités aux navigateurs, et qu'aucun antivirus ne signale :
/// ce ne sont pas des virus, ce sont des logiciels publicitaires. On les cherche là où ils
/// le font toujours : dans les lancements automatiques, les dossiers de démarrage, les
/// tâches planifiées et les réglages de navigateur imposés sans personne derrière.</summary>
public class Suspect
{
    /// <summary>D'où vient l'élément : logiciel, démarrage, dossier Démarrage, tâche ou politique.</summary>
    public Genre Genre { get; set; }
    /// <summary>
    /// Type is the label shown to the user; Genre holds the same distinction as an enum.
    /// </summary>
    public string Type { get; set; } = "";
    public string? Nom { get; set; }
    /// <summary>Ce qui se lance, en clair : une commande, un chemin, un état.</summary>
    public string? Detail { get; set; }
    /// <summary>Pourquoi, en une ligne : l'argument décisif, pas la fiche entière.</summary>
    public string? Raison { get; set; }
    /// <summary>
    /// Every finding starts ticked.
    /// </summary>
    public bool Selected { get; set; } = true;

    /// <summary>Ce qu'il faut connaître pour supprimer l'élément, pas seulement le nommer.</summary>
    public string? Ruche { get; set; }      // "HKCU", "HKLM"
    public string? Cle { get; set; }        // chemin de la clé
    public string? Valeur { get; set; }     // nom de la valeur de démarrage
    public string? Donnee { get; set; }     // ce qu'elle lançait
    public string? Fichier { get; set; }    // programme lancé ou raccourci
    public string? Lien { get; set; }       // chemin du raccourci ou du script
    /// <summary>
    /// Relative to the Tasks folder, with a leading backslash, e.g. "\Vendor\Update". Nom holds the
    /// same path without that backslash.
    /// </summary>
    public string? Tache { get; set; }      // chemin de la tâche

    /// <summary>Logiciel installé à retirer, pour ceux qui viennent d'un installeur.</summary>
    [JsonIgnore]
    public Logiciel? Logiciel { get; set; }
}

/// <summary>Un élément mis en quarantaine.</summary>
public class ElementQuarantaine
{
    public string? Source { get; set; }
    public string? Nom { get; set; }      // la menace
    public string? Detail { get; set; }   // le fichier visé
    public string? DateTexte { get; set; }
    public string? Chemin { get; set; }
    public string? Dossier { get; set; }
}

/// <summary>
/// Chercher builds the whole list in one pass. Each probe swallows its own errors, so a missing
/// key, folder or unreadable file removes findings but never stops the scan.
/// </summary>
public static class AntiPub
{
    // Où un programme légitime n'a pas l'habitude de s'installer.
    private static readonly string Windows = Env("%WINDIR%");
    /// <summary>
    /// Expands the variables and forces exactly one trailing backslash, so "%TEMP%" gives a path
    /// ending in "\Temp\". Prefix tests then cannot match a sibling folder whose name merely starts
    /// the same. An undefined variable stays literal, so no real path starts with it and the test
    /// is false.
    /// </summary>
    private static string Env(string v) => System.Environment.ExpandEnvironmentVariables(v).TrimEnd('\\') + @"\";

    // Ce qui lance un script caché : c'est le mécanisme favori des installeurs de publicité.
    private static readonly Regex Script = new(
        @"(?i)\b(mshta|wscript|cscript)(\.exe)?\b|powershell(\.exe)?.*\s-(e|en|enc|encodedcommand|w\s+hidden|windowstyle\s+hidden)\b");

    /// <summary>Soumet un fichier à WinVerifyTrust, la même API que celle de Windows.
    /// Une signature cryptographique, pas le nom d'un éditeur lu dans un champ texte :
    /// c'est ça qui compte contre un faux Microsoft Windows.
    /// Sans aucun prérequis : c'est le contrôle que fait déjà l'Explorateur à l'ouverture d'un .exe.</summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WINTRUST_DATA data);

    /// <summary>
    /// Field order and types mirror the native structure; cbStruct carries its size so the API can
    /// check it. Reordering fields breaks the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO { public uint cbStruct; public string pcwszFilePath; public nint hFile; public nint pgKnownSubject; }
    /// <summary>
    /// Same rule: layout must match the native structure field for field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct; public nint pPolicyCallbackData; public nint pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice; public nint pFile;
        public uint dwStateAction; public nint hWVTStateData; public nint pwszURLReference;
        public uint dwProvFlags, dwUIContext; public nint pSignatureSettings;
    }

    // Un logiciel qui démarre depuis un dossier temporaire n'est pas légitime : aucun
    // installeur sérieux n'en a l'usage, et c'est le réflexe même d'un
    // logiciel publicitaire qui s'est déposé tout seul.
    private static string? DossierSuspect(string fichier)
    {
        // Lowercased once so every prefix test ignores case; the folders from Env are lowercased
        // to match.
        string f = fichier.ToLowerInvariant();
        bool Dans(string d) => f.StartsWith(Env(d).ToLowerInvariant());
        // The temp test must come before the AppData one, because the user temp folder lies under
        // LocalAppData. A program there gets the temp reason without a signature check. The
        // substring test also catches a temp folder in any profile.
        if (Dans("%TEMP%") || Dans(@"%WINDIR%\Temp") || f.Contains(@"\appdata\local\temp\")) return "se lance depuis un dossier temporaire";
        if (Dans("%PUBLIC%")) return "se lance depuis le dossier Public";
        if (Dans(@"%USERPROFILE%\Downloads")) return "se lance depuis Téléchargements";
        // Directement à la racine de ProgramData, pas dans un dossier d'installation.
        if (Path.GetDirectoryName(f) is not null && Path.GetDirectoryName(f) + @"\" == Env("%PROGRAMDATA%").ToLowerInvariant())
            return "posé directement dans ProgramData";
        // Reached only when the file is not at the root of ProgramData: "c:\programdata\a.exe" is
        // caught above, while "c:\programdata\vendor\a.exe" falls through and is not flagged.
        // Signe runs last because it is the only costly check; it gets the path in its original
        // casing.
        if ((Dans("%APPDATA%") || Dans("%LOCALAPPDATA%"))
            && !Signe(fichier))
            return "programme sans signature caché dans AppData";
        // Any other location, Program Files included, is not suspect.
        return null;
    }

    /// <summary>Pourquoi une commande est suspecte, ou null ; donne aussi le programme qu'elle lance.</summary>
    private static string? Analyser(string commande, out string? fichier)
    {
        // fichier is filled even when the verdict comes from the script pattern, and may be null.
        fichier = Fichier(commande);
        // The script pattern wins over the location. It matches mshta, wscript or cscript as a
        // word, or powershell followed later by -e, -en, -enc, -encodedcommand or a hidden window
        // option. "-ExecutionPolicy Bypass" alone does not match, because \b after "-e" needs a
        // non-word character. Without an existing file, no location check is possible and the
        // result is null.
        return Script.IsMatch(commande) ? "lance un script caché (PowerShell, VBS ou HTA)"
            : fichier is null ? null
            : DossierSuspect(fichier);
    }

    /// <summary>
    /// Returns the first existing file named in the command that lies outside the Windows folder,
    /// or null. Candidates are quoted strings, or unquoted drive paths up to the first space or
    /// quote. An unquoted "C:\Program Files\app.exe" therefore yields "C:\Program", which
    /// File.Exists rejects.
    /// </summary>
    private static string? Fichier(string commande)
    {
        // Variables are expanded first, so "%APPDATA%\x.exe" becomes a path that can be tested.
        foreach (Match m in Regex.Matches(Environment.ExpandEnvironmentVariables(commande),
            @"""([^""]+)""|([A-Za-z]:\\[^\s""]+)"))
        {
            // Trailing commas are stripped before the existence test.
            string p = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Trim().TrimEnd(',');
            // Skipping the Windows folder passes over a system host such as rundll32 and returns
            // the next file in the command instead.
            if (!p.StartsWith(Windows, StringComparison.OrdinalIgnoreCase) && File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>
    /// Five independent probes, appended in a fixed order: installed software, Run keys, Startup
    /// folders, scheduled tasks, browser policies. Only entries with a reason are added, so
    /// ordinary startup items never appear.
    /// </summary>
    public static List<Suspect> Chercher()
    {
        var liste = new List<Suspect>();

        // 1. Logiciels installés souvent classés indésirables.
        foreach (var l in Systeme.LogicielsInstalles().Where(x => x.Remarque == "Souvent indésirable"))
            liste.Add(new Suspect { Genre = Genre.Logiciel, Type = "Logiciel installé", Nom = l.Nom, Detail = l.Editeur,
                Raison = "logiciel souvent classé indésirable", Logiciel = l });

        // 2. Démarrage automatique : Run, RunOnce.
        foreach (var (nom, racine) in new[] { ("HKCU", Registry.CurrentUser), ("HKLM", Registry.LocalMachine) })
            foreach (var cle in new[] {
                @"Software\Microsoft\Windows\CurrentVersion\Run",
                @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
                @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run" })
            {
                // One try per key, so a key denied in one hive does not stop the others.
                try
                {
                    using var key = racine.OpenSubKey(cle); if (key is null) continue;
                    // The unnamed default value is skipped.
                    foreach (string valeur in key.GetValueNames().Where(n => !string.IsNullOrEmpty(n)))
                    {
                        // A missing value becomes "", which yields no reason.
                        string commande = key.GetValue(valeur)?.ToString() ?? "";
                        string? raison = Analyser(commande, out string? fichier);
                        if (raison is null) continue;
                        // Ruche, Cle and Valeur locate the exact registry value; Donnee keeps the
                        // command as read.
                        liste.Add(new Suspect { Genre = Genre.Demarrage, Type = "Démarrage", Nom = valeur, Detail = commande, Raison = raison,
                            Ruche = nom, Cle = cle, Valeur = valeur, Donnee = commande, Fichier = fichier });
                    }
                }
                catch { }
            }

        // 3. Dossier Démarrage : raccourcis et scripts déposés directement.
        foreach (string dossier in new[]
            { Environment.GetFolderPath(Environment.SpecialFolder.Startup),
              Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup) })
        {
            // GetFolderPath returns "" when the folder is not defined for this account.
            if (string.IsNullOrEmpty(dossier) || !Directory.Exists(dossier)) continue;
            foreach (string f in Directory.EnumerateFiles(dossier))
            {
                // A shortcut is replaced by its target and arguments; any other file is judged by
                // its own path.
                string cible = Cible(f);
                string? raison = Analyser(cible, out string? fichier);
                // A script that names no suspicious program is still reported. Its presence in
                // Startup is the reason, and the script itself is the file.
                if (raison is null && Regex.IsMatch(f, @"(?i)\.(vbs|js|jse|hta|bat|cmd|ps1)$"))
                    (raison, fichier) = ("script lancé au démarrage", f);
                // Fichier is left null when it is the startup item itself, so that path is held
                // only in Lien.
                if (raison is not null)
                    liste.Add(new Suspect { Genre = Genre.DossierDemarrage, Type = "Dossier Démarrage", Nom = Path.GetFileName(f),
                        Detail = cible, Raison = raison, Lien = f, Fichier = fichier == f ? null : fichier });
            }
        }

        // 4. Tâches planifiées au-dehors de Microsoft, qui démarrent ce qu'on veut, là où on veut.
        string tasks = Path.Combine(Environment.SystemDirectory, "Tasks");
        try
        {
            // IgnoreInaccessible lets the walk continue past task folders this account cannot
            // read; the outer try covers a missing Tasks folder.
            foreach (string t in Directory.EnumerateFiles(tasks, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            {
                // Keeps the leading backslash: "...\Tasks\Vendor\Update" gives "\Vendor\Update".
                string chemin = t[tasks.Length..];
                // The whole Microsoft subtree is skipped.
                if (chemin.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // Task files are XML; matching on LocalName ignores the task namespace. A file
                    // that does not parse is dropped by the inner catch.
                    foreach (var action in XDocument.Load(t).Descendants().Where(
                        e => e.Name.LocalName == "Exec"))
                    {
                        string cmd = action.Elements().FirstOrDefault(e => e.Name.LocalName == "Command")?.Value ?? "";
                        string arg = action.Elements().FirstOrDefault(e => e.Name.LocalName == "Arguments")?.Value ?? "";
                        // The command is re-quoted after removing its own quotes, so Fichier's
                        // quoted branch captures a path with spaces whole. Command C:\Program
                        // Files\a.exe with Arguments -x gives "C:\Program Files\a.exe" -x, with
                        // the path in quotes.
                        string value = ("\"" + cmd.Trim().Trim('"') + "\" " + arg).Trim();
                        string? raison = Analyser(value, out string? fichier);
                        if (raison is null) continue;
                        liste.Add(new Suspect { Genre = Genre.Tache, Type = "Tâche planifiée", Nom = chemin.TrimStart('\\'),
                            Detail = value, Raison = raison, Tache = chemin, Fichier = fichier });
                        // One entry per task: the first suspicious action is enough.
                        break;
                    }
                }
                catch { }
            }
        }
        catch { }

        // 5. Navigateurs réglés par force par un logiciel publicitaire.
        // Une politique réglée par l'entreprise : on ne la confond pas avec une
        // entreprise absente. Un domaine joint l'indique.
        bool domaineJoint = false;
        // A non-empty DNS domain is taken as a managed machine and skips the policy check. If the
        // domain cannot be read, the check runs.
        try { domaineJoint = !string.IsNullOrEmpty(IPGlobalProperties.GetIPGlobalProperties().DomainName); }
        catch { }
        // HKLM is listed before HKCU, so machine policies come first in the result.
        if (!domaineJoint) foreach (var (nom, racine) in new[] { ("HKLM", Registry.LocalMachine), ("HKCU", Registry.CurrentUser) })
            foreach (var (navigateur, chemin) in new[]
            {
                ("Chrome",  @"SOFTWARE\Policies\Google\Chrome"),
                ("Edge",    @"SOFTWARE\Policies\Microsoft\Edge"),
                ("Brave",   @"SOFTWARE\Policies\BraveSoftware\Brave"),
                ("Firefox", @"SOFTWARE\Policies\Mozilla\Firefox"),
            })
            {
                try
                {
                    using var key = racine.OpenSubKey(chemin);
                    // A policy key alone is not reported; only the settings tested below count.
                    if (key is null) continue;
                    var choses = new List<string>();
                    // Plural agreement: 1 gives "1 extension imposée", 3 gives "3 extensions
                    // imposées".
                    using (var ext = key.OpenSubKey("ExtensionInstallForcelist"))
                        if (ext?.ValueCount > 0) choses.Add($"{ext.ValueCount} extension{(ext.ValueCount > 1 ? "s" : "")} imposée{(ext.ValueCount > 1 ? "s" : "")}");
                    // Only string values count; a value of another registry type is ignored.
                    if (key.GetValue("DefaultSearchProviderSearchURL") is string moteur) choses.Add("moteur de recherche imposé (" + Hote(moteur) + ")");
                    if (key.GetValue("HomepageLocation") is string acc) choses.Add("page d'accueil imposée (" + Hote(acc) + ")");
                    if (key.GetValue("NewTabPageLocation") is string nt) choses.Add("nouvel onglet imposé (" + Hote(nt) + ")");
                    using (var ro = key.OpenSubKey("RestoreOnStartupURLs"))
                        if (ro?.ValueCount > 0) choses.Add("pages imposées au démarrage");
                    using (var inst = key.OpenSubKey(@"Extensions\Install"))
                        if (inst?.ValueCount > 0) choses.Add("extensions imposées");
                    // Valeur stays null here: the finding is the policy key as a whole.
                    if (choses.Count > 0)
                        liste.Add(new Suspect { Genre = Genre.Politique, Type = "Navigateur " + navigateur, Nom = navigateur + " « géré par une organisation »",
                            Detail = string.Join(", ", choses),
                            Raison = "réglages imposés sans entreprise derrière : signe classique de logiciel publicitaire",
                            Ruche = nom, Cle = chemin });
                }
                catch { }
            }

        return liste;
    }

    /// <summary>L'hôte d'une adresse, ou l'adresse telle quelle si elle ne se lit pas.</summary>
    private static string Hote(string url) { try { return new Uri(url).Host; } catch { return url; } }

    /// <summary>La cible d'un raccourci, pour juger ce qu'il va vraiment lancer.</summary>
    private static string Cible(string lnk)
    {
        // Only .lnk files are resolved; anything else is returned unchanged.
        if (!lnk.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return lnk;
        try
        {
            // Late-bound COM through WScript.Shell. An unregistered ProgID or an unreadable
            // shortcut lands in the catch, which returns the .lnk path itself.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"))!;
            dynamic raccourci = shell.CreateShortcut(lnk);
            // Same quoted form as task commands, so Fichier picks up a target path with spaces.
            // With no arguments, Trim leaves only the quoted target.
            return ("\"" + (string)raccourci.TargetPath + "\" " + (string)raccourci.Arguments).Trim();
        }
        catch { return lnk; }
    }

    /// <summary>Le fichier a-t-il une signature cryptographique valide ?</summary>
    public static bool Signe(string fichier)
    {
        // True only when WinVerifyTrust returns 0; any other result or any exception counts as
        // unsigned.
        var info = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = fichier };
        // The file info is passed by pointer, so it is copied into unmanaged memory, which the
        // finally block releases.
        nint mem = Marshal.AllocHGlobal(Marshal.SizeOf(info));
        try
        {
            // StructureToPtr also makes a native copy of the path string.
            Marshal.StructureToPtr(info, mem, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(), dwUIChoice = 2,
                fdwRevocationChecks = 0, dwUnionChoice = 1, pFile = mem,
                dwStateAction = 0, dwProvFlags = 0x1000,
            };
            var WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            return WinVerifyTrust(nint.Zero, ref WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data) == 0;
        }
        catch { return false; }
        finally
        {
            // DestroyStructure frees that string copy and must run before FreeHGlobal releases the
            // block holding its pointer.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(mem);
            Marshal.FreeHGlobal(mem);
        }
    }
}
