using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalteLin;

/// <summary>Ce que le mode Économie a changé, avec les valeurs d'avant — pour tout annuler.</summary>
public class EtatEconomie
{
    public string? PlanAvant { get; set; }
    public int? SeuilAvant { get; set; }
    public int? LuminositeAvant { get; set; }
    public DateTime Depuis { get; set; }
}

/// <summary>
/// Le mode Économie : mode « Économie d'énergie », économiseur de batterie dès le débranchement,
/// luminosité réduite. Les valeurs d'avant sont notées dans economie.json pour tout remettre d'un clic.
/// </summary>
public static class Economie
{
    /// <summary>
    /// The powercfg subgroup and setting aliases, passed together as one argument.
    /// </summary>
    private const string Seuil = "SUB_ENERGYSAVER ESBATTTHRESHOLD";   // % de batterie où l'économiseur démarre
    private static string Fichier => Path.Combine(Licence.Dossier, "economie.json");

    /// <summary>Batterie présente, sur secteur, charge en % et minutes restantes (moins de 0 : Windows ne sait pas).</summary>
    public static (bool bat, bool secteur, int pct, int minutes) Alimentation()
    {
        try
        {
            // If the call fails, it reports no battery, on mains, and unknown charge and time.
            if (!GetSystemPowerStatus(out var s)) return (false, true, -1, -1);
            // 255 includes bit 128 (255 & 128 = 128), so an unknown status also reads as no
            // battery. Seconds become whole minutes: 5400 gives 90.
            return ((s.BatteryFlag & 128) == 0,                 // 128 : pas de batterie, 255 : inconnu
                    s.ACLineStatus == 1,
                    s.BatteryLifePercent == 255 ? -1 : s.BatteryLifePercent,
                    s.BatteryLifeTime < 0 ? -1 : s.BatteryLifeTime / 60);
        }
        catch { return (false, true, -1, -1); }
    }

    /// <summary>Vrai si Windows sait régler la luminosité de l'écran (écran de portable, en général).</summary>
    public static bool LuminositeReglable => Luminosite() != null;

    /// <summary>Nom du mode d'alimentation actif, tel que Windows l'affiche.</summary>
    public static async Task<string> PlanActifNom()
    {
        // The display name is the last bracketed text at the end of the powercfg output.
        var m = Regex.Match((await Powercfg("/getactivescheme")).Sortie, @"\(([^()]+)\)\s*$");
        return m.Success ? m.Groups[1].Value.Trim() : "inconnu";
    }

    /// <summary>Applique ce qui est coché et note les valeurs d'avant.</summary>
    public static async Task<string> Activer(bool plan, bool eco, bool lumi)
    {
        var etat = new EtatEconomie { Depuis = DateTime.Now };
        var faits = new List<string>();
        var rates = new List<string>();
        if (plan)
        {
            // The first GUID in the output is the active plan, kept so it can be restored later.
            var avant = Regex.Match((await Powercfg("/getactivescheme")).Sortie, @"[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}");
            // The old plan is recorded only if its GUID was found and the switch succeeded.
            if (avant.Success && (await Powercfg("/setactive SCHEME_MAX")).Code == 0)
            { etat.PlanAvant = avant.Value; faits.Add("mode Économie d'énergie"); }
            else rates.Add("le mode Économie d'énergie");
        }
        if (eco)
        {
            // Le seuil appartient au mode actif : on le règle donc après le changement de mode.
            // La dernière valeur 0x… de la réponse est celle sur batterie.
            var valeurs = Regex.Matches((await Powercfg($"/query SCHEME_CURRENT {Seuil}")).Sortie, @"0x([0-9a-fA-F]+)");
            // Setting 100 starts the saver at any charge. Re-applying SCHEME_CURRENT makes the new
            // value take effect. The old value is hex: "0x00000014" gives 20.
            if (valeurs.Count > 0 && (await Powercfg($"/setdcvalueindex SCHEME_CURRENT {Seuil} 100")).Code == 0
                && (await Powercfg("/setactive SCHEME_CURRENT")).Code == 0)
            { etat.SeuilAvant = Convert.ToInt32(valeurs[^1].Groups[1].Value, 16); faits.Add("économiseur de batterie dès le débranchement"); }
            else rates.Add("l'économiseur de batterie");
        }
        if (lumi)
        {
            int? avant = await Task.Run(Luminosite);
            // Brightness is never raised: 70 gives 40, and 25 stays 25.
            int cible = Math.Min(40, avant ?? 0);
            // A null reading means no adjustable screen, so nothing is changed.
            if (avant != null && await Task.Run(() => Regler(cible)))
            { etat.LuminositeAvant = avant; faits.Add($"luminosité à {cible} %"); }
            else rates.Add("la luminosité");
        }

        string pasPu = rates.Count > 0 ? " Pas pu régler : " + string.Join(", ", rates) + "." : "";
        // Nothing changed, so no state file is written and there is nothing to undo.
        if (faits.Count == 0) return "Rien n'a changé." + (rates.Count > 0 ? pasPu : " Coche au moins une option.");
        // This file is the only record of the previous values, and deactivation reads it.
        try { Directory.CreateDirectory(Licence.Dossier); File.WriteAllText(Fichier, JsonSerializer.Serialize(etat)); }
        catch (Exception ex)
        {
            // Sans economie.json, le mode ne pourrait plus être désactivé : on remet tout de suite comme avant.
            if (etat.SeuilAvant is int seuil && (await Powercfg($"/setdcvalueindex SCHEME_CURRENT {Seuil} {seuil}")).Code == 0)
                await Powercfg("/setactive SCHEME_CURRENT");
            // The threshold is restored first, while the energy-saver plan is still the active
            // one.
            if (etat.PlanAvant != null) await Powercfg($"/setactive {etat.PlanAvant}");
            if (etat.LuminositeAvant is int lum) await Task.Run(() => Regler(lum));
            return "Mode Économie pas activé : impossible de noter ce qu'il change (" + ex.Message + "). Tout est revenu comme avant.";
        }
        return $"{(rates.Count == 0 ? "✔ " : "")}Mode Économie activé : {string.Join(", ", faits)}." + pasPu;
    }

