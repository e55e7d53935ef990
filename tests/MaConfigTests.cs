/*
 * Checks the thresholds that turn a disk read speed into a verdict, and how hardware cards are
 * exported as text.
 */
using Xunit;

namespace TalteLin.Tests;

public class MaConfigTests
{
    /// <summary>
    /// Each pair of cases brackets one threshold: 1500, 350 and 150 are the lowest readings for
    /// their category, and 0.1 less drops one category.
    /// </summary>
    [Theory]
    [InlineData(1500, "Fusée")]
    [InlineData(1499.9, "Rapide")]
    [InlineData(350, "Rapide")]
    [InlineData(349.9, "Correct")]
    [InlineData(150, "Correct")]
    [InlineData(149.9, "Lent")]
    public void Vitesse_du_disque_jugee_a_ses_seuils(double lecture, string debut)
    {
        Assert.StartsWith(debut, TestDisque.Juger(new ResultatDisque { Lecture = lecture }).texte);
    }

    [Fact]
    public void Fiche_en_texte_laisse_de_cote_les_valeurs_vides()
    {
        var cpu = new CarteInfo { Titre = "Processeur", Resume = "Intel Core i5-8250U" };
        cpu.Ajouter("Cœurs", "4 cœurs, 8 fils d'exécution");
        // Both the empty value and the null value below must be left out of the text.
        cpu.Ajouter("Température", "");
        cpu.Ajouter("Fréquence maximale", null);
        var ram = new CarteInfo { Titre = "Mémoire vive (RAM)", Resume = "8 Go DDR4" };
        ram.Ajouter("Vitesse", "2400 MT/s");

        var texte = InfosPC.EnTexte(new[] { cpu, ram });

        var n = Environment.NewLine;
        Assert.StartsWith("Fiche TalteLin du ", texte);
        // Expected layout: "== Title : Resume", then each detail indented three spaces, and a
        // blank line between cards.
        Assert.Contains($"{n}== Processeur : Intel Core i5-8250U{n}   Cœurs : 4 cœurs, 8 fils d'exécution{n}{n}== Mémoire vive (RAM) : 8 Go DDR4{n}   Vitesse : 2400 MT/s{n}", texte);
        Assert.DoesNotContain("Température", texte);
        Assert.DoesNotContain("Fréquence", texte);
    }
}
