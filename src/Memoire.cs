/*
 * Reads the physical memory load through `GlobalMemoryStatusEx` and returns the percentage in use
 * with total RAM in bytes.
 */
using System.Runtime.InteropServices;
using static TalteLin.Licence;

namespace TalteLin;

/// <summary>État de la mémoire via GlobalMemoryStatusEx.</summary>
public static class Memoire
{
  public static (int PctOccupe, long TotalOctets) Etat()
  {
    // The API requires `dwLength` set to the struct size before the call.
    var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
    // A failed call returns (-1, 0), so callers can distinguish it from a real 0% load.
    if (!GlobalMemoryStatusEx(ref m)) return (-1, 0);
    return ((int)m.dwMemoryLoad, (long)m.ullTotalPhys);
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct MEMORYSTATUSEX
  {
    public uint dwLength;
    public uint dwMemoryLoad;
    public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
  }

  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
}
