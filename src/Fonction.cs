/*
 * Describes a feature: its panel, title, glyph, required `Formule`, and an optional tagline and
 * bullet points.
 */
using System.Windows.Controls;

namespace TalteLin;

public record Fonction(
  string Panneau,
  string Titre,
  string Glyphe,
  Formule Requise,
  string? Accroche = null,
  params string[]? Points
);
