/*
 * Holds one restore point; `DateTexte` shows day/month/year, then "à" and the 24-hour time.
 */
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using static TalteLin.Licence;

namespace TalteLin;

public class PointRestauration
{
  public uint Numero { get; set; }
  public string Description { get; set; }
  public DateTime Date { get; set; }
  public string Type { get; set; }

  public string DateTexte => Date.ToString("dd/MM/yyyy à HH:mm");
}
