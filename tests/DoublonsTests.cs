/*
 * Tests of Doublons.Chercher over a temporary tree with a 100-byte minimum size. The first test
 * checks which files are grouped, how groups are ordered and which copy is kept as the original.
 * The second checks that files matching only in their first bytes are not reported as copies.
 */
using Xunit;

namespace TalteLin.Tests;

public class DoublonsTests
{
    /// <summary>
    /// A fixed seed always gives the same bytes, so the same seed makes exact copies and different
    /// seeds give different contents of equal size.
    /// </summary>
    static byte[] Contenu(int taille, int graine) { var b = new byte[taille]; new Random(graine).NextBytes(b); return b; }

    [Fact]
    public void Doublons_trouve_les_copies_et_garde_le_plus_ancien()
    {
        using var t = new DossierTemp();
        var photo = Contenu(5000, 1);
        t.Ecrire("Images/photo.jpg", photo, new DateTime(2022, 5, 1));
        t.Ecrire("Bureau/vieux/vacances.jpg", photo, new DateTime(2019, 7, 14));
        t.Ecrire("copie.jpg", photo, new DateTime(2024, 1, 2));
        t.Ecrire("Images/autre.jpg", Contenu(5000, 2));                  // même taille, autre contenu
        // 50 bytes is under the 100 passed as minimum, so these identical files must not appear.
        t.Ecrire("a/petit.txt", new byte[50]);                          // sous le minimum
        t.Ecrire("b/petit.txt", new byte[50]);
        var gros = Contenu(100 * 1024, 3);                              // au-delà de l'empreinte du début
        t.Ecrire("Videos/film.mp4", gros, new DateTime(2020, 1, 1));
        t.Ecrire("Sauvegarde/film.mp4", gros, new DateTime(2021, 1, 1));

        var lignes = Doublons.Chercher(new[] { t.Chemin }, 100, null, CancellationToken.None);

        Assert.Equal(5, lignes.Count);
        // La plus grosse récupération d'abord : le film
        Assert.Equal(new[] { 1, 1, 2, 2, 2 }, lignes.Select(l => l.Groupe));
        var photos = lignes.Where(l => l.Groupe == 2).ToList();
        // Dates 2019, 2022, 2024: the oldest comes first and is the original, and the newer copies
        // are marked for deletion.
        Assert.Equal(new[] { "vacances.jpg", "photo.jpg", "copie.jpg" }, photos.Select(l => l.Nom));
        Assert.True(photos[0].Original && !photos[0].Supprimer);
        Assert.All(photos.Skip(1), l => Assert.True(l.Supprimer && !l.Original));
        Assert.DoesNotContain(lignes, l => l.Nom is "autre.jpg" or "petit.txt");
    }

    [Fact]
    public void Doublons_compare_tout_le_contenu_au_dela_de_64_Ko()
    {
        using var t = new DossierTemp();
        var a = Contenu(100 * 1024, 4);
        var b = (byte[])a.Clone();
        // Only the very last byte differs, so a comparison that stopped at the start of the files
        // would wrongly pair them.
        b[^1] ^= 0xFF;                                                   // même début, fin différente
        t.Ecrire("un/archive.zip", a);
        t.Ecrire("deux/archive.zip", b);

        Assert.Empty(Doublons.Chercher(new[] { t.Chemin }, 100, null, CancellationToken.None));
    }
}
