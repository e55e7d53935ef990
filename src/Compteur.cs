/*
 * Keeps a running total of freed bytes as plain text in libere.txt under `Licence.Dossier`.
 * `Total` returns 0 when the file is missing, unparsable or unreadable. `Ajouter` ignores
 * non-positive amounts and serialises updates under a lock.
 */
using static TalteLin.Licence;

namespace TalteLin;

public static class Compteur
{
  private static string Fichier => Path.Combine(Licence.Dossier, "libere.txt");
  private static readonly object Verrou = new();

  public static long Total()
  {
    try { return File.Exists(Fichier) && long.TryParse(File.ReadAllText(Fichier).Trim(), out var n) ? n : 0; }
    catch { return 0; }
  }

  public static void Ajouter(long octets)
  {
    if (octets <= 0) return;
    lock (Verrou)
      try
      {
        if (File.Exists(Fichier)) File.OpenRead(Fichier).Dispose();   // illisible pour l'instant : on n'écrase pas le total
        // The file is re-read before writing: a stored 1000 plus 500 writes 1500.
        Directory.CreateDirectory(Licence.Dossier); File.WriteAllText(Fichier, (Total() + octets).ToString());
      }
      catch { }
  }
}
