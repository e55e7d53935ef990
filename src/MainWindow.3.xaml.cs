using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using static TalteLin.Licence;

namespace TalteLin;

/// <summary>
/// TalteLin - Mini booster Windows léger.
/// </summary>
public partial class MainWindow : Window
{
}
