/*
 * Base class raising `PropertyChanged` for XAML bindings.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TalteLin;

/// <summary>Base INotifyPropertyChanged pour les liaisons XAML.</summary>
public class Observable : INotifyPropertyChanged
{
  public event PropertyChangedEventHandler? PropertyChanged;

  /// <summary>
  /// Raises the event on every assignment, even when the value is unchanged. The property name
  /// comes from the calling member.
  /// </summary>
  protected void Set<T>(ref T champ, T valeur, [CallerMemberName] string? nom = null)
  {
    champ = valeur;
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nom));
  }
}
