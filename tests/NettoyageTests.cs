using Xunit;

namespace TalteLin.Tests;

public class NettoyageTests
{
    [Fact]
    public void Nettoyage_vide_les_dossiers_et_compte_les_octets()
    {
        using var t = new DossierTemp();
        var vieux = DateTime.Now.AddDays(-3);
        var a = t.Ecrire("cache/vieux.tmp", new byte[2000], vieux);
        var b = t.Ecrire("cache/sous/vieux.dat", new byte[3000], vieux);
        var c = t.Ecrire("cache/recent.tmp", new byte[500]);
        var d = t.Ecrire("cache/garde/recent.dat", new byte[700]);
        var racine = Path.Combine(t.Chemin, "cache");
        // A missing path in Paths is skipped without failing the run.
        var item = new CleanItem { Name = "Cache", Paths = new[] { racine, Path.Combine(t.Chemin, "absent") } };

        // L'entretien : seulement ce qui a plus de 24 h, les dossiers vidés partent avec
        Assert.Equal(5000, Nettoyage.Supprimer(item, TimeSpan.FromHours(24)));
        Assert.False(File.Exists(a) || File.Exists(b));
        // The emptied subfolder goes too. "garde" still holds a recent file, so it stays.
        Assert.False(Directory.Exists(Path.Combine(racine, "sous")));
        Assert.True(File.Exists(c) && File.Exists(d));

        // Le bouton Nettoyer : tout part, sauf le dossier lui-même
        Assert.Equal(1200, Nettoyage.Supprimer(item));
        Assert.True(Directory.Exists(racine));
        Assert.Empty(Directory.EnumerateFileSystemEntries(racine));
    }

    [Fact]
    public void Entretien_ne_nettoie_rien_sans_la_formule_Complet()
    {
        using var _ = new FichiersMisDeCote("licence.txt", "entretien.log", "gains.json", "libere.txt");
        using var t = new DossierTemp();
        // %TEMP% est une cible de l'entretien : on la fait pointer sur un vieux fichier à nous
        var vieux = t.Ecrire("temp/vieux.tmp", new byte[4096], DateTime.Now.AddDays(-10));
        // TEMP is redirected so that maintenance can only reach a file the test owns.
        using var env = new Variables(("TEMP", Path.Combine(t.Chemin, "temp")));

        // licence.txt is set aside, so no Complet licence is active. The run returns 0 and writes
        // nothing to the journal or the counter.
        Assert.Equal(0, Entretien.Executer(false));

        Assert.True(File.Exists(vieux));
        Assert.Empty(Journal.Lire());
        Assert.Equal(0, Compteur.Total());
        Assert.Contains("Ignoré : la formule Complet n'est plus active.", Entretien.DernieresLignes(1).Single());
    }
}
