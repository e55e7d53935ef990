namespace TalteLin;

/// <summary>Les liens utiles du programme, au même endroit — le site peut changer, pas de raison de le disperser.</summary>
public static class Liens
{
    /// <summary>
    /// Every other link is built from this base, so changing it moves them all.
    /// </summary>
    public const string Site = "https://editeur.example";

    /// <summary>La page qui explique les paliers et les prix.</summary>
    public static string Tarifs => Site + "/tarifs.html";

    /// <summary>Le formulaire de commande d'une formule.</summary>
    public static string Commander(string formule) => Site + "/commander.html?formule=" + formule;

    /// <summary>
    /// Help points to the contact page.
    /// </summary>
    public static string Aide => Site + "/contact.html";

    /// <summary>Les coordonnées affichées aux utilisateurs, en un seul endroit — pas de dérive.</summary>
    public const string Telephone = "01 99 00 12 34";
    /// <summary>
    /// This is the long form for sentences, and HorairesCourts holds the same hours abbreviated.
    /// </summary>
    public const string Horaires = "du lundi au samedi, de 9h à 18h";
    public const string HorairesCourts = "Lun – Sam · 9h – 18h";

    /// <summary>Les prix, au même endroit que les numéros : page d'accueil, Boutique et places Premium reprennent ces trois valeurs.</summary>
    public const string PrixEssentiel = "29";
    /// <summary>
    /// Prices are kept as bare text, without a currency sign.
    /// </summary>
    public const string PrixComplet = "79";
    public const string PrixPremium = "129";
}
