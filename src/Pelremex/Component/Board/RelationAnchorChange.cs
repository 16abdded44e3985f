/*
 * Describes an anchor set at one end of a relation, whose relation and end must be given at
 * creation, plus export options with defaults.
 */
using Pelremex.Entities.Basic.UI.Board;

namespace Pelremex.Component.Board;

public sealed class RelationAnchorChange<TRelation>
{
  public required Relation<TRelation> Relation { get; init; }

  public required string End { get; init; }

  public BoxAnchor Anchor { get; init; }
}
public sealed record BoardExportOptions
{
  public string FileName { get; init; }
  public float PixelRatio { get; init; } = 2;
  public bool Background { get; init; } = true;
}
