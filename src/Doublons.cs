/*
 * Finds files with identical content under the chosen folders and turns them into display rows.
 * Chercher buckets files by exact length, then splits each bucket by a SHA-256 of the first 64 KiB
 * and, for larger files, of the whole content, with Empreinte doing all the reading. Groups are
 * sorted by the space freed, and in each group the oldest copy is kept while the rest are
 * pre-ticked for deletion.
 */
using System.Security.Cryptography;

namespace TalteLin;

/// <summary>Une copie de fichier, ligne de l'écran Doublons.</summary>
public class Doublon
{
    public int Groupe { get; set; }
    public string Nom { get; set; }
    public string Chemin { get; set; }
    public string Dossier => Path.GetDirectoryName(Chemin)!;
    public long Taille { get; set; }
    public DateTime Modifie { get; set; }
    public bool Supprimer { get; set; }
    public bool Original { get; set; }
    public string TailleTexte => CleanItem.Fmt(Taille);
    public string ModifieTexte => Modifie.ToString("dd/MM/yyyy");
    public string GroupeTexte { get; set; }
    public string Note => Original ? "le plus ancien" : "";
}

/// <summary>
/// Recherche de fichiers dupliqués. On ne compare que ce qui est plausible : à
/// taille égale d'abord, puis empreinte sur le début du fichier, et seulement
/// alors empreinte complète — le verdict final repose toujours sur le contenu entier.
/// </summary>
public static class Doublons
{
    /// <summary>
    /// Chercher skips any file with one of these attribute bits set, so its content is never opened
    /// or hashed.
    /// </summary>
    private const FileAttributes EnLigne = FileAttributes.Offline | (FileAttributes)0x00040000 |
                                           (FileAttributes)0x00400000;

