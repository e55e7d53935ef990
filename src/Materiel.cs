/*
 * Plain mutable record of machine facts (disks, memory, startup, battery, firmware security,
 * system drive space, Windows version) kept as public fields with no logic of its own.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Net.Http;
using System.Net.Http.Json;
using System.Management;
using Microsoft.Win32;

namespace TalteLin;

public class Materiel
{
    public List<(string nom, string techno, long taille, int sante, int temp, int usure, long heures, long erreurs, bool estWindows)> Disques = new();
    public bool PanneAnnoncee = false;
    public long RamTotale, RamLibre;
    public int Barrettes, Emplacements;
    public long RamMax;
    public string RamType = "", RamVitesse = "";
    public DateTime? DemarreLe;
    public int? UsureBatterie;
    public int Build;
    /// <summary>
    /// Nullable, so an undetermined state stays distinct from false.
    /// </summary>
    public bool? Tpm2, SecureBoot;
    public long LibreC, TotalC;
    public List<int> DureesDemarrage = new();
    public string VersionWindows = "";
}
