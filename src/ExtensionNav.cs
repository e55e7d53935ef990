namespace TalteLin;

/// <summary>Une extension de navigateur installée, entrée par entrée.</summary>
public class ExtensionNav
{
    /// <summary>Chrome / Edge.</summary>
    public string Navigateur { get; set; }

    /// <summary>Le profil : chaque profil a ses propres extensions.</summary>
    public string Profil { get; set; }

    public string Nom { get; set; }
    public string Id { get; set; }

    /// <summary>« Chrome Web Store » ou « hors boutique » (à regarder de près).</summary>
    public string Source { get; set; }

    /// <summary>Ce que l'extension peut voir ou faire, dit en français.</summary>
    public string Pouvoirs { get; set; }

    /// <summary>
    /// Couleur and Rang compare this to the exact strings "Suspecte" and "À vérifier"; any other
    /// value, null included, gets green and rank 2.
    /// </summary>
    public string Verdict { get; set; }
    public string Raison { get; set; }

    /// <summary>
    /// Red, orange, then green as the fallback; the verdict's spelling and accents must match
    /// exactly.
    /// </summary>
    public string Couleur => Verdict switch
    {
        "Suspecte" => "#FF6B6B",
        "À vérifier" => "#FF9F43",
        _ => "#3DDC97",
    };

    /// <summary>Le plus urgent en tête.</summary>
    public int Rang => Verdict switch
    {
        "Suspecte" => 0,
        "À vérifier" => 1,
        _ => 2,
    };

    /// <summary>L'exécutable du navigateur, pour pouvoir l'ouvrir sur la page d'extensions.</summary>
    public string Exe { get; set; }

    /// <summary>Adresse de la page de gestion des extensions.</summary>
    public string PageGestion { get; set; }
}
