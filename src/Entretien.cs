using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TalteLin;

/// <summary>
/// L'entretien hebdomadaire : une tâche planifiée qui lance TalteLin chaque semaine pour
/// supprimer les temporaires de plus de 24 h, les rapports d'erreurs et le cache graphique.
///
/// La tâche n'effectue rien elle-même : elle démarre TalteLin avec --entretien. De cette façon
/// le nettoyage passe toujours par le même code que le bouton (mêmes éléments, uniquement ceux
/// qui peuvent partir sans objection). Une corbeille vidée toutes les semaines serait mauvaise.
///
/// schtasks reçoit un XML écrit par TalteLin, jamais une commande composée avec l'entrée de
/// l'utilisateur.
/// </summary>
public static class Entretien
{
    private const string NomTache = @"TalteLin\Entretien";

    /// <summary>Copie autonome de TalteLin : c'est celle-là que la tâche lancera.
    ///
    /// Environment.ProcessPath peut désigner un emplacement temporaire ou déplacé (version
    /// portable, copie dans Téléchargements) que la tâche hebdomadaire ne retrouverait plus.
    /// On fige donc une copie stable sur le disque et c'est elle que les tâches et
    /// lancements automatiques désignent.</summary>
    public static string ExeInstalle =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     "TalteLin", "TalteLin.exe");

    public static string Journal => Path.Combine(Licence.Dossier, "entretien.log");

    /// <summary>Page de codes de la console Windows : les accents de schtasks sortent dedans.</summary>
    private static Encoding Oem
    {
        get
        {
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            }
            catch { return Encoding.UTF8; }
        }
    }

    /// <summary>schtasks reçoit ses arguments tel quel.</summary>
    internal static (int code, string sortie) Schtasks(string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("schtasks.exe", args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Oem, StandardErrorEncoding = Oem,
            })!;
            var sortie = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit(15_000);
            return (p.ExitCode, sortie.Trim());
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }

    public static bool Active() => Schtasks($"/Query /TN \"{NomTache}\"").code == 0;

    /// <summary>Jour de la semaine actuellement programmé, lu dans la tâche et jamais deviné.</summary>
    public static DayOfWeek? JourActif()
    {
        var (code, xml) = Schtasks($"/Query /TN \"{NomTache}\" /XML");
        if (code != 0) return null;
        var m = Regex.Match(xml.Replace("\0", ""), @"<DaysOfWeek>\s*<(\w+)\s*/>");
        return m.Success && Enum.TryParse(m.Groups[1].Value, out DayOfWeek j) ? j : null;
    }

    public static string? Activer(DayOfWeek jour)
    {
        try
        {
            // Le fichier qui sera réellement relancé (voir ExeInstalle) : on copie le TalteLin en
            // cours d'exécution dans Program Files\TalteLin\. Si l'utilisateur a programmé
            // l'entretien pendant qu'il lançait une portable copiée dans Téléchargements, le soft
            // se met dans ExeInstalle au passage.
            Directory.CreateDirectory(Path.GetDirectoryName(ExeInstalle)!);
            var enCours = Environment.ProcessPath!;
            if (!string.Equals(enCours, ExeInstalle, StringComparison.OrdinalIgnoreCase))
                File.Copy(enCours, ExeInstalle, overwrite: true);

            var xml = XmlTache(jour, ExeInstalle, "--entretien", "HighestAvailable");
            var tmp = Path.Combine(Path.GetTempPath(), "taltelin-tache.xml");
            File.WriteAllText(tmp, xml, Encoding.Unicode);
            var (code, sortie) = Schtasks($"/Create /TN \"{NomTache}\" /XML \"{tmp}\" /F");
            try { File.Delete(tmp); } catch { }
            return code == 0 ? null : sortie;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>XML de la tâche hebdomadaire, première exécution au prochain jour choisi à midi.</summary>
    public static string XmlTache(DayOfWeek jour, string exe, string arguments, string niveau)
    {
        var prochain = DateTime.Today.AddHours(12);
        while (prochain.DayOfWeek != jour || prochain <= DateTime.Now) prochain = prochain.AddDays(1);
        // Le nom d'utilisateur Windows peut contenir des caractères XML : on les échappe.
        var qui = SecurityElement.Escape(WindowsIdentity.GetCurrent().Name);
        return $@"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo>
    <Author>TalteLin</Author>
    <Description>Entretien automatique TalteLin : supprime les fichiers temporaires de plus de 24 h, les rapports d'erreurs et les caches graphiques. Désactivable depuis TalteLin.</Description>
  </RegistrationInfo>
  <Triggers>
    <CalendarTrigger>
      <StartBoundary>{prochain:yyyy-MM-ddTHH:mm:ss}</StartBoundary>
      <Enabled>true</Enabled>
      <ScheduleByWeek><DaysOfWeek><{jour} /></DaysOfWeek><WeeksInterval>1</WeeksInterval></ScheduleByWeek>
    </CalendarTrigger>
  </Triggers>
  <Principals>
    <Principal id=""Author"">
      <UserId>{qui}</UserId>
      <LogonType>InteractiveToken</LogonType>
      <RunLevel>{niveau}</RunLevel>
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <StartWhenAvailable>true</StartWhenAvailable>
    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
    <AllowStartOnDemand>true</AllowStartOnDemand>
    <Enabled>true</Enabled>
    <Hidden>false</Hidden>
    <ExecutionTimeLimit>PT1H</ExecutionTimeLimit>
    <Priority>7</Priority>
  </Settings>
  <Actions Context=""Author"">
    <Exec>
      <Command>""{SecurityElement.Escape(exe)}""</Command>
      <Arguments>{SecurityElement.Escape(arguments)}</Arguments>
    </Exec>
  </Actions>
</Task>";
    }

    public static string? Desactiver()
    {
        var (code, sortie) = Schtasks($"/Delete /TN \"{NomTache}\" /F");
        // Plus de surveillance, plus d'entretien : on retire la copie autonome avec. Tant que la
        // surveillance tourne, ou si la tâche n'a pas pu être retirée, on la garde (elles ont besoin
        // de l'exe dans un endroit stable).
        if (code == 0 && !Surveillance.Active())
        {
            try { File.Delete(ExeInstalle); Directory.Delete(Path.GetDirectoryName(ExeInstalle)!); } catch { }
        }
        return code == 0 ? null : sortie;
    }

    /// <summary>Met la copie autonome à jour si c'est un TalteLin plus récent qui tourne.</summary>
    public static void MettreAJourCopie()
    {
        try
        {
            var enCours = Environment.ProcessPath!;
            if (string.Equals(enCours, ExeInstalle, StringComparison.OrdinalIgnoreCase)
                || !File.Exists(ExeInstalle)) return;
            if (File.GetLastWriteTimeUtc(enCours) > File.GetLastWriteTimeUtc(ExeInstalle))
                File.Copy(enCours, ExeInstalle, overwrite: true);
        }
        catch { }
    }

    /// <summary>Nettoie ce qui peut partir sans objection (Auto) et écrit le résultat dans le journal.</summary>
    public static long Executer(bool parTache)
    {
        if (!Licence.Charger().Inclut(Formule.Complet))
        {
            Noter("Ignoré : la formule Complet n'est plus active.");
            return 0;
        }
        var cibles = Nettoyage.Elements(true).Where(i => i.Auto).ToList();
        long total = 0;
        // 24 h : assez pour épargner le build ou l'installation qui tournent en ce moment,
        // assez peu pour qu'une semaine d'usage reparte libre.
        foreach (var item in cibles) total += Nettoyage.Supprimer(item, TimeSpan.FromHours(24));
        Compteur.Ajouter(total);
        TalteLin.Journal.Ajouter(TypeGain.Nettoyage, 1, total);
        Noter((parTache ? "Entretien automatique" : "Entretien lancé à la main")
              + $" : {CleanItem.Fmt(total)} libérés");
        return total;
    }

    private static void Noter(string texte)
    {
        try
        {
            Directory.CreateDirectory(Licence.Dossier);
            File.AppendAllText(Journal, $"{DateTime.Now:dd/MM/yyyy HH:mm} · {texte}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>Dernières lignes du journal pour l'interface, les plus récentes d'abord.</summary>
    public static List<string> DernieresLignes(int n = 8)
    {
        try { return File.Exists(Journal) ? File.ReadAllLines(Journal).Reverse().Take(n).ToList() : new(); }
        catch { return new(); }
    }
}
