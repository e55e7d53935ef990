/*
 * Tests of Broyeur: Autorise must refuse the application-data folders, anything inside them and
 * any folder that contains them, yet allow sibling names that only share a prefix. Detruire must
 * remove a whole tree without touching what its links point to, and must overwrite a file's bytes
 * before the name disappears. Each test works in a DossierTemp. The first test also redirects both
 * AppData folders with Variables.AppData, so GetFolderPath resolves inside the temporary folder.
 */
using System.Runtime.InteropServices;
using Xunit;

namespace TalteLin.Tests;

public class BroyeurTests
{
    [Fact]
    public void Autorise_refuse_AppData_ce_qu_il_contient_et_ce_qui_le_contient()
    {
        using var t = new DossierTemp();
        // The redirection has to be in place before the GetFolderPath calls below; the Equal check
        // confirms it took effect, so the refusals are not tested against the real profile.
        using var _ = Variables.AppData(Path.Combine(t.Chemin, "Roaming"), Path.Combine(t.Chemin, "Local"));
        var itinerant = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        Assert.Equal(Path.Combine(t.Chemin, "Roaming"), itinerant);

        foreach (var refuse in new[] { itinerant, itinerant + "/", Path.Combine(itinerant, "Mozilla", "profiles.ini"),
                                       local, Path.Combine(local, "Temp"), t.Chemin,
                                       Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "/" })
            Assert.False(Broyeur.Autorise(refuse), refuse);

        // "Roaming" + "Old" starts with the same characters as a refused path but is a different
        // folder, so the check must compare whole path segments rather than raw string prefixes.
        foreach (var permis in new[] { itinerant + "Old", Path.Combine(itinerant + "Old", "notes.txt"),
                                       Path.Combine(t.Chemin, "Documents"), t.Ecrire("Documents/secret.txt", "à broyer") })
            Assert.True(Broyeur.Autorise(permis), permis);
    }

    [Fact]
    public void Detruire_enleve_tout_le_dossier_sans_suivre_les_liens()
    {
        using var t = new DossierTemp();
        var dehors = t.Ecrire("dehors/photo.jpg", "à garder");
        var cible = Path.Combine(t.Chemin, "secret");
        t.Ecrire("secret/a.txt", "a");
        t.Ecrire("secret/.cache", "caché");
        t.Ecrire("secret/sous/gros.bin", new byte[1536 * 1024]);
        new FileInfo(t.Ecrire("secret/sous/lecture-seule.txt", "b")).IsReadOnly = true;
        Directory.CreateDirectory(Path.Combine(cible, "sous", "vide"));
        // Un lien vers un fichier et un vers un dossier de l'utilisateur : seuls les liens partent
        File.CreateSymbolicLink(Path.Combine(cible, "raccourci.jpg"), dehors);
        Directory.CreateSymbolicLink(Path.Combine(cible, "jonction"), Path.GetDirectoryName(dehors)!);

        Assert.Equal((5, 0), Broyeur.Detruire(cible));
        Assert.False(Directory.Exists(cible));
        // Reading the outside file back after the run shows that neither the file link nor the
        // directory link led Detruire out of the tree.
        Assert.Equal("à garder", File.ReadAllText(dehors));
    }

    /// <summary>
    /// link is the POSIX hard-link call from libc, so this test only runs where libc can be loaded.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    static extern int link(string existant, string nouveau);

    [Fact]
    public void Detruire_recouvre_tout_le_contenu_avant_d_effacer()
    {
        using var t = new DossierTemp();
        var original = Enumerable.Repeat((byte)'x', 1536 * 1024).ToArray();   // plus d'un bloc de 1 Mo
        var fichier = t.Ecrire("lettre.txt", original);
        // Un second nom sur les mêmes octets du disque montre ce que le broyeur y a laissé
        var temoin = Path.Combine(t.Chemin, "temoin");
        // A return of 0 means the hard link exists; both names share the same data, so after
        // fichier is gone, temoin still shows the last bytes written there.
        Assert.Equal(0, link(fichier, temoin));

        Assert.Equal((1, 0), Broyeur.Detruire(fichier));

        Assert.False(File.Exists(fichier));
        var reste = File.ReadAllBytes(temoin);
        Assert.Equal(original.Length, reste.Length);
        // The limit is 1/50 of 1,572,864 bytes, under 31,458 bytes. Random bytes hit 'x' or 0
        // about 2/256 of the time, around 12,288, so overwritten data passes and the original or
        // zeroed data fails.
        Assert.True(reste.Count(b => b is (byte)'x' or 0) < reste.Length / 50);   // du hasard, ni l'ancien texte ni des zéros
    }
}
