/*
 * Describes one goal for display, deriving its opacity and its background, border and icon colours
 * from Obtenu alone.
 */
namespace TalteLin;

/// <summary>Un objectif affichable : achevé ou en route.</summary>
public class Badge
{
    public string Titre { get; set; }
    public string Description { get; set; }
    public string Glyphe { get; set; }
    public bool Obtenu { get; set; }
    public string Progression { get; set; } = "";
    /// <summary>
    /// An earned badge shows at full opacity; one not yet earned is dimmed to 0.38.
    /// </summary>
    public double Opacite => Obtenu ? 1 : 0.38;
    public string Fond => Obtenu ? "#2A2414" : "#0F1829";
    public string Bord => Obtenu ? "#E3B341" : "#1C2A44";
    public string CouleurIcone => Obtenu ? "#F2CB6B" : "#64748F";
}
