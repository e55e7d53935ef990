/*
 * Checks that deleted files are recovered from three sources: bytes held in Resident, a copy at
 * CheminCopie, and a recycle-bin pair. Recuperer returns null on success. It returns "VIDE" and
 * writes nothing when the content is all zeros.
 */
using System.Text;
using Xunit;

namespace TalteLin.Tests;

public class RecuperationTests
{
    [Fact]
    public void Recuperer_ecrit_le_fichier_sans_rien_ecraser_et_ecarte_les_vides()
    {
        using var t = new DossierTemp();
        var dest = Path.Combine(t.Chemin, "Récupérés");
        var lettre = Encoding.UTF8.GetBytes("Chère Mamie, merci pour le gâteau.");
        static Recuperable Resident(byte[] octets) =>
            new() { Nom = "lettre.txt", Taille = octets.Length, Resident = octets, Source = "Analyse approfondie" };

        Assert.Null(Recuperation.Recuperer(Resident(lettre), dest));
        // The same name a second time must not overwrite the first file; it gets " (récupéré 1)"
        // before the extension.
        Assert.Null(Recuperation.Recuperer(Resident(lettre), dest));
        Assert.Equal(lettre, File.ReadAllBytes(Path.Combine(dest, "lettre.txt")));
        Assert.Equal(lettre, File.ReadAllBytes(Path.Combine(dest, "lettre (récupéré 1).txt")));

        // Que des zéros : le disque l'a déjà effacé, on ne laisse pas de coquille vide
        Assert.Equal("VIDE", Recuperation.Recuperer(Resident(new byte[700]), dest));
        // Still two files, which shows the zero-filled content was never written.
        Assert.Equal(2, Directory.GetFiles(dest).Length);

        // Depuis une copie Windows
        var copie = t.Ecrire("copie/budget.csv", "mois;montant\njanvier;1200");
        Assert.Null(Recuperation.Recuperer(new Recuperable { Nom = "budget.csv", Taille = 26, CheminCopie = copie }, dest));
        Assert.Equal("mois;montant\njanvier;1200", File.ReadAllText(Path.Combine(dest, "budget.csv")));
    }

    [Fact]
    public void Recuperer_depuis_la_corbeille_remet_le_fichier_a_sa_place()
    {
        using var t = new DossierTemp();
        var r = t.Ecrire("$Recycle.Bin/$RAB12CD.jpg", "la photo");
        var i = t.Ecrire("$Recycle.Bin/$IAB12CD.jpg", "son origine");
        var place = Path.Combine(t.Chemin, "Images", "mariage.jpg");

        // dest is passed as null because a recycle-bin item goes back to its Chemin, creating the
        // Images folder if needed.
        Assert.Null(Recuperation.Recuperer(new Recuperable { Nom = "mariage.jpg", Chemin = place, FichierCorbeille = r, InfoCorbeille = i }, null!));

        Assert.Equal("la photo", File.ReadAllText(place));
        Assert.False(File.Exists(r) || File.Exists(i));
    }
}
