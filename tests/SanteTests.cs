/*
 * Checks the health report and the advice that Systeme builds from a Materiel. Disque builds a 500
 * GB disk tuple; by default sante is 0, usure is -1 and the disk does not hold Windows. Pc sets
 * half the RAM as free, two of two slots filled and a 100 GB C: drive, then adds the disks. Ligne
 * returns the only check matching a section and a title prefix, and throws if none or several
 * match.
 */
using Xunit;

namespace TalteLin.Tests;

public class SanteTests
{
    const long Go = 1L << 30;

    static (string, string, long, int, int, int, long, long, bool) Disque(string nom, string techno, int sante = 0, int usure = -1, bool windows = false) =>
        (nom, techno, 500 * Go, sante, 35, usure, 1200, 0, windows);

    static Materiel Pc(long ram, long libreC, int build, params (string, string, long, int, int, int, long, long, bool)[] disques)
    {
        var m = new Materiel { RamTotale = ram, RamLibre = ram / 2, Barrettes = 2, Emplacements = 2, LibreC = libreC, TotalC = 100 * Go, Build = build };
        foreach (var d in disques) m.Disques.Add(d);
        return m;
    }

    static Verif Ligne(List<Verif> l, string section, string debutTitre) =>
        l.Single(v => v.Section == section && v.Titre!.StartsWith(debutTitre));

    [Fact]
    public void BilanSante_signale_disque_malade_SSD_use_memoire_faible_et_C_plein()
    {
        // Expected triggers: sante 2, 85 wear, 3 GB of RAM and 5 GB free on C:; the default HDD
        // stays Ok.
        var malade = Systeme.BilanSante(Pc(3 * Go, 5 * Go, 26100,
            Disque("Samsung 870", "SSD", sante: 2, windows: true),
            Disque("Crucial MX500", "SSD", usure: 85),
            Disque("WD Blue", "Disque dur (HDD)")));

        // The disk that holds Windows is expected to carry " (Windows)" in its title.
        Assert.Equal(Etat.Probleme, Ligne(malade, "Disques", "Samsung 870 (Windows)").Etat);
        Assert.Equal(Etat.Attention, Ligne(malade, "Disques", "Crucial MX500").Etat);
        Assert.Equal(Etat.Ok, Ligne(malade, "Disques", "WD Blue").Etat);
        Assert.Equal(Etat.Probleme, Ligne(malade, "Mémoire", "Mémoire vive").Etat);
        Assert.Equal(Etat.Probleme, Ligne(malade, "Disques", "Espace libre sur C:").Etat);

        // 79 wear stays Ok, so the wear threshold lies above 79 and at or below 85.
        var sain = Systeme.BilanSante(Pc(16 * Go, 50 * Go, 26100, Disque("Samsung 990", "SSD NVMe", usure: 79, windows: true)));
        Assert.Equal(Etat.Ok, Ligne(sain, "Disques", "Samsung 990").Etat);
        Assert.Equal(Etat.Ok, Ligne(sain, "Mémoire", "Mémoire vive").Etat);
        Assert.Equal(Etat.Ok, Ligne(sain, "Disques", "Espace libre sur C:").Etat);
    }

    [Fact]
    public void Conseils_met_la_sauvegarde_en_tete_puis_SSD_memoire_et_Windows_10()
    {
        // A failing Windows HDD, 6 GB of RAM and build 19045 should each produce an urgent piece
        // of advice.
        var conseils = Systeme.Conseils(Pc(6 * Go, 40 * Go, 19045,
            Disque("Seagate", "Disque dur (HDD)", sante: 2, windows: true)), 3);

        // A failing disk must put the backup advice first, with the Probleme state.
        Assert.Equal(("Sauvegarde tes fichiers maintenant", Etat.Probleme), (conseils[0].Titre, conseils[0].Etat));
        var urgents = conseils.Where(v => v.Section == "Le plus utile pour ton PC").Select(v => v.Titre!).ToList();
        Assert.Contains("Remplace le disque dur par un SSD", urgents);
        Assert.Contains(urgents, t => t.StartsWith("Passe à 8 Go de mémoire"));
        Assert.Contains(urgents, t => t.StartsWith("Quitte Windows 10"));
        Assert.DoesNotContain("Aucune amélioration urgente", urgents);
    }

    [Fact]
    public void Conseils_n_a_rien_d_urgent_pour_un_PC_sain()
    {
        // A secondary HDD next to a Windows NVMe SSD must not produce the replace-with-SSD advice.
        var conseils = Systeme.Conseils(Pc(16 * Go, 40 * Go, 26100,
            Disque("Samsung 990", "SSD NVMe", windows: true), Disque("WD Blue", "Disque dur (HDD)")), 3);

        Assert.Equal(("Aucune amélioration urgente", Etat.Ok), (conseils[0].Titre, conseils[0].Etat));
        Assert.All(conseils, v => Assert.Equal(Etat.Ok, v.Etat));
    }
}
