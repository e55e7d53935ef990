/*
 * Checks how licence keys are handled. LicenceCodec.Verifier must return null for any key that is
 * malformed, truncated, wrongly prefixed or unsigned. Licence.Charger must fall back to the free
 * tier when the stored licence file is missing or tampered with. Inclut must follow the order of
 * the tiers. CleNonSignee builds a key with a correct layout but 64 random signature bytes, so
 * only the signature check can reject it.
 */
using System.Security.Cryptography;
using Xunit;

namespace TalteLin.Tests;

public class LicenceTests
{
    /// <summary>Une clé bien formée (BPC1, bonne longueur) mais dont la signature est du hasard.</summary>
    static string CleNonSignee(Formule f) =>
        LicenceCodec.Formater(LicenceCodec.Donnees(f, DateTime.Today, null, 42).Concat(RandomNumberGenerator.GetBytes(64)).ToArray());

    [Fact]
    public void Verifier_refuse_les_cles_mal_formees_ou_non_signees()
    {
        // The prefix is checked first, so the later rejections cannot come from a bad prefix.
        var nonSignee = CleNonSignee(Formule.Premium);
        Assert.StartsWith("BPC1-", nonSignee);

        Assert.Null(LicenceCodec.Verifier("n'importe quoi"));
        Assert.Null(LicenceCodec.Verifier(""));
        // The null-forgiving operator passes a real null, and Verifier must return null rather
        // than throw.
        Assert.Null(LicenceCodec.Verifier(null!));
        Assert.Null(LicenceCodec.Verifier("BPC1-00000-11111"));                  // hors de l'alphabet
        Assert.Null(LicenceCodec.Verifier(nonSignee[..^5]));                     // trop courte
        Assert.Null(LicenceCodec.Verifier("BPC2" + nonSignee[4..]));            // mauvais préfixe
        // Prefix, alphabet and length are all valid here, so only the random signature is left to
        // fail.
        Assert.Null(LicenceCodec.Verifier(nonSignee));                           // signature qui ne vérifie pas
    }

    [Fact]
    public void Charger_repart_en_gratuit_si_le_fichier_est_trafique()
    {
        // Removes any existing licence.txt so the first Charger call sees no file, then restores
        // it when disposed.
        using var _ = new FichiersMisDeCote("licence.txt");
        var fichier = Path.Combine(Licence.Dossier, "licence.txt");
        Assert.Equal(Formule.Gratuit, Licence.Charger().Formule);   // pas de fichier

        Directory.CreateDirectory(Licence.Dossier);
        // Covers two kinds of tampering: bytes that are not a key, and a well-formed key with a
        // bad signature.
        foreach (var contenu in new[] { "\0\u00ff garbage", CleNonSignee(Formule.Premium) })
        {
            File.WriteAllText(fichier, contenu);
            Assert.Equal(Formule.Gratuit, Licence.Charger().Formule);
        }
    }

    [Fact]
    public void Inclut_respecte_l_ordre_des_formules()
    {
        static bool Inclut(Formule a, Formule b) => new Licence { Formule = a }.Inclut(b);

        // Taken together, the asserts give the order Gratuit < Essentiel < Complet < Premium, and
        // each tier includes itself.
        Assert.True(Inclut(Formule.Premium, Formule.Complet) && Inclut(Formule.Premium, Formule.Essentiel) && Inclut(Formule.Premium, Formule.Premium));
        Assert.True(Inclut(Formule.Complet, Formule.Complet));
        Assert.True(Inclut(Formule.Complet, Formule.Essentiel) && Inclut(Formule.Essentiel, Formule.Gratuit));
        Assert.False(Inclut(Formule.Complet, Formule.Premium));
        Assert.False(Inclut(Formule.Essentiel, Formule.Complet));
        Assert.False(Licence.Gratuite.Inclut(Formule.Essentiel));
    }
}