    /// <summary>Ce que le mode Économie a changé, ou null s'il n'est pas actif.</summary>
    public static EtatEconomie? Actuel()
    {
        // A missing, unreadable or corrupt file all read as "not active".
        try { return File.Exists(Fichier) ? JsonSerializer.Deserialize<EtatEconomie>(File.ReadAllText(Fichier)) : null; }
        catch { return null; }
    }

    /// <summary>Remet chaque valeur notée et oublie l'état.</summary>
    public static async Task<string> Desactiver()
    {
        var etat = Actuel();
        if (etat == null) return "Le mode Économie n'était pas actif.";
        var rates = new List<string>();
        // Le seuil d'abord : il appartient au mode Économie d'énergie, encore actif à ce moment.
        if (etat.SeuilAvant is int seuil && ((await Powercfg($"/setdcvalueindex SCHEME_CURRENT {Seuil} {seuil}")).Code != 0
            || (await Powercfg("/setactive SCHEME_CURRENT")).Code != 0)) rates.Add("l'économiseur de batterie");
        if (etat.PlanAvant != null && (await Powercfg($"/setactive {etat.PlanAvant}")).Code != 0)
            rates.Add("le mode d'alimentation d'avant");
        if (etat.LuminositeAvant is int lum && !await Task.Run(() => Regler(lum))) rates.Add("la luminosité");
        // The file is removed even if some values could not be restored, so the mode always counts
        // as off afterwards.
        try { File.Delete(Fichier); } catch { }
        return rates.Count == 0 ? "✔ Mode Économie désactivé : tout est revenu comme avant."
            : "Mode Économie désactivé, mais pas pu remettre : " + string.Join(", ", rates) + ".";
    }

    /// <summary>
    /// Returns the first non-negative brightness among the monitors, or null if there is none.
    /// </summary>
    private static int? Luminosite() =>
        Systeme.Wmi(@"root\wmi", "SELECT CurrentBrightness FROM WmiMonitorBrightness")
            .Select(o => Systeme.N(o["CurrentBrightness"])).Where(n => n >= 0).Select(n => (int?)n).FirstOrDefault();

    /// <summary>
    /// Any stops at the first monitor that accepts, so only that one is set. It returns false when
    /// no instance exists.
    /// </summary>
    private static bool Regler(int pct) =>
        Systeme.Wmi(@"root\wmi", "SELECT * FROM WmiMonitorBrightnessMethods").Any(o =>
        {
            try { o.InvokeMethod("WmiSetBrightness", new object[] { 1u, (byte)pct }); return true; }   // délai 1 s
            catch { return false; }
        });

    private static async Task<(int Code, string Sortie)> Powercfg(string arguments)
    {
        // A launch failure gives code -1, which every caller treats as a failure.
        try { return await Cmd.Lancer(Cmd.Systeme32("powercfg.exe"), arguments); }
        catch { return (-1, ""); }
    }

    /// <summary>
    /// The fields must stay in this order and with these types to match the native structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;   // en secondes, -1 si inconnu
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS s);
}
