/*
 * Describes one check result shown in a list. Its Etat picks the symbol and hex colour, and any
 * state not listed falls back to "i" in blue. The action button stays collapsed whenever Action is
 * null or empty.
 */
using System.Management;
using Microsoft.Win32;

namespace TalteLin;

public class Verif
{
    public Etat Etat { get; set; }
    public string? Titre { get; set; }
    public string? Detail { get; set; }
    public string? Action { get; set; }
    public string? Cible { get; set; }
    public string Section { get; set; } = "";
    public string Icone => Etat switch { Etat.Ok => "✓", Etat.Attention => "!", Etat.Probleme => "✕", _ => "i" };
    public string Couleur => Etat switch
    {
        Etat.Ok => "#3DDC97",
        Etat.Attention => "#FF9F43",
        Etat.Probleme => "#FF6B6B",
        _ => "#7C9DFF",
    };
    public System.Windows.Visibility ActionVisible => string.IsNullOrEmpty(Action)
        ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
}
