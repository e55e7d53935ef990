using System.Diagnostics;
using System.Text;
using static TalteLin.Licence;

namespace TalteLin;

/// <summary>Lance un processus et rend sa sortie sans jamais bloquer l'interface.</summary>
public static class Cmd
{
  // System32 en chemin complet : un 'powershell' nu serait aussi cherché dans le
  // dossier de TalteLin.
  public static async Task<(int code, string outStd)> Lancer(string exe, string arguments, bool utf8 = false)
  {
    var psi = new ProcessStartInfo(exe, arguments)
    {
      UseShellExecute = false,
      CreateNoWindow = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true
    };
    if (utf8) { psi.StandardOutputEncoding = Encoding.UTF8; psi.StandardErrorEncoding = Encoding.UTF8; }
    using var p = Process.Start(psi)!;
    // Both streams are read before waiting, so a full pipe can't stall the child process.
    var sortie = p.StandardOutput.ReadToEndAsync();
    var erreurs = p.StandardError.ReadToEndAsync();
    await p.WaitForExitAsync();
    // stdout comes first, then stderr, in one string.
    return (p.ExitCode, await sortie + await erreurs);
  }

  public static string Systeme32(string exe) => System.IO.Path.Combine(Environment.SystemDirectory, exe);
}
