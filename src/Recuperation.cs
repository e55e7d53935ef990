using System.Buffers;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Text;

namespace TalteLin;

/// <summary>Un fichier supprimé retrouvé, avec ce qu'il faut pour le remettre.</summary>
public class Recuperable : Observable
{
    public string Nom { get; set; } = "";
    public string Chemin { get; set; } = "";
    public long Taille { get; set; }
    public DateTime? Date { get; set; }
    public string Source { get; set; } = "";
    public string Chances { get; set; } = "";
    public string CouleurChances { get; set; } = "#3DDC97";

    public string? FichierCorbeille { get; set; }     // le « $R… » de la corbeille
    public string? InfoCorbeille { get; set; }        // son jumeau « $I… »
    public string? CheminCopie { get; set; }          // le fichier dans la copie Windows
    public string? Lecteur { get; set; }              // analyse approfondie : le volume relu
    /// <summary>
    /// Runs as (first cluster, cluster count). A negative first cluster is a run with no disk space
    /// behind it, read back as zeros.
    /// </summary>
    public List<(long, long)>? Morceaux { get; set; } // ses clusters (début, nombre)
    public byte[]? Resident { get; set; }             // ou son contenu, s'il tenait dans la MFT

    private bool selected;
    public bool Selected { get => selected; set => Set(ref selected, value); }

    public string TailleTexte => CleanItem.Fmt(Taille);
    public string DateTexte => Date?.ToString("dd/MM/yyyy") ?? "";
}

/// <summary>
/// Récupération de fichiers supprimés.
///
/// 3 sources, classées de la plus à la moins rassurante :
///  1. corbeille : le fichier y est encore, on le remet à sa place ;
///  2. copies Windows (clichés instantanés) : copie d'avant la suppression ;
///  3. analyse approfondie : on relit la table des fichiers (MFT) de l'NTFS
///     et on retrouve ce qui y a été effacé.
///
/// Pour l'analyse approfondie, les chances s'estiment sur les clusters du fichier :
/// s'ils sont de nouveau pris dans le bitmap du volume, le contenu a été écrasé.
/// </summary>
public static class Recuperation
{
    public static readonly Dictionary<string, string[]> Types = new()
    {
        ["Photos"]     = new[] { ".jpg", ".jpeg", ".png", ".heic", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".raw", ".cr2", ".cr3", ".nef", ".arw", ".dng" },
        ["Vidéos"]     = new[] { ".mp4", ".mov", ".avi", ".mkv", ".wmv", ".m4v", ".3gp", ".mts", ".mpg", ".mpeg" },
        ["Documents"]  = new[] { ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".pdf", ".odt", ".ods", ".odp", ".txt", ".rtf", ".csv" },
        ["Musique"]    = new[] { ".mp3", ".wav", ".flac", ".m4a", ".aac", ".ogg", ".wma" },
        ["Archives"]   = new[] { ".zip", ".rar", ".7z" },
    };

    // Les fichiers du système Windows ne sont jamais de vraies restaurations.
    private static readonly string[] Exclus = { "\\Windows\\", "\\Program Files", "\\ProgramData\\",
        "\\AppData\\", "\\$Extend\\", "\\System Volume Information\\", "\\Recovery\\" };

    /// <summary>
    /// A null set means no filter. Extensions carry the leading dot, as Path.GetExtension returns
    /// them.
    /// </summary>
    private static bool Garder(string nom, HashSet<string>? ext) =>
        ext == null || ext.Contains(Path.GetExtension(nom));

    // ======================================================================
    //  1. Corbeille
    // ======================================================================

