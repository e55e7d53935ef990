using Xunit;

namespace TalteLin.Tests;

public class VerificationTests
{
    /// <summary>
    /// The tuple is drive, chkdsk exit code and output; for code 3 the output text, not the code
    /// alone, decides between disk errors and refused access.
    /// </summary>
    [Fact]
    public void Message_de_chkdsk_selon_son_code()
    {
        // Rien de trouvé (2 : un petit ménage possible, rien de grave)
        Assert.StartsWith("✔ Aucune erreur trouvée", Verification.Message(("C:", 0, "")));
        Assert.StartsWith("✔ Aucune erreur trouvée", Verification.Message(("C:", 2, "")));
        // Des erreurs : la réparation à lancer, sur le bon disque
        Assert.Contains("chkdsk D: /f", Verification.Message(("D:", 3, "Windows a trouvé des problèmes")));
        // Code 3 parce que Windows a refusé l'accès : ce n'est pas une erreur du disque
        Assert.Contains("accès refusé", Verification.Message(("C:", 3, "Accès refusé : privilèges insuffisants")));
        // chkdsk n'a pas démarré
        Assert.Contains("n'a pas pu démarrer", Verification.Message(("C:", -1, "")));
    }
}
