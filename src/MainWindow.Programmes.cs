/*
 * Handles three parts of the main window: startup entries, running processes and verification
 * results. Startup changes are written as binary approval values in the registry, logged through
 * Journal, and then LoadStartup reloads the list so each entry's Original matches what was
 * written. The process list groups live processes by name and shows the 20 using the most memory.
 * KillProc_Click reads that list's display names back to find which processes to close.
 * Verification lists are grouped by Section, summed up in a coloured line, and their row buttons
 * are routed by each Verif's Cible.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;

namespace TalteLin;

public partial class MainWindow
{
    // Résout la cible d'un raccourci .lnk via WScript.Shell, avec ses arguments
    static string ShortcutTarget(string lnkPath)
    {
        // Paths that do not end in .lnk are returned unchanged.
        if (!lnkPath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return lnkPath;
        try
        {
            // The shell COM object is reached through late binding, so any failure, including a
            // missing ProgID, falls through to the catch.
            var sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic sc = ((dynamic)sh).CreateShortcut(lnkPath);
            string target = (string)sc.TargetPath;
            string args = (string)sc.Arguments;
            // When there are arguments, the target is quoted so paths with spaces stay whole. An
            // empty target or any error returns the .lnk path itself.
            if (!string.IsNullOrEmpty(target))
                return string.IsNullOrEmpty(args) ? target : "\"" + target + "\" " + args;
        }
        catch { }
        return lnkPath;
    }

    // === Demarrage =========================================================

    void RefreshStartup_Click(object s, RoutedEventArgs e) => LoadStartup();

    void ApplyStartup_Click(object s, RoutedEventArgs e)
    {
        // n counts every value written; off counts only the entries that were disabled, and only
        // off is logged.
        int n = 0, off = 0;
        foreach (var item in startItems.Where(i => i.Enabled != i.Original))
        {
            try
            {
                using var k = item.Hive.CreateSubKey(item.ApprovedKey);
                byte[] b = new byte[12];
                b[0] = (byte)(item.Enabled ? 0x02 : 0x03);   // 02 = actif, 03 = désactivé
                // A disabled entry also stores the current UTC file time as 8 bytes at offset 4,
                // filling bytes 4 to 11 of the 12.
                if (!item.Enabled) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(b, 4);
                k.SetValue(item.ApprovedName, b, RegistryValueKind.Binary);
                if (!item.Enabled) off++;
                n++;
            }
            catch (Exception ex) { MessageBox.Show($"Impossible de modifier « {item.Name} » : {ex.Message}"); }
        }
        Journal.Ajouter(TypeGain.Demarrage, off, 0);
        // Reloading resets Original to the new state, so a second click finds no pending changes.
        LoadStartup();
        StartStatus.Text = n > 0 ? $"✔ {n} modification{(n > 1 ? "s" : "")} appliquée{(n > 1 ? "s" : "")} : effet au prochain démarrage de Windows (réversible à tout moment)" : "Aucun changement à appliquer.";
    }

    // === Processus =========================================================

    void LoadProcs()
    {
        // A process that throws while being read becomes null and is filtered out. Each Process is
        // disposed once its fields are copied.
        var rows = Process.GetProcesses().Select(p =>
        {
            // Memory is cut to whole MB per process before the sum, so three 1.5 MB processes add
            // up to 3, not 4.
            try { return new { p.ProcessName, Mem = p.WorkingSet64 / 1048576, Title = p.MainWindowTitle }; }
            catch { return null; }
            finally { p.Dispose(); }
        }).Where(r => r != null)
          .GroupBy(r => r.ProcessName)
          .Select(g => new ProcRow
          {
              Name = g.Key + (g.Count() > 1 ? $" (x{g.Count()})" : ""),
              MemMb = g.Sum(x => x.Mem),
              Title = g.Select(x => x.Title).FirstOrDefault(t => !string.IsNullOrEmpty(t)) ?? ""
          })
          .OrderByDescending(r => r.MemMb).Take(20).ToList();
        ProcGrid.ItemsSource = rows;
        ProcStatus.Text = "Top 20 par mémoire vive (RAM) utilisée";
    }

    void RefreshProc_Click(object s, RoutedEventArgs e) => LoadProcs();

    void KillProc_Click(object s, RoutedEventArgs e)
    {
        if (!(ProcGrid.SelectedItem is ProcRow r)) { ProcStatus.Text = "Sélectionne un programme."; return; }
        // This removes the " (xN)" suffix added by LoadProcs, so "svc (x5)" gives "svc". A name
        // starting with that text (i == 0) is kept whole.
        int i = r.Name.IndexOf(" (x");
        string pname = i > 0 ? r.Name.Substring(0, i) : r.Name;
        if (Protected.Contains(pname, StringComparer.OrdinalIgnoreCase)) { MessageBox.Show("Programme système : protégé."); return; }
        if (MessageBox.Show($"Fermer « {pname} » ?\nLes données non enregistrées seront perdues.", "Confirmer", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        int refus = 0;
        // Every process with that name is killed. Each refusal is counted, not reported one by
        // one.
        foreach (var p in Process.GetProcessesByName(pname)) using (p) { try { p.Kill(); } catch { refus++; } }
        LoadProcs();
        // If nothing was refused, the status text set by LoadProcs stays.
        if (refus > 0) ProcStatus.Text = $"« {pname} » n'a pas pu être fermé : Windows a refusé (il appartient au système ou à un autre utilisateur).";
    }

    // === Verification : resultats =========================================

    static ListCollectionView Groupes(List<Verif> l)
    {
        var cv = new ListCollectionView(l);
        cv.GroupDescriptions.Add(new PropertyGroupDescription("Section"));
        return cv;
    }

    static void Resume(TextBlock t, List<Verif> l)
    {
        int p = l.Count(v => v.Etat == Etat.Probleme), a = l.Count(v => v.Etat == Etat.Attention);
        t.Text = (p + a) > 0
            ? $"{p + a} point{((p + a) > 1 ? "s" : "")} à regarder : {p} problème{(p > 1 ? "s" : "")}, {a} avertissement{(a > 1 ? "s" : "")}."
            : "✔ Tout est en ordre : rien à corriger.";
        // Red wins if there is any problem, orange if there are only warnings, green otherwise.
        // For example, p=1 and a=2 gives "3 points", with red.
        t.Foreground = p > 0 ? Rouge : (a > 0 ? Orange : Vert);
        t.FontWeight = FontWeights.SemiBold;
    }

    // Les actions des lignes de vérification
    void VerifAction_Click(object s, RoutedEventArgs e)
    {
        // The clicked element's Tag must hold the Verif. Rows without a Cible do nothing.
        if ((s as FrameworkElement)?.Tag is not Verif v || string.IsNullOrEmpty(v.Cible)) return;
        // "scan" and "mdsched" are fixed keywords. "nav:" strips its prefix, so "nav:x" calls
        // AllerA("x"). Any other value is passed straight to Systeme.Ouvrir.
        if (v.Cible == "scan") SecScan_Click(s, e);
        else if (v.Cible == "mdsched") Systeme.Ouvrir("mdsched.exe");
        else if (v.Cible.StartsWith("nav:")) AllerA(v.Cible[4..]);
        else Systeme.Ouvrir(v.Cible);
    }
}
