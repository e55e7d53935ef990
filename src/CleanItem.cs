/*
 * Lists cleanup targets (temporary folders, browser and GPU caches, thumbnails, the Recycle Bin),
 * measures their size and deletes their contents while counting the bytes freed. `Elements` builds
 * the `CleanItem` list, `Mesurer`/`Taille` fill in `Size`, and `Supprimer` deletes. Each of these
 * dispatches on `IsRecycle`, then `IsThumbs`, then plain folder paths. File errors are swallowed
 * one file at a time, so totals cover only what was actually read or deleted. Shell32 calls handle
 * the Recycle Bin and sending single files to it.
 */
using System.Security.Principal;

namespace TalteLin;

public class CleanItem
{
  public string Name { get; set; }
  public string[] Paths { get; set; } = Array.Empty<string>();
  public long Size { get; set; }
  public bool IsThumbs { get; set; }
  public bool IsRecycle { get; set; }
  public bool Auto { get; set; }
  public bool Selected { get; set; } = true;
  public string SizeText => Fmt(Size);

  /// <summary>
  /// Values below 1 GiB are shown in Mo with one decimal, larger values in Go with two. For
  /// example, 536870912 gives "512.0 Mo" and 2147483648 gives "2.00 Go".
  /// </summary>
  public static string Fmt(long b) => b < 1_073_741_824 ? $"{b / 1048576.0:F1} Mo" : $"{b / 1073741824.0:F2} Go";
}

public static class Nettoyage
{
  [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
  private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO info);

  [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
  private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint flags);

