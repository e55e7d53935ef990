/*
 * Builds fake Chrome and Firefox profile data under redirected AppData folders, then checks that
 * Extensions.Lister reports each extension's name, profile, browser and verdict, with suspect ones
 * at the top. The Chrome side combines Local State, Preferences and the installed manifests. The
 * Firefox side reads extensions.json from a profile folder.
 */
using Xunit;

namespace TalteLin.Tests;

public class ExtensionsTests
{
    [Fact]
    public void Lister_lit_Chrome_et_Firefox_et_met_les_suspectes_en_tete()
    {
        using var t = new DossierTemp();
        var itinerant = Path.Combine(t.Chemin, "Roaming");
        var local = Path.Combine(t.Chemin, "Local");
        using var _ = Variables.AppData(itinerant, local);

        const string store = "aaaabbbbccccddddeeeeffffgggghhhh", promo = "pppppppppppppppppppppppppppppppp", composant = "mhjfbmdgcfjbbpaeojofohoefgiehjai";
        // Local State maps the folder "Default" to the display name "Personne 1", which the
        // expected Chrome rows use as Profil.
        t.Ecrire("Local/Google/Chrome/User Data/Local State", """{ "profile": { "info_cache": { "Default": { "name": "Personne 1" } } } }""");
        // Of these three Chrome entries, only the Promo one, with host permission on all URLs, is
        // expected as Suspecte; the location-5 entry "Lecteur PDF" does not appear in the expected
        // list at all.
        t.Ecrire("Local/Google/Chrome/User Data/Default/Preferences", $$"""
            { "extensions": { "settings": {
                "{{store}}":     { "location": 1, "from_webstore": true },
                "{{promo}}":     { "location": 4, "manifest": { "name": "Promo Facile", "host_permissions": ["<all_urls>"] } },
                "{{composant}}": { "location": 5, "manifest": { "name": "Lecteur PDF" } }
            } } }
            """);
        // Deux versions installées : c'est la plus récente qui compte, et son nom est traduit
        var ext = $"Local/Google/Chrome/User Data/Default/Extensions/{store}";
        t.Ecrire($"{ext}/1.9.0_0/manifest.json", """{ "name": "Ancienne version", "permissions": ["storage"] }""");
        // Version 1.10.0 must win over 1.9.0, so versions have to be compared as numbers; a plain
        // string sort would pick 1.9.0. Its "__MSG_appName__" name is resolved through the "en"
        // messages.json to "Traducteur".
        t.Ecrire($"{ext}/1.10.0_0/manifest.json", """{ "name": "__MSG_appName__", "default_locale": "en", "permissions": ["storage"] }""");
        t.Ecrire($"{ext}/1.10.0_0/_locales/en/messages.json", """{ "appName": { "message": "Traducteur" } }""");

        // The profile folder x1y2z3.default-release gives "default-release" as the expected
        // profile name. The app-builtin "Captures" add-on is not expected in the result.
        t.Ecrire("Roaming/Mozilla/Firefox/Profiles/x1y2z3.default-release/extensions.json", """
            { "addons": [
                { "id": "bloqueur@exemple.org", "type": "extension", "location": "app-profile", "signedState": 2,
                  "defaultLocale": { "name": "Bloqueur de pubs" }, "userPermissions": { "permissions": ["storage"], "origins": [] } },
                { "id": "screenshots@mozilla.org", "type": "extension", "location": "app-builtin",
                  "defaultLocale": { "name": "Captures" } }
            ] }
            """);

        var liste = Extensions.Lister();

        Assert.Equal(new[]
        {
            ("Promo Facile", "Personne 1", "Chrome", "Suspecte"),
            ("Bloqueur de pubs", "default-release", "Firefox", "Sans souci"),
            ("Traducteur", "Personne 1", "Chrome", "Sans souci"),
        }, liste.Select(x => (x.Nom, x.Profil, x.Navigateur, x.Verdict)));
    }
}