    /// <summary>
    /// Fichiers encore présents dans la corbeille de l'utilisateur.
    /// Chaque entrée "$R..." a un jumeau "$I..." qui donne chemin d'origine, taille et date.
    /// </summary>
    public static List<Recuperable> Corbeille(HashSet<string>? ext)
    {
        var res = new List<Recuperable>();
        // Each user's recycle bin folder is named by their SID; without one there is nothing to
        // read.
        var sid = WindowsIdentity.GetCurrent().User?.Value;
        if (sid == null) return res;

        foreach (var d in DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed && x.IsReady))
        {
            var bin = Path.Combine(d.RootDirectory.FullName, "$Recycle.Bin", sid);
            if (!Directory.Exists(bin)) continue;
            try
            {
                foreach (var info in Directory.EnumerateFiles(bin, "$I*"))
                    try
                    {
                        var data = File.ReadAllBytes(info);
                        if (data.Length < 24) continue;
                        long vers = BitConverter.ToInt64(data, 0);
                        long taille = BitConverter.ToInt64(data, 8);
                        DateTime date = DateTime.FromFileTime(BitConverter.ToInt64(data, 16));
                        // Count × 2 gives bytes: 30 characters → 60 bytes. Math.Min keeps a
                        // truncated file from reading past its end.
                        string chemin = vers >= 2 && data.Length >= 28
                            ? Encoding.Unicode.GetString(data, 28, Math.Min(BitConverter.ToInt32(data, 24) * 2, data.Length - 28))
                            : Encoding.Unicode.GetString(data, 24, Math.Min(520, data.Length - 24));
                        // The stored path is padded or terminated with null characters.
                        chemin = chemin.TrimEnd('\0');

                        // "$IAB12.jpg" → "$RAB12.jpg", the twin holding the actual content.
                        string content = Path.Combine(bin, "$R" + Path.GetFileName(info).Substring(2));
                        if (!File.Exists(content) && !Directory.Exists(content)) continue;
                        if (File.Exists(content) && !Garder(chemin, ext)) continue;
                        // A deleted folder has no extension to match, so it is listed only when no
                        // type filter is set.
                        if (Directory.Exists(content) && ext != null) continue;

                        res.Add(new Recuperable
                        {
                            Nom = Path.GetFileName(chemin),
                            Chemin = chemin,
                            Taille = taille,
                            Date = date,
                            Source = "Corbeille",
                            Chances = "Certaines",
                            FichierCorbeille = content,
                            InfoCorbeille = info,
                        });
                    }
                    catch { }
            }
            catch { }
        }
        return res;
    }

    // ======================================================================
    //  2. Copies Windows (clichés instantanés)
    // ======================================================================

    /// <summary>
    /// Fichiers trouvés dans les copies Windows mais plus sur le disque.
    /// Un même fichier retrouvé dans plusieurs copies n'est listé qu'une fois.
    /// </summary>
    public static List<Recuperable> CopiesWindows(string dossier, HashSet<string>? ext, CancellationToken stop)
    {
        var res = new Dictionary<string, Recuperable>(StringComparer.OrdinalIgnoreCase);
        // "c:\Users\x\" → racine "C:" and rel "\Users\x". This matches the Win32_Volume
        // DriveLetter form.
        string? racine = Path.GetPathRoot(dossier)?.TrimEnd('\\').ToUpperInvariant();
        string rel = dossier[(racine?.Length ?? 0)..].TrimEnd('\\');

        var volumes = Systeme.Wmi("root\\cimv2", "SELECT DeviceID, DriveLetter FROM Win32_Volume")
            .Where(v => v["DriveLetter"] != null)
            .ToDictionary(v => v["DeviceID"].ToString()!, v => v["DriveLetter"].ToString()!.ToUpperInvariant(),
                StringComparer.OrdinalIgnoreCase);

        foreach (var c in Systeme.Wmi("root\\cimv2", "SELECT DeviceObject, InstallDate, VolumeName FROM Win32_ShadowCopy"))
        {
            // Only shadow copies of the volume that holds dossier.
            if (!volumes.TryGetValue(c["VolumeName"]?.ToString() ?? "", out var volume) || volume != racine) continue;
            DateTime? dateCopie = null;
            // InstallDate is a WMI datetime string. If it cannot be parsed, the source label has
            // no date.
            try { dateCopie = System.Management.ManagementDateTimeConverter.ToDateTime(c["InstallDate"]?.ToString()); }
            catch { }

            var racineCopie = c["DeviceObject"]?.ToString() + rel;
            // The trailing backslash is also used for enumeration. Each f then starts with
            // racineCopie + "\", and the slice below yields "\sub\file.ext".
            if (!Directory.Exists(racineCopie + "\\")) continue;

            var opts = new System.IO.EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 8,
                                                IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System };
            int n = 0;
            foreach (var f in Directory.EnumerateFiles(racineCopie + "\\", "*", opts))
            {
                if (stop.IsCancellationRequested) break;
                // At most 50,000 files per copy; n restarts for each copy.
                if (++n > 50_000) break;
                if (!Garder(f, ext)) continue;
                var chemin = dossier.TrimEnd('\\') + f[racineCopie.Length..];
                if (File.Exists(chemin)) continue;             // déjà revenu chez vous
                // The first copy enumerated wins for a given path.
                if (res.ContainsKey(chemin)) continue;         // même fichier dans une autre copie
                try
                {
                    var fi = new FileInfo(f);
                    res[chemin] = new Recuperable
                    {
                        Nom = fi.Name,
                        Chemin = chemin,
                        Taille = fi.Length,
                        Date = fi.LastWriteTime,
                        Source = dateCopie != null ? $"Copie Windows du {dateCopie:dd/MM/yyyy}" : "Copie Windows",
                        Chances = "Certaines",
                        CheminCopie = f,
                    };
                }
                catch { }
            }
        }
        return res.Values.ToList();
    }

    // ======================================================================
    //  3. Analyse approfondie : table des fichiers NTFS
    // ======================================================================

    /// <summary>
    /// Relit la MFT et retrouve les fichiers effacés : un enregistrement qui n'est
    /// plus en usage garde souvent le nom du fichier et la carte de ses clusters.
    ///
    /// Les chances se lisent sur le bitmap des clusters : un cluster de nouveau pris
    /// a été réécrit. Sur un SSD, les blocs libérés peuvent avoir été effacés par TRIM :
    /// les chances y restent seulement possibles.
    /// </summary>
    public static List<Recuperable> Approfondie(string lecteur, HashSet<string>? ext, bool ssd,
        IProgress<double>? progres, CancellationToken stop)
    {
        using var ntfs = Ntfs.Ouvrir(lecteur);
        // Directory records are kept whether in use or deleted, so deleted files can still get a
        // full path.
        var dossiers = new Dictionary<long, (long Parent, string Nom)>();
        var trouves = new List<(long Parent, string Nom, long Taille, DateTime? Modif, List<(long, long)>? Morceaux, byte[]? Resident)>();
        const int max = 50_000;           // garde-fou contre les disques très saturés de petits fichiers

        ntfs.Parcourir((num, e) =>
        {
            if (e.Dossier) { if (e.Nom != null) dossiers[num] = (e.Parent, e.Nom); return; }
            // Only records no longer in use, with a name, a non-zero size and a complete cluster
            // map.
            if (e.EnUsage || e.Nom == null || e.Taille <= 0 || e.Incomplet) return;
            if (!Garder(e.Nom, ext)) return;
            // Past the cap, files are dropped but the walk goes on, so directories are still
            // collected.
            if (trouves.Count < max) trouves.Add((e.Parent, e.Nom, e.Taille, e.Modifie, e.Morceaux, e.Resident));
        }, progres, stop);

        // With no bitmap nothing counts as overwritten, and chances then rest on total and ssd
        // alone.
        byte[]? bitmap = ntfs.Bitmap();

        var res = new List<Recuperable>();
        foreach (var (parent, nom, taille, modif, morceaux, resident) in trouves)
        {
            var chemin = Chemin(lecteur, parent, nom, dossiers);
            if (Exclus.Any(x => chemin.Contains(x, StringComparison.OrdinalIgnoreCase))) continue;

            var r = new Recuperable
            {
                Nom = nom, Chemin = chemin, Taille = taille, Date = modif,
                Source = "Analyse approfondie", Lecteur = lecteur,
                Morceaux = morceaux, Resident = resident,
            };

            // Tout tenait dans la MFT (fichier minuscule) : données lues dans l'enregistrement.
            if (resident != null) { r.Chances = "Excellentes"; r.CouleurChances = "#3DDC97"; res.Add(r); continue; }

            long total = 0, ecrases = 0;
            foreach (var (lcn, len) in morceaux!)
            {
                // Runs with no disk clusters are not counted.
                if (lcn < 0) continue;
                for (long c = lcn; c < lcn + len; c++)
                {
                    total++;
                    // Cluster c is in use when bit c % 8 of byte c / 8 is set: cluster 13 → byte
                    // 1, mask 0x20. Clusters beyond the bitmap count as free.
                    if (bitmap != null && c / 8 < bitmap.Length && (bitmap[c / 8] & (1 << (int)(c % 8))) != 0) ecrases++;
                }
            }
            // No clusters on disk at all leaves nothing to read back.
            if (total == 0) { r.Chances = "Nulles"; r.CouleurChances = "#FF6B6B"; }
            else if (ecrases > 0) (r.Chances, r.CouleurChances) = ecrases >= total
                ? ("Nulles : écrasé", "#FF6B6B")
                : ("Faibles : en partie écrasé", "#FF9F43");
            else if (!ssd) { r.Chances = "Bonnes"; r.CouleurChances = "#3DDC97"; }
            else { r.Chances = "Possibles (SSD)"; r.CouleurChances = "#FF9F43"; }
            res.Add(r);
        }
        return res;
    }

    private static string Chemin(string lecteur, long parent, string nom,
        Dictionary<long, (long Parent, string Nom)> dossiers)
    {
        var parts = new List<string> { nom };
        // Stops at the root record. The 64-level cap ends the walk even if parent links loop.
        for (int i = 0; i < 64 && parent != Ntfs.RacineNum; i++)
        {
            if (!dossiers.TryGetValue(parent, out var d)) { parts.Add("(dossier supprimé)"); break; }
            parts.Add(d.Nom);
            parent = d.Parent;
        }
        parts.Reverse();
        // lecteur "C:\" with parts [Photos, a.jpg] → "C:\Photos\a.jpg".
        return lecteur.TrimEnd('\\') + "\\" + string.Join("\\", parts);
    }

    // ======================================================================
    //  Récupérer
    // ======================================================================

    public static string? Recuperer(Recuperable r, string destination)
    {
        // Null on success, "VIDE" when everything read back was zero bytes, otherwise the
        // exception message.
        try
        {
            // Depuis la corbeille : on retrouve le fichier à sa place.
            if (r.FichierCorbeille != null)
            {
                // Recycle bin items return to their original path, not to destination. Libre picks
                // a new name if that path is taken.
                var chem = Libre(r.Chemin);
                Directory.CreateDirectory(Path.GetDirectoryName(chem)!);
                if (Directory.Exists(r.FichierCorbeille)) Directory.Move(r.FichierCorbeille, chem);
                else File.Move(r.FichierCorbeille, chem);
                try { File.Delete(r.InfoCorbeille!); } catch { }
                return null;
            }

            Directory.CreateDirectory(destination);
            var dest = Libre(Path.Combine(destination, r.Nom));

            if (r.CheminCopie != null) { File.Copy(r.CheminCopie, dest); return null; }

            // depuis les clusters du disque : morceaux bout à bout, sous le vrai nom,
            // et un coup d'œil au contenu : un fichier entièrement vide est supprimé
            // et signalé « VIDE » plutôt que gardé tel quel.
            bool videPeutEtre = true;
            // CreateNew throws rather than overwrite a file that appeared after Libre checked.
            using (var s = new FileStream(dest, FileMode.CreateNew, FileAccess.Write))
            {
                if (r.Resident != null)
                {
                    // The resident buffer can be longer than the file; only Taille bytes are
                    // written.
                    s.Write(r.Resident, 0, (int)Math.Min(r.Resident.Length, r.Taille));
                    videPeutEtre = r.Resident.All(b => b == 0);
                }
                else
                {
                    using var ntfs = Ntfs.Ouvrir(r.Lecteur!);
                    long restant = r.Taille;
                    var tampon = Ntfs.Tampon(1 << 20, out _);
                    // Clusters per 1 MiB buffer: 4096-byte clusters → 256.
                    int cpc = (1 << 20) / ntfs.TailleCluster;
                    foreach (var (lcn, len) in r.Morceaux!)
                    {
                        long fait = 0;
                        while (fait < len && restant > 0)
                        {
                            int n = (int)Math.Min(cpc, len - fait);
                            var morceau = tampon.Span[..(n * ntfs.TailleCluster)];
                            // A run with no disk clusters is written as zeros.
                            if (lcn < 0) morceau.Clear();
                            else ntfs.Lire((lcn + fait) * ntfs.TailleCluster, morceau);
                            // The last chunk is cut to the remaining size. Taille 10,000 with
                            // 4096-byte clusters → 4096, 4096, then 1,808 bytes.
                            int ecrit = (int)Math.Min(morceau.Length, restant);
                            if (videPeutEtre && morceau[..ecrit].IndexOfAnyExcept((byte)0) >= 0) videPeutEtre = false;
                            s.Write(morceau[..ecrit]);
                            restant -= ecrit;
                            // Advancing by cpc can overshoot len on the last chunk; the loop
                            // condition ends the run there.
                            fait += cpc;
                        }
                    }
                }
            }
            // An all-zero result is deleted, and the caller gets "VIDE" instead of null.
            if (videPeutEtre) { try { File.Delete(dest); } catch { } return "VIDE"; }
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Évite d'écraser un fichier existant.</summary>
    private static string Libre(string chemin)
    {
        if (!File.Exists(chemin) && !Directory.Exists(chemin)) return chemin;
        var dossier = Path.GetDirectoryName(chemin)!;
        var nom = Path.GetFileNameWithoutExtension(chemin);
        var ext = Path.GetExtension(chemin);
        for (int i = 1; ; i++)
        {
            // "photo.jpg" → "photo (récupéré 1).jpg", then 2, 3… until a name is free.
            var essai = Path.Combine(dossier, $"{nom} (récupéré {i}){ext}");
            if (!File.Exists(essai) && !Directory.Exists(essai)) return essai;
        }
    }
}
