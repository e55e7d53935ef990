using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalteLin;

/// <summary>
/// Page « Extensions » : chaque extension de Chrome, Edge, Brave, Opera et Firefox, profil
/// par profil, avec ce qu'elle peut faire dit simplement et un verdict.
/// On ne fait que lire les fichiers des navigateurs : rien n'est modifié, un clic ouvre
/// seulement la page du navigateur où tu peux la retirer.
/// </summary>
public static class Extensions
{
    // DoNotVerify : un dossier absent donne quand même un chemin complet (jamais "" ni relatif).
    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
    private static string Itinerant => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);

    // Un manifeste ou des préférences écrits à la main peuvent contenir commentaires et virgules en trop.
    private static readonly JsonDocumentOptions Souple = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    public static List<ExtensionNav> Lister()
    {
        var liste = new List<ExtensionNav>();
        Chromium(liste, "Chrome", "chrome", Path.Combine(Local, "Google", "Chrome", "User Data"),
                 Programme("chrome.exe", "Google", "Chrome", "Application"));
        Chromium(liste, "Edge", "edge", Path.Combine(Local, "Microsoft", "Edge", "User Data"),
                 Programme("msedge.exe", "Microsoft", "Edge", "Application"));
        Chromium(liste, "Brave", "brave", Path.Combine(Local, "BraveSoftware", "Brave-Browser", "User Data"),
                 Programme("brave.exe", "BraveSoftware", "Brave-Browser", "Application"));
        // Opera n'a qu'un profil : son dossier est le profil lui-même.
        Chromium(liste, "Opera", "opera", Path.Combine(Itinerant, "Opera Software", "Opera Stable"),
                 Programme("opera.exe", "Programs", "Opera"), dossierEstProfil: true);
        Firefox(liste);
        return liste.OrderBy(x => x.Rang).ThenBy(x => x.Nom, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Ouvre la page d'extensions du navigateur concerné, sur cette extension.</summary>
    public static void OuvrirGestion(ExtensionNav x)
    {
        try { Process.Start(new ProcessStartInfo(x.Exe, x.PageGestion) { UseShellExecute = true }); } catch { }
    }

    // ══════════════════════════════════════  CHROME, EDGE, BRAVE, OPERA

    private static void Chromium(List<ExtensionNav> liste, string nav, string schema, string userData, string exe, bool dossierEstProfil = false)
    {
        try
        {
            if (!Directory.Exists(userData)) return;
            var etat = Lire(Path.Combine(userData, "Local State"));
            List<string> profils = dossierEstProfil ? [userData]
                : Directory.EnumerateDirectories(userData).Where(d => File.Exists(Path.Combine(d, "Preferences"))).ToList();
            foreach (var dossier in profils)
            {
                try { Profil(liste, nav, schema, dossier, etat, exe); } catch { /* profil abîmé : on passe au suivant */ }
            }
        }
        catch { }
    }

    private static void Profil(List<ExtensionNav> liste, string nav, string schema, string dossier, JsonObject? etat, string exe)
    {
        var prefs = Lire(Path.Combine(dossier, "Preferences"));
        var nomDossier = Path.GetFileName(dossier);
        var profil = Texte(etat?["profile"]?["info_cache"]?[nomDossier]?["name"])
                     ?? Texte(prefs?["profile"]?["name"]) ?? nomDossier;

        // Les réglages d'une extension sont répartis entre Preferences et Secure Preferences : on fusionne.
        var reglages = new Dictionary<string, JsonObject>();
        foreach (var fichier in new[] { prefs, Lire(Path.Combine(dossier, "Secure Preferences")) })
        {
            if (fichier?["extensions"]?["settings"] is not JsonObject settings) continue;
            foreach (var (id, v) in settings)
            {
                if (v is not JsonObject o) continue;
                if (!reglages.TryGetValue(id, out var r)) reglages[id] = r = new JsonObject();
                foreach (var (cle, val) in o)
                    if (!r.ContainsKey(cle)) r[cle] = val?.DeepClone();
            }
        }

        foreach (var (id, r) in reglages)
        {
            try
            {
                if (Nombre(r["location"]) is 5 or 10) continue;   // composants intégrés au navigateur
                var versions = Path.Combine(dossier, "Extensions", id);
                var ici = Directory.Exists(versions) ? Directory.GetDirectories(versions).MaxBy(NumeroVersion) : null;
                var manifeste = r["manifest"] as JsonObject ?? (ici == null ? null : Lire(Path.Combine(ici, "manifest.json")));
                if (manifeste == null || manifeste.ContainsKey("theme")) continue;   // intégrée, ou simple thème
                if (Texte(r["path"]) is string p && Path.IsPathRooted(p)) ici = p;   // extension « décompressée »
                var nom = Texte(manifeste["name"])?.Trim() ?? "";
                if (nom == "") continue;
                nom = Traduire(nom, manifeste, ici) ?? id;   // introuvable : on montre au moins son identifiant

                var update = Texte(manifeste["update_url"]) ?? "";
                bool boutique = Vrai(r["from_webstore"]) || update.Contains("clients2.google.com/service/update2/crx")
                                || update.Contains("edge.microsoft.com/extensionwebstorebase");
                var perms = Chaines(manifeste["permissions"]).Concat(Chaines(manifeste["host_permissions"]))
                    .Concat((manifeste["content_scripts"] as JsonArray ?? []).SelectMany(c => Chaines(c?["matches"])));
                var imposes = manifeste["chrome_settings_overrides"];
                bool moteur = imposes?["search_provider"] != null;
                bool accueil = imposes?["homepage"] != null || imposes?["startup_pages"] != null || manifeste["chrome_url_overrides"]?["newtab"] != null;

                liste.Add(Juger(new ExtensionNav
                {
                    Navigateur = nav, Profil = profil, Nom = nom, Id = id,
                    Source = boutique ? "Chrome Web Store" : "hors boutique",
                    Exe = exe, PageGestion = $"{schema}://extensions/?id={id}",
                }, perms, boutique, moteur, accueil));
            }
            catch { }
        }
    }

    /// <summary>Un nom « __MSG_appName__ » se lit dans _locales : en français si l'extension le propose.</summary>
    private static string? Traduire(string nom, JsonObject manifeste, string? ici)
    {
        if (!nom.StartsWith("__MSG_") || !nom.EndsWith("__")) return nom;
        if (ici == null) return null;
        var cle = nom[6..^2];
        foreach (var langue in new[] { "fr", Texte(manifeste["default_locale"]) ?? "en" })
        {
            var messages = Lire(Path.Combine(ici, "_locales", langue, "messages.json"));
            var trouve = messages?.FirstOrDefault(m => m.Key.Equals(cle, StringComparison.OrdinalIgnoreCase)).Value;
            if (Texte(trouve?["message"]) is string s && s.Trim() != "") return s.Trim();
        }
        return null;
    }

    // ══════════════════════════════════════  FIREFOX

    private static void Firefox(List<ExtensionNav> liste)
    {
        try
        {
            var racine = Path.Combine(Itinerant, "Mozilla", "Firefox", "Profiles");
            if (!Directory.Exists(racine)) return;
            var exe = Programme("firefox.exe", "Mozilla Firefox");
            foreach (var dossier in Directory.EnumerateDirectories(racine))
            {
                try
                {
                    // « abcd.default-release » → « default-release »
                    var nomDossier = Path.GetFileName(dossier);
                    var profil = nomDossier.Contains('.') ? nomDossier[(nomDossier.IndexOf('.') + 1)..] : nomDossier;
                    foreach (var a in (Lire(Path.Combine(dossier, "extensions.json"))?["addons"] as JsonArray ?? []).OfType<JsonObject>())
                    {
                        // Seules celles du profil : le reste est livré avec Firefox.
                        if (Texte(a["type"]) != "extension" || Texte(a["location"]) != "app-profile") continue;
                        var nom = Texte(a["defaultLocale"]?["name"])?.Trim() ?? "";
                        if (nom == "") continue;
                        bool boutique = Nombre(a["signedState"]) >= 2;
                        var perms = Chaines(a["userPermissions"]?["permissions"]).Concat(Chaines(a["userPermissions"]?["origins"]));
                        liste.Add(Juger(new ExtensionNav
                        {
                            Navigateur = "Firefox", Profil = profil, Nom = nom, Id = Texte(a["id"]) ?? "",
                            Source = boutique ? "Mozilla Add-ons" : "hors boutique",
                            Exe = exe, PageGestion = "about:addons",
                        }, perms, boutique, false, false));
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    // ══════════════════════════════════════  POUVOIRS ET VERDICT

    private static bool TousLesSites(string s) => s is "<all_urls>" or "*://*/*" or "http://*/*" or "https://*/*";

    private static ExtensionNav Juger(ExtensionNav x, IEnumerable<string> permissions, bool boutique, bool moteur, bool accueil)
    {
        var p = new HashSet<string>(permissions, StringComparer.OrdinalIgnoreCase);
        bool tous = p.Any(TousLesSites), proxy = p.Contains("proxy");

        var pouvoirs = new List<string>();
        if (tous) pouvoirs.Add("lit et modifie tous les sites");
        else if (p.Any(s => s.Contains("://"))) pouvoirs.Add("lit et modifie certains sites");
        if (p.Overlaps(["tabs", "history", "topSites", "webNavigation"])) pouvoirs.Add("voit tes onglets et ton historique");
        if (p.Contains("cookies")) pouvoirs.Add("accède à tes cookies");
        if (p.Contains("downloads")) pouvoirs.Add("gère tes téléchargements");
        if (moteur) pouvoirs.Add("change ton moteur de recherche");
        if (accueil) pouvoirs.Add("change ta page d'accueil ou le nouvel onglet");
        if (proxy) pouvoirs.Add("fait passer ta connexion par un proxy");
        if (p.Any(s => s.StartsWith("webRequest") || s.StartsWith("declarativeNetRequest"))) pouvoirs.Add("filtre ou modifie ce que chargent les pages");
        if (p.Contains("management")) pouvoirs.Add("gère tes autres extensions");
        if (p.Contains("clipboardRead")) pouvoirs.Add("lit ton presse-papiers");
        x.Pouvoirs = pouvoirs.Count == 0 ? "aucun pouvoir particulier" : string.Join(" · ", pouvoirs);

        var risques = new List<string>();
        if (tous) risques.Add("lit tous les sites que tu visites");
        if (moteur) risques.Add("change ton moteur de recherche");
        if (accueil) risques.Add("change ta page d'accueil ou le nouvel onglet");
        if (proxy) risques.Add("fait passer ta connexion par un proxy");
        var quoi = risques.Count < 2 ? string.Concat(risques) : string.Join(", ", risques.Take(risques.Count - 1)) + " et " + risques[^1];

        if (!boutique && risques.Count > 0)
            (x.Verdict, x.Raison) = ("Suspecte", "installée hors boutique et " + quoi);
        else if (!boutique)
            (x.Verdict, x.Raison) = ("À vérifier", "installée hors boutique : vérifie que c'est bien toi qui l'as ajoutée");
        else if (tous || moteur)
            (x.Verdict, x.Raison) = ("À vérifier", "vient de la boutique mais " + quoi + " : garde-la si tu t'en sers");
        else
            (x.Verdict, x.Raison) = ("Sans souci", risques.Count == 0 ? "vient de la boutique et ne demande rien de sensible"
                                                                        : "vient de la boutique ; elle " + quoi);
        return x;
    }

    // ══════════════════════════════════════  OUTILS

    /// <summary>Le premier exécutable trouvé dans Program Files (64 ou 32 bits) ou AppData\Local ; sinon son nom seul, que Windows sait retrouver.</summary>
    private static string Programme(string exe, params string[] sousDossiers)
    {
        foreach (var racine in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.LocalApplicationData })
        {
            var dossier = Environment.GetFolderPath(racine, Environment.SpecialFolderOption.DoNotVerify);
            if (dossier == "") continue;
            var f = Path.Combine([dossier, .. sousDossiers, exe]);
            if (File.Exists(f)) return f;
        }
        return exe;
    }

    /// <summary>« 1.2.3_0 » → 1.2.3, pour prendre la version la plus récente.</summary>
    private static Version NumeroVersion(string dossier) =>
        Version.TryParse(Path.GetFileName(dossier).Split('_')[0], out var v) ? v : new Version();

    private static JsonObject? Lire(string fichier)
    {
        try { return File.Exists(fichier) ? JsonNode.Parse(File.ReadAllText(fichier), null, Souple) as JsonObject : null; }
        catch { return null; }
    }

    private static string? Texte(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    private static bool Vrai(JsonNode? n) => n is JsonValue v && v.TryGetValue(out bool b) && b;
    private static int Nombre(JsonNode? n) => n is JsonValue v && v.TryGetValue(out int i) ? i : -1;
    private static IEnumerable<string> Chaines(JsonNode? n) => (n as JsonArray ?? []).Select(Texte).OfType<string>();
}
