using System.Text.RegularExpressions;

namespace TalteLin;

/// <summary>Une mise à jour de logiciel proposée par Windows.</summary>
public class MajLogiciel : Observable
{
    public string Nom { get; set; }
    public string Id { get; set; }
    public string Version { get; set; }
    public string Disponible { get; set; }
    /// <summary>
    /// New updates start out selected.
    /// </summary>
    private bool selected = true;
    public bool Selected { get => selected; set => Set(ref selected, value); }
    private string etat = "";
    public string Etat { get => etat; set => Set(ref etat, value); }
}

/// <summary>
/// Mise à jour des logiciels par winget, sans ouvrir un seul logiciel.
/// </summary>
public static class Winget
{
    /// <summary>
    /// Shared by listing and updating: only the winget source is used, and winget never waits on a
    /// prompt.
    /// </summary>
    private const string Communs = "--source winget --accept-source-agreements --disable-interactivity";

    /// <summary>null si winget est introuvable.</summary>
    public static async Task<List<MajLogiciel>?> Lister()
    {
        string sortie;
        try
        {
            // Only standard output is parsed. If winget cannot be started, the method returns null
            // rather than an empty list, so callers can tell "not found" from "nothing to update".
            sortie = (await Cmd.Lancer("winget", $"upgrade {Communs}")).outStd;
        }
        catch { return null; }
        return Analyser(sortie);
    }

    /// <summary>Met à jour un logiciel. Code 0 si tout s'est bien passé.</summary>
    public static async Task<int> MettreAJour(string id)
    {
        // The id goes between double quotes on the command line. An id containing a quote is
        // refused with -1, the same code as a launch failure.
        if (id != null && id.Contains('"'))
        {
            return -1;
        }
        try
        {
            var (code, _) = await Cmd.Lancer("winget",
                $"upgrade --id \"{id}\" --exact --silent --accept-package-agreements {Communs}");
            return code;
        }
        catch { return -1; }
    }

    /// <summary>Analyse le tableau de winget : la position des colonnes se lit dans l'en-tête.</summary>
    public static List<MajLogiciel> Analyser(string sortie)
    {
        // Rows from every table collect here and are then deduplicated by Id, keeping the first
        // one seen.
        var resultats = new List<MajLogiciel>();
        // Les barres de progression reviennent en écrasant leur ligne (retour chariot
        // sans retour à la ligne) : on ne garde que le texte après le dernier retour
        string[] lignes = sortie.Replace("\r\n", "\n").Split('\n')
                                .Select(l => { int i = l.LastIndexOf('\r'); return i < 0 ? l : l[(i + 1)..]; })
                                .ToArray();
        // Starts at 1 because the header sits on the line above the separator. Each separator
        // found starts a new table.
        for (int i = 1; i < lignes.Length; i++)
        {
            // A separator is ten or more dashes followed only by whitespace.
            if (!Regex.IsMatch(lignes[i], @"^-{10,}\s*$"))
            {
                continue;
            }
            // Début de chaque colonne, lu dans l'en-tête au-dessus de la séparation
            var debuts = Regex.Matches(lignes[i - 1], @"\S+").Select(m => m.Index).ToList();
            // Name, Id, Version and Available are all needed. A header with fewer than four words
            // is skipped.
            if (debuts.Count < 4)
            {
                continue;
            }

            // Rows run until the first blank line after the separator.
            for (int j = i + 1; j < lignes.Length && lignes[j].Trim().Length > 0; j++)
            {
                var l = lignes[j];
                // Columns are cut by character positions taken from the header, so a name
                // containing spaces stays whole.
                string Colonne(int k)
                {
                    int debut = debuts[k];
                    if (debut >= l.Length)
                    {
                        return "";
                    }
                    int fin = k + 1 < debuts.Count ? Math.Min(debuts[k + 1], l.Length) : l.Length;
                    return l[debut..fin].Trim();
                }
                // A row must reach past the start of the fourth column, or Available would be
                // empty.
                if (l.Length <= debuts[3])
                {
                    continue;   // ligne incomplète
                }
                string id = Colonne(1);
                // Package ids have no spaces and contain a dot. Text lines inside the block are
                // dropped here.
                if (id.Length == 0 || id.Contains(' ') || !id.Contains('.'))
                {
                    continue;   // pas un identifiant de paquet
                }
                resultats.Add(new MajLogiciel { Nom = Colonne(0), Id = id, Version = Colonne(2), Disponible = Colonne(3) });
            }
        }
        // Un logiciel peut apparaître deux fois : on n'en garde qu'un
        return resultats.GroupBy(m => m.Id).Select(g => g.First()).ToList();
    }

    /// <summary>Traduit les codes de retour utiles de winget.</summary>
    public static string Message(int code) => code switch
    {
        -1 => "Échec : winget introuvable",
        unchecked((int)0x8A15002B) => "✔ Déjà à jour",
        0 => "✔ À jour",
        unchecked((int)0x8A150109) or unchecked((int)0x8A15010B) => "Redémarrage du PC nécessaire",
        unchecked((int)0x8A150056) or unchecked((int)0x8A15010D) => "Logiciel ouvert : ferme-le et réessaie",
        _ => $"Échec (code 0x{code:X8})",
    };
}
