using System.Text.Json;

namespace TalteLin;

public class Gain
{
    public DateTime Date { get; set; }
    public TypeGain Type { get; set; }
    /// <summary>
    /// A long, so byte totals above about 2 GB don't overflow.
    /// </summary>
    public long Octets { get; set; }
    public int Nombre { get; set; }   // fichiers supprimés, entrées retirées… selon le genre
}
