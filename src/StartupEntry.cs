/*
 * Two data holders: a startup entry with its command, registry hive, optional approved key and
 * name, and Enabled/Original flags; and a process row.
 */
using Microsoft.Win32;
using static TalteLin.Licence;

namespace TalteLin;

public class StartupEntry
{
  public string Name { get; set; }
  public string Command { get; set; }
  public RegistryKey Hive { get; set; } = null!;
  public string? ApprovedKey { get; set; }
  public string? ApprovedName { get; set; }
  public bool Enabled { get; set; }
  public bool Original { get; set; }
}

public class ProcRow
{
  public string Name { get; set; }
  /// <summary>
  /// Memory is stored as a whole number of megabytes.
  /// </summary>
  public long MemMb { get; set; }
  public string Title { get; set; }
}
