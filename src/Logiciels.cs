/*
 * Holds two display records, one for an installed program and one for a disk entry. Each adds
 * read-only text properties that format its size and date (dd/MM/yyyy, or empty when no date is
 * set).
 */
using Microsoft.Win32;

namespace TalteLin;

public class Logiciel
{
    public string Nom { get; set; }
    public string Editeur { get; set; }
    public string Version { get; set; }
    public long TailleKo { get; set; }
    public DateTime? Date { get; set; }
    public string? Desinstall { get; set; }
    public string Remarque { get; set; } = "";
    public string? Dossier { get; set; }
    public string? Icone { get; set; }
    /// <summary>
    /// The size is in kilobytes. Zero or less gives empty text, under 1024 gives "&lt; 1 Mo", under
    /// 1024×1024 gives whole megabytes (5120 → "5 Mo"), and above that gigabytes with one decimal
    /// (1572864 → "1.5 Go").
    /// </summary>
    public string TailleTexte => TailleKo <= 0 ? "" :
        TailleKo < 1024 * 1024 ? (TailleKo < 1024 ? "< 1 Mo" : $"{TailleKo / 1024.0:F0} Mo")
        : $"{TailleKo / (1024.0 * 1024):F1} Go";
    public string DateTexte => Date?.ToString("dd/MM/yyyy") ?? "";
}

public class ElementDisque
{
    public string Nom { get; set; }
    public string? Chemin { get; set; }
    public long Taille { get; set; }
    public DateTime? Modifie { get; set; }
    public string TailleTexte => CleanItem.Fmt(Taille);
    public string ModifieTexte => Modifie?.ToString("dd/MM/yyyy") ?? "";
}
