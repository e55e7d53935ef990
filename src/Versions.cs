using System.Net.Http;
using System.Text.Json;

namespace TalteLin;

/// <summary>Vérifie la dernière version publiée, sous la forme d'un petit fichier JSON.</summary>
public static class Versions
{
    /// <summary>
    /// Falls back to 1.0 when the assembly carries no version, so the user agent and the comparison
    /// always have a value.
    /// </summary>
    public static Version Actuelle => typeof(Versions).Assembly.GetName().Version ?? new Version(1, 0);

    public static async Task<Info?> Derniere()
    {
        try
        {
            // A new client with an 8-second timeout. Any failure below (network, missing field,
            // unparsable version) ends in the catch and returns null.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("TalteLin/" + Actuelle.ToString(3));
            using var json = JsonDocument.Parse(await http.GetStringAsync(Liens.Site + "/version.json"));
            var doc = json.RootElement;
            var v = Version.Parse(doc.GetProperty("version").GetString()!);
            string url = doc.TryGetProperty("url", out var u) ? u.GetString()! : Liens.Site + "/telecharger.html";
            // Any link outside Liens.Site is replaced by the download page, so the update notice
            // only ever opens the site's own pages.
            if (!url.StartsWith(Liens.Site + "/")) url = Liens.Site + "/telecharger.html"; // pas de lien étranger
            return new Info(v, url, doc.TryGetProperty("notes", out var n) ? n.GetString()! : "");
        }
        catch { return null; }   // pas de réseau ou fichier absent : on se tait
    }

    public record Info(Version Version, string Lien, string Nouveautes);
}
