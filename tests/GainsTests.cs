/*
 * Tests of Compteur and Journal while FichiersMisDeCote keeps gains.json, and libere.txt where
 * named, out of the way for the duration of each test. They check the byte totals and per-type
 * counts, the badges and levels derived from them, the 2000-entry cap and recovery from a corrupt
 * journal file.
 */
using System.Text.Json;
using Xunit;

namespace TalteLin.Tests;

public class GainsTests
{
    [Fact]
    public void Mes_gains_additionne_les_actions_et_debloque_les_badges()
    {
        using var _ = new FichiersMisDeCote("gains.json", "libere.txt");

        // Comme la fenêtre après un nettoyage puis une chasse aux doublons
        Compteur.Ajouter(5000);
        Journal.Ajouter(TypeGain.Nettoyage, 1, 5000);
        Journal.Ajouter(TypeGain.Doublons, 3, 1L << 30);
        // An entry with a count of 0 is not written, which is why Lire returns 2 lines.
        Journal.Ajouter(TypeGain.Demarrage, 0, 0);   // rien n'a été fait : pas de ligne

        var gains = Journal.Lire();
        Assert.Equal(2, gains.Count);
        Assert.Equal(3, Journal.Nombre(gains, TypeGain.Doublons));
        Assert.Equal(0, Journal.Nombre(gains, TypeGain.Demarrage));
        // Le nettoyage compte par le compteur, les doublons par le journal : rien deux fois
        Assert.Equal(5000 + (1L << 30), Journal.Octets(gains));

        var badges = Journal.Badges(gains);
        var obtenus = badges.Where(b => b.Obtenu).Select(b => b.Titre).ToList();
        Assert.Equal(new[] { "Premier ménage", "1 Go libéré", "Chasseur de doublons" }, obtenus);
        Assert.Equal("Débloqué", badges.Single(b => b.Titre == "1 Go libéré").Progression);
        // Three badges give "Apprenti", matching the 2-to-4 range in the theory below.
        Assert.Equal("Apprenti", Journal.Niveau(obtenus.Count).nom);
    }

    [Fact]
    public void Journal_garde_les_2000_derniers_et_survit_a_un_fichier_abime()
    {
        using var _ = new FichiersMisDeCote("gains.json");
        var fichier = Path.Combine(Licence.Dossier, "gains.json");
        Directory.CreateDirectory(Licence.Dossier);

        // Entries 1 to 2000 fill the cap exactly; the next Ajouter drops the one numbered 1, so
        // the oldest left is numbered 2.
        var anciens = Enumerable.Range(0, 2000).Select(i => new Gain { Date = DateTime.Now, Type = TypeGain.Traces, Nombre = i + 1 }).ToList();
        File.WriteAllText(fichier, JsonSerializer.Serialize(anciens));
        Journal.Ajouter(TypeGain.Recuperation, 7);
        var gains = Journal.Lire();
        Assert.Equal(2000, gains.Count);
        Assert.Equal(2, gains[0].Nombre);                  // le plus ancien est parti
        Assert.Equal(TypeGain.Recuperation, gains[^1].Type);

        // Invalid JSON makes Lire return an empty list, and Ajouter then starts a fresh journal
        // holding one entry.
        File.WriteAllText(fichier, "{ pas du json");
        Assert.Empty(Journal.Lire());
        Journal.Ajouter(TypeGain.Infos);
        Assert.Single(Journal.Lire());
    }

    /// <summary>
    /// Level thresholds are 2, 5, 9 and 12 badges; the count left is the next threshold minus the
    /// badges held, e.g. 5 → 9 − 5 = 4, with singular "badge" when it is 1.
    /// </summary>
    [Theory]
    [InlineData(0, "Débutant", "Encore 2 badges pour devenir Apprenti")]
    [InlineData(1, "Débutant", "Encore 1 badge pour devenir Apprenti")]
    [InlineData(2, "Apprenti", "Encore 3 badges pour devenir Bricoleur averti")]
    [InlineData(4, "Apprenti", "Encore 1 badge pour devenir Bricoleur averti")]
    [InlineData(5, "Bricoleur averti", "Encore 4 badges pour devenir Expert")]
    [InlineData(8, "Bricoleur averti", "Encore 1 badge pour devenir Expert")]
    [InlineData(9, "Expert", "Encore 3 badges pour devenir Maître du PC")]
    [InlineData(11, "Expert", "Encore 1 badge pour devenir Maître du PC")]
    [InlineData(12, "Maître du PC", "Tous les badges sont à toi. Chapeau !")]
    public void Niveau_change_aux_bons_paliers(int badges, string nom, string suivant)
    {
        Assert.Equal((nom, suivant), Journal.Niveau(badges));
    }
}
