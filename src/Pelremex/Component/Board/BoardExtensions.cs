using System;
using System.Globalization;
using Pelremex.Entities.Basic.UI.Board;

namespace Pelremex.Component.Board;

public static class BoardExtensions
{
  /// <summary>
  /// Values at or above float.MaxValue become "1e30", and others keep at most two decimals with
  /// invariant culture, so 12.345f gives "12.35" in any locale.
  /// </summary>
  public static string N(this float value)
    => value >= float.MaxValue ? "1e30" : value.ToString("0.##", CultureInfo.InvariantCulture);

  public static string Px(this float value)
    => N(value) + "px";

  public static string Px(double value)
    => Px((float)value);
  /// <summary>
  /// Unknown background types give null, so no background class is added.
  /// </summary>
  public static string GetClassBackgroundType(this BackgroundType backgroundType)
    => backgroundType switch
    {
      BackgroundType.Grid => "p-bbi-grids",
      BackgroundType.Dots => "p-bbi-points",
      BackgroundType.Cross => "p-bbi-quadrants",
      _ => null,
    };

  public static Line CalculateLine(this RelationSettings relation, BoxSettings A, BoxSettings B)
  {
    // Returns null unless the relation links A to B in that order, and a relation from B to A does
    // not match.
    if (relation.BoxIdA == A.Id && relation.BoxIdB == B.Id) return CalculateLine(A, B);
    return null;
  }

  /// <summary>
  /// Joins box centres, for example X 10 and Width 40 give X1 30.
  /// </summary>
  public static Line CalculateLine(BoxSettings A, BoxSettings B)
  {
    return new()
    {
      Id = A.Id + "_" + B.Id,
      X1 = A.X + A.Width / 2,
      Y1 = A.Y + A.Height / 2,
      X2 = B.X + B.Width / 2,
      Y2 = B.Y + B.Height / 2,
    };
  }
  /// <summary>
  /// Proyecta un punto sobre una línea y obtiene la posición (t).
  /// </summary>
  public static double ProjectPointOnLine(this Vertex vertex, BoxSettings boxA, BoxSettings boxB)
  {
    // Vector de la línea
    Vertex lineVector = new() { X = boxB.X - boxA.X, Y = boxB.Y - boxA.Y };

    // Vector del punto al origen de la línea
    Vertex pointToLine = new() { X = vertex.X - boxA.X, Y = vertex.Y - boxA.Y };

    // Producto escalar y longitud al cuadrado
    float dot = lineVector.X * lineVector.X + lineVector.Y * lineVector.Y;
    // Gives 0 at box A's corner and 1 at box B's; boxes at the same position give 0.
    return dot == 0 ? 0 : (pointToLine.X * lineVector.X + pointToLine.Y * lineVector.Y) / dot;
  }

  public static string ReplaceAcent(this string text)
  {
    // Null and empty input both give an empty string.
    if (string.IsNullOrEmpty(text)) return "";
    return text
      .ToLower()
      .Replace("á", "a")
      .Replace("é", "e")
      .Replace("í", "i")
      .Replace("ó", "o")
      .Replace("ú", "u")
      .Replace("ñ", "n")
      .Replace("ü", "u");
  }
}
