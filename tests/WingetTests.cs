/*
 * Checks how the table printed by winget upgrade is read, and how winget exit codes are turned
 * into messages for the user.
 */
using Xunit;

namespace TalteLin.Tests;

public class WingetTests
{
    [Fact]
    public void Analyser_lit_le_tableau_de_winget()
    {
        // La barre de progression réécrit sa ligne à coups de retour chariot avant l'en-tête
        var sortie =
            "   - \r   \\ \r   | \r     \r" +
            "Name                                    Id                               Version        Available      Source\r\n" +
            "----------------------------------------------------------------------------------------------------------------\r\n" +
            "Mozilla Firefox (x64 fr)                Mozilla.Firefox                  128.0          129.0.1        winget\r\n" +
            "7-Zip 23.01 (x64)                       7zip.7zip                        23.01          24.07          winget\r\n" +
            "Pilote audio                            Realtek Audio 6.1                6.0            6.1            winget\r\n" +
            "Outil coupé                             Coupe.Outil                      1.0\r\n" +
            "Outil maison                            MSIX                             1.0            2.0            winget\r\n" +
            "Mozilla Firefox (x64 fr)                Mozilla.Firefox                  128.0          129.0.1        winget\r\n" +
            "2 upgrades available.\r\n";

        // Expected rules: text before the header is ignored, as is the summary line. Rows are
        // dropped when the Id holds spaces, when the Available column is missing, or when the Id
        // is MSIX. The repeated Firefox row is dropped, and the order of first appearance is kept.
        var majs = Winget.Analyser(sortie);

        Assert.Equal(2, majs.Count);
        Assert.Equal(("Mozilla Firefox (x64 fr)", "Mozilla.Firefox", "128.0", "129.0.1"),
                     (majs[0].Nom, majs[0].Id, majs[0].Version, majs[0].Disponible));
        Assert.Equal(("7-Zip 23.01 (x64)", "7zip.7zip", "23.01", "24.07"),
                     (majs[1].Nom, majs[1].Id, majs[1].Version, majs[1].Disponible));
    }

    /// <summary>
    /// Codes above int.MaxValue are written in hex and cast with unchecked. -1 means winget could
    /// not be found. An unknown code is shown in hex inside the failure message.
    /// </summary>
    [Theory]
    [InlineData(0, "✔ À jour")]
    [InlineData(unchecked((int)0x8A15002B), "✔ Déjà à jour")]
    [InlineData(unchecked((int)0x8A150109), "Redémarrage du PC nécessaire")]
    [InlineData(unchecked((int)0x8A150056), "Logiciel ouvert : ferme-le et réessaie")]
    [InlineData(-1, "Échec : winget introuvable")]
    [InlineData(unchecked((int)0x80070005), "Échec (code 0x80070005)")]
    public void Message_traduit_les_codes_de_winget(int code, string message)
    {
        Assert.Equal(message, Winget.Message(code));
    }
}