    /// <summary>Dossiers personnels de l'utilisateur.</summary>
    public static List<(string Nom, string Chemin)> DossiersPersonnels()
    {
        var perso = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Downloads is built from the profile folder; any entry whose path is empty or missing is
        // dropped, so fewer than six folders may come back.
        return new List<(string Nom, string Chemin)>
        {
            ("Bureau", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
            ("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
            ("Images", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
            ("Musique", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)),
            ("Vidéos", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)),
            ("Téléchargements", Path.Combine(perso, "Downloads")),
        }.Where(d => !string.IsNullOrEmpty(d.Chemin) && Directory.Exists(d.Chemin)).ToList();
    }

    /// <summary>
    /// Cherche les doublons dans les dossiers donnés. Les fichiers de moins de
    /// <paramref name="tailleMin"/> octets sont ignorés.
    /// </summary>
    public static List<Doublon> Chercher(IEnumerable<string> dossiers, long tailleMin,
                                         IProgress<string>? progres, CancellationToken stop)
    {
        // Skipping reparse points keeps the recursion out of links and junctions.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System | FileAttributes.Temporary |
                               FileAttributes.ReparsePoint,
        };

        // Case-insensitive like Windows paths; when two roots overlap, a file reached twice is
        // counted once and cannot pair with itself.
        var vus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var parTaille = new Dictionary<long, List<FileInfo>>();
        int total = 0;
        foreach (var racine in dossiers)
        {
            try
            {
                foreach (var fi in new DirectoryInfo(racine).EnumerateFiles("*", options))
                {
                    stop.ThrowIfCancellationRequested();
                    // Counts every enumerated file, including those skipped below, so the message
                    // reports files looked at rather than candidates.
                    if (++total % 500 == 0)
                    {
                        progres?.Report($"{total} fichiers examinés…");
                    }
                    // A file whose attributes or length cannot be read is left out; the outer
                    // catch does the same for a whole root but rethrows cancellation.
                    try
                    {
                        if ((fi.Attributes & EnLigne) != 0 || fi.Length < tailleMin || !vus.Add(fi.FullName))
                        {
                            continue;   // fichier en ligne, trop petit, ou déjà vu
                        }
                        if (!parTaille.TryGetValue(fi.Length, out var l))
                        {
                            parTaille[fi.Length] = l = new List<FileInfo>();
                        }
                        l.Add(fi);
                    }
                    catch { }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }

        // Seules les tailles qui se répètent méritent qu'on les relise
        var paquets = parTaille.Values.Where(l => l.Count > 1).ToList();
        int aTraiter = paquets.Sum(l => l.Count), fait = 0;
        var doublons = new List<List<FileInfo>>();
        foreach (var paquet in paquets)
        {
            // Every file in a bucket has the same length, so the prefix hash alone splits them;
            // unreadable files get a null key, and groups of one are dropped.
            foreach (var groupeDebut in paquet.GroupBy(f => Empreinte(f.FullName, 64 * 1024))
                                              .Where(g => g.Key != null && g.Count() > 1))
            {
                stop.ThrowIfCancellationRequested();
                // Un fichier plus court que le début tient déjà entier dans l'empreinte
                var morceaux = groupeDebut.First().Length <= 64 * 1024
                    ? new[] { groupeDebut.ToList() }.AsEnumerable()
                    : groupeDebut.GroupBy(f => Empreinte(f.FullName, -1))
                                 .Where(g => g.Key != null && g.Count() > 1)
                                 .Select(g => g.ToList());
                // Files over 64 KiB are hashed again in full, so a group survives only if whole
                // contents match; each list holds two or more identical files.
                doublons.AddRange(morceaux);
            }
            fait += paquet.Count;
            if (progres != null)
            {
                // Example: buckets of 2, 2 and 6 files give aTraiter 10, so after the first bucket
                // the report is 20 %; Math.Max avoids dividing by zero when nothing repeats.
                progres.Report($"Comparaison du contenu : {100 * fait / Math.Max(1, aTraiter)} %");
            }
        }

        // La plus grosse récupération d'abord
        var lignes = new List<Doublon>();
        int numero = 0;
        // The key is the bytes freed by deleting all copies but one: three copies of 10 MB give 20
        // MB and rank ahead of two copies of 15 MB at 15 MB.
        foreach (var g in doublons.OrderByDescending(g => g[0].Length * (g.Count - 1)))
        {
            numero++;
            var ordre = g.OrderBy(f => f.LastWriteTime).ToList();   // l'original = le plus ancien
            var intitule = $"{ordre[0].Name} · {ordre.Count} copies de {CleanItem.Fmt(ordre[0].Length)}";
            // Only index 0 is marked Original and left unticked; every row of the group shares
            // numero and the zero-padded label, e.g. 001.
            for (int i = 0; i < ordre.Count; i++)
            {
                lignes.Add(new Doublon
                {
                    Groupe = numero,
                    GroupeTexte = $"{numero:000}. {intitule}",
                    Nom = ordre[i].Name,
                    Chemin = ordre[i].FullName,
                    Taille = ordre[i].Length,
                    Modifie = ordre[i].LastWriteTime,
                    Original = i == 0,
                    Supprimer = i > 0,
                });
            }
        }
        return lignes;
    }

    /// <summary>Empreinte SHA-256 des <paramref name="max"/> premiers octets (-1 = tout le fichier).</summary>
    private static string? Empreinte(string chemin, int max)
    {
        try
        {
            // Sharing read, write and delete lets a file still open in another program be read in
            // one front-to-back pass.
            using var fs = new FileStream(chemin, FileMode.Open, FileAccess.Read,
                                          FileShare.Read | FileShare.Write | FileShare.Delete,
                                          64 * 1024, FileOptions.SequentialScan);
            if (max < 0)
            {
                return Convert.ToHexString(SHA256.HashData(fs));
            }
            var tampon = new byte[max];
            // For a file shorter than max, fewer bytes come back without an exception, and only
            // those bytes are hashed.
            int lus = fs.ReadAtLeast(tampon, max, throwOnEndOfStream: false);
            return Convert.ToHexString(SHA256.HashData(tampon.AsSpan(0, lus)));
        }
        catch
        {
            return null;   // fichier verrouillé : on l'écarte
        }
    }
}