  [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
  private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

  private static string Env(string v) => Environment.ExpandEnvironmentVariables(v);

  public static List<CleanItem> Elements(bool complet)
  {
    var liste = new List<CleanItem>
    {
      new() { Name = "Fichiers temporaires (utilisateur)", Paths = new[] { Env("%TEMP%") }, Auto = true },
      new() { Name = "Fichiers temporaires (Windows)", Paths = new[] { Env(@"%WINDIR%\Temp") }, Auto = true },
      new() { Name = "Cache Windows Update (déjà installé)", Paths = new[] { Env(@"%WINDIR%\SoftwareDistribution\Download") } },
      new() { Name = "Rapports d'erreurs Windows", Paths = new[] { Env(@"%LOCALAPPDATA%\Microsoft\Windows\WER"), Env(@"%PROGRAMDATA%\Microsoft\Windows\WER") }, Auto = true },
    };
    liste.Add(new() { Name = "Cache Chrome", Paths = ProfileCaches(Env(@"%LOCALAPPDATA%\Google\Chrome\User Data")) });
    liste.Add(new() { Name = "Cache Edge", Paths = ProfileCaches(Env(@"%LOCALAPPDATA%\Microsoft\Edge\User Data")) });
    liste.Add(new() { Name = "Cache des miniatures", Paths = new[] { Env(@"%LOCALAPPDATA%\Microsoft\Windows\Explorer") }, IsThumbs = true });

    // With `complet`, the list also gets Firefox, DirectX/GPU caches and the Recycle Bin.
    if (complet)
    {
      liste.Add(new() { Name = "Cache Firefox", Paths = FirefoxCaches() });
      liste.Add(new()
      {
        Name = "Cache DirectX et cartes graphiques",
        Paths = new[] { Env(@"%LOCALAPPDATA%\D3DSCache"), Env(@"%LOCALAPPDATA%\NVIDIA\DXCache"), Env(@"%LOCALAPPDATA%\NVIDIA\GLCache"), Env(@"%LOCALAPPDATA%\AMD\DxCache") },
        Auto = true
      });
      // The Recycle Bin item keeps an empty `Paths`; its size and deletion go through the shell
      // instead.
      liste.Add(new() { Name = "Corbeille", IsRecycle = true });
    }
    return liste;
  }

  /// <summary>
  /// A subfolder counts as a profile only if it holds a Preferences file, and each profile
  /// contributes its Cache and Code Cache folders. Any enumeration error yields an empty array.
  /// </summary>
  private static string[] ProfileCaches(string userData)
  {
    try
    {
      if (!Directory.Exists(userData)) return Array.Empty<string>();
      return Directory.EnumerateDirectories(userData)
        .Where(d => File.Exists(Path.Combine(d, "Preferences")))
        .SelectMany(d => new[] { Path.Combine(d, "Cache"), Path.Combine(d, "Code Cache") })
        .ToArray();
    }
    catch { return Array.Empty<string>(); }
  }

  private static string[] FirefoxCaches()
  {
    try
    {
      var racine = Env(@"%LOCALAPPDATA%\Mozilla\Firefox\Profiles");
      if (!Directory.Exists(racine)) return Array.Empty<string>();
      // Every profile folder contributes its cache2 subfolder, whether or not that folder exists;
      // `DirSize` and `DeleteContents` return 0 for missing folders.
      return Directory.EnumerateDirectories(racine).Select(d => Path.Combine(d, "cache2")).ToArray();
    }
    catch { return Array.Empty<string>(); }
  }

  /// <summary>
  /// Sums file lengths recursively using `Rec`. A missing folder gives 0, and unreadable files are
  /// skipped.
  /// </summary>
  public static long DirSize(string path)
  {
    long n = 0;
    if (!Directory.Exists(path)) return 0;
    try
    {
      foreach (var f in new DirectoryInfo(path).EnumerateFiles("*", Rec))
        try { n += f.Length; } catch { }
    }
    catch { }
    return n;
  }

  private static IEnumerable<FileInfo> ThumbFiles(string dir)
      => Directory.Exists(dir) ? new DirectoryInfo(dir).EnumerateFiles("thumbcache_*.db") : Enumerable.Empty<FileInfo>();

  public static long Taille(CleanItem it)
  {
    if (it.IsRecycle) return CorbeilleTaille();
    // Only files named thumbcache_*.db at the top level of the first path are counted.
    if (it.IsThumbs) return ThumbFiles(it.Paths[0]).Sum(f => { try { return f.Length; } catch { return 0L; } });
    return it.Paths.Sum(DirSize);
  }

  public static void Mesurer(IEnumerable<CleanItem> items)
  {
    foreach (var it in items) it.Size = Taille(it);
  }

  /// <summary>
  /// Returns bytes freed. For the Recycle Bin, the size measured before emptying is reported only
  /// if emptying succeeded. `ageMin` applies only to plain folders.
  /// </summary>
  public static long Supprimer(CleanItem it, TimeSpan? ageMin = null)
  {
    if (it.IsRecycle)
    {
      var avant = CorbeilleTaille();
      return ViderCorbeille() ? avant : 0;
    }
    if (it.IsThumbs)
    {
      long n = 0;
      foreach (var f in ThumbFiles(it.Paths[0]))
        try { var l = f.Length; f.Delete(); n += l; } catch { }
      return n;
    }
    return it.Paths.Sum(p => DeleteContents(p, ageMin));
  }

  private static long DeleteContents(string path, TimeSpan? ageMin)
  {
    long n = 0;
    if (!Directory.Exists(path)) return 0;
    // With `ageMin` set to 7 days, `seuil` is now minus 7 days, and files written after it are
    // kept.
    var seuil = ageMin == null ? DateTime.MaxValue : DateTime.Now - ageMin.Value;
    var root = new DirectoryInfo(path);
    try
    {
      foreach (var f in root.EnumerateFiles("*", Rec))
        try
        {
          if (ageMin != null && f.LastWriteTime > seuil) continue;
          var l = f.Length; f.Delete(); n += l;
        }
        catch { }
      // Reversing the list tests child folders before the folders containing them, so a parent
      // emptied in this pass can also be removed. The root folder itself is kept.
      foreach (var d in root.EnumerateDirectories("*", Rec).Reverse().ToList())
        try { if (!d.EnumerateFileSystemInfos().Any()) d.Delete(); } catch { }
    }
    catch { }
    return n;
  }

  public static long EspaceLibre(string lecteur = @"C:\")
  {
    try { return new DriveInfo(lecteur).AvailableFreeSpace; } catch { return 0; }
  }

  public static long CorbeilleTaille()
  {
    var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
    return SHQueryRecycleBin(null, ref info) == 0 ? info.i64Size : 0;
  }

  private static bool ViderCorbeille()
  {
    // An already empty bin counts as success without calling the shell.
    if (CorbeilleTaille() == 0) return true;
    return SHEmptyRecycleBin(IntPtr.Zero, null,
        0x00000001 | 0x00000002 | 0x00000004) == 0; // NOCONFIRMATION | NOPROGRESSUI | NOSOUND
  }

  public static bool VersCorbeille(string chemin)
  {
    var op = new SHFILEOPSTRUCT
    {
      wFunc = 0x0003,                                    // FO_DELETE
      pFrom = chemin + "\0\0",
      fFlags = 0x0400 | 0x0040 | 0x0010 | 0x0004         // NOERRORUI | ALLOWUNDO | NOCONFIRMATION | SILENT
    };
    // Success requires a zero return, no aborted operation and the file no longer existing.
    return SHFileOperation(ref op) == 0 && !op.fAnyOperationsAborted && !File.Exists(chemin);
  }

  /// <summary>
  /// Reparse points are skipped so that junctions and symbolic links are not followed out of the
  /// target folder.
  /// </summary>
  private static readonly EnumerationOptions Rec = new()
  {
    RecurseSubdirectories = true,
    IgnoreInaccessible = true,
    AttributesToSkip = FileAttributes.ReparsePoint
  };

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct SHFILEOPSTRUCT
  {
    public IntPtr hwnd;
    public uint wFunc;
    public string pFrom;
    public string? pTo;
    public ushort fFlags;
    [MarshalAs(UnmanagedType.Bool)]
    public bool fAnyOperationsAborted;
    public IntPtr hNameMappings;
    public string? lpszProgressTitle;
  }

  /// <summary>
  /// Pack = 8 places `i64Size` at offset 8 after the 4-byte `cbSize`, for a 24-byte struct.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 8)]
  private struct SHQUERYRBINFO
  {
    public int cbSize;
    public long i64Size;
    public long i64NumItems;
  }
}
