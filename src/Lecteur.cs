/*
 * Holds one drive's name, total and free size, and derives from them a used percentage, a display
 * label and a colour code.
 */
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

public class Lecteur
{
    public string Nom { get; set; }
    public long Total { get; set; }
    public long Libre { get; set; }

    public double PourcentUtilise => Total == 0 ? 0 : 100.0 * (Total - Libre) / Total;
    public string Texte => $"{CleanItem.Fmt(Libre)} libres sur {CleanItem.Fmt(Total)}";
    /// <summary>
    /// Under 10% free picks the first code and under 20% the second; Total 100 with Libre 15 gives
    /// the second.
    /// </summary>
    public string Couleur => Total > 0 && Libre * 10 < Total ? "#FF6B6B" : (Total > 0 && Libre * 5 < Total ? "#FF9F43" : "#E3B341");
}
