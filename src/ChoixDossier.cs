/*
 * Registers or removes a Windows scheduled task that starts the installed copy of the program at
 * logon with the `--discret` argument, alongside three small binding classes for folder choices
 * and chart bars. `Activer` copies the running executable to `Entretien.ExeInstalle`, builds the
 * task XML and registers it through `Entretien.Schtasks`. `Active` checks whether the task exists
 * by querying it. `Desactiver` deletes the task and then tries to remove the installed copy. Both
 * `Activer` and `Desactiver` return null on success, and otherwise return the schtasks output or
 * an exception message.
 */
using System.Windows;
using Microsoft.Win32;
using static TalteLin.Licence;

namespace TalteLin;

/// <summary>Dossier proposé au choix, coché ou non.</summary>
public class ChoixDossier
{
  public string Nom { get; set; }
  public string Chemin { get; set; }
  /// <summary>
  /// New choices start checked.
  /// </summary>
  public bool Selected { get; set; } = true;
}

/// <summary>Barre d'un graphique de démarrage : hauteur, libellés et couleur.</summary>
public class BarreDemarrage
{
  public double Hauteur { get; set; }
  public string Texte { get; set; }
  public string Date { get; set; }
  public string Couleur { get; set; }
  public string Info { get; set; }

}

/// <summary>Rangée d'un graphique de vitesse : libellé, valeur, largeur et couleurs.</summary>
public class BarreVitesse
{
  public string Nom { get; set; }
  public string Valeur { get; set; }
  public double Largeur { get; set; }
  public string Couleur { get; set; }
  public FontWeight Poids { get; set; } = FontWeights.Normal;
  public string CouleurTexte { get; set; } = "#93A3BF";

}


/// <summary>
/// All three methods address the task by the same `NomTache` name, so they act on a single
/// registration.
/// </summary>
public static class Surveillance
{
  private const string NomTache = @"TalteLin\Surveillance";

  /// <summary>
  /// Relies only on the exit code: 0 from `/Query` means the task exists, and any other code, such
  /// as a missing task, reads as inactive.
  /// </summary>
  public static bool Active()
    => Entretien.Schtasks($"/Query /TN \"{NomTache}\"").code == 0;

  public static string? Activer()
  {
    try
    {
      var exe = Entretien.ExeInstalle;
      Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
      var courant = Environment.ProcessPath!;
      // The copy is skipped when the program already runs from the installed path; the comparison
      // ignores case because Windows paths do. Copying a running file onto itself would fail.
      if (!string.Equals(courant, exe, StringComparison.OrdinalIgnoreCase))
        File.Copy(courant, exe, overwrite: true);

      // The account name is XML-escaped because it is inserted into the task XML below, and a
      // backslash-qualified name is left as is.
      var utilisateur = System.Security.SecurityElement.Escape(System.Security.Principal.WindowsIdentity.GetCurrent().Name)!;
      // Defines a logon trigger for this user delayed by one minute, with the highest available
      // run level, no execution time limit (PT0S), no battery restrictions, and IgnoreNew so that
      // a second instance is not started.
      var xml = $"""
        <?xml version="1.0" encoding="UTF-16"?>
        <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
          <RegistrationInfo>
            <Author>TalteLin</Author>
            <Description>Alertes TalteLin : lance TalteLin près de l'horloge à l'ouverture de session pour prévenir si le disque est plein, la mémoire saturée ou l'antivirus coupé. Désactivable depuis TalteLin, page Alertes.</Description>
          </RegistrationInfo>
          <Triggers>
            <LogonTrigger><Enabled>true</Enabled><UserId>{utilisateur}</UserId><Delay>PT1M</Delay></LogonTrigger>
          </Triggers>
          <Principals>
            <Principal id="Author"><UserId>{utilisateur}</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal>
          </Principals>
          <Settings>
            <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
            <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
            <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
            <AllowStartOnDemand>true</AllowStartOnDemand>
            <Enabled>true</Enabled>
            <Hidden>false</Hidden>
            <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
            <Priority>7</Priority>
          </Settings>
          <Actions Context="Author">
            <Exec><Command>"{System.Security.SecurityElement.Escape(exe)}"</Command><Arguments>--discret</Arguments></Exec>
          </Actions>
        </Task>
        """;
      var fichier = Path.Combine(Path.GetTempPath(), "taltelin-surveillance.xml");
      // Encoding.Unicode writes UTF-16, matching the encoding declared in the XML header.
      File.WriteAllText(fichier, xml, System.Text.Encoding.Unicode);
      // /F overwrites an existing task of the same name, so calling this again refreshes the
      // registration.
      var (code, sortie) = Entretien.Schtasks($"/Create /TN \"{NomTache}\" /XML \"{fichier}\" /F");
      // The temporary XML is deleted whatever the result; a failed delete is ignored so that it
      // cannot hide the schtasks outcome.
      try { File.Delete(fichier); } catch { }
      return code == 0 ? null : sortie;
    }
    catch (Exception ex) { return ex.Message; }
  }

  public static string? Desactiver()
  {
    var (code, sortie) = Entretien.Schtasks($"/Delete /TN \"{NomTache}\" /F");
    // Removal of the installed copy is attempted only when the task was deleted and
    // `Entretien.Active()` is false. Errors, including a non-empty folder refusing
    // `Directory.Delete`, are swallowed.
    if (code == 0 && !Entretien.Active())
      try { File.Delete(Entretien.ExeInstalle); Directory.Delete(Path.GetDirectoryName(Entretien.ExeInstalle)!); }
      catch { }
    return code == 0 ? null : sortie;
  }
}
