namespace TalteLin;

/// <summary>
/// Recherche d'erreurs sur un volume avec chkdsk, l'outil de Windows, en lecture
/// seule : sans /f ni /r, il regarde mais ne modifie rien.
/// </summary>
public static class Verification
{
    /// <summary>Lance « chkdsk C: » et rend son code de sortie (-1 s'il n'a pas pu démarrer).</summary>
    public static async Task<(string Lettre, int Code, string Sortie)> Analyser(string lettre)
    {
        // Any exception becomes code -1 with its message as output, which Message reports as
        // chkdsk failing to start.
        try
        {
            // Only the drive letter is passed, never /f or /r, so the check stays read-only.
            var (code, sortie) = await Cmd.Lancer(Cmd.Systeme32("chkdsk.exe"), lettre);
            return (lettre, code, sortie);
        }
        catch (Exception ex) { return (lettre, -1, ex.Message); }
    }

    /// <summary>La phrase de la colonne État, d'après le code de chkdsk.</summary>
    public static string Message((string Lettre, int Code, string Sortie) r)
    {
        // « Accès refusé » / « Access Denied » : pas les droits, ou disque verrouillé par un autre programme
        bool refuse = r.Sortie.Contains("refus", StringComparison.OrdinalIgnoreCase)
                   || r.Sortie.Contains("denied", StringComparison.OrdinalIgnoreCase);
        // Arm order matters: -1, 0 and 2 are decided before the refusal text is checked, so a
        // clean run is never reported as refused, while a refusal overrides code 3.
        return r.Code switch
        {
            -1 => "Vérification impossible : l'outil chkdsk de Windows n'a pas pu démarrer.",
            0 or 2 => $"✔ Aucune erreur trouvée le {DateTime.Now:dd/MM à HH:mm}",   // 2 : petit ménage possible, rien de grave
            _ when refuse => "Vérification impossible : accès refusé. Lance TalteLin en administrateur et ferme les programmes qui utilisent ce disque.",
            3 => $"Erreurs trouvées : redémarre et lance une réparation (chkdsk {r.Lettre} /f) ou appelle-nous.",
            _ => $"Vérification impossible (code {r.Code}) : le disque est peut-être utilisé. Réessaie après un redémarrage.",
        };
    }
}
