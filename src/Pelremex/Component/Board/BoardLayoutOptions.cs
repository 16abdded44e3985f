/*
 * Holds board layout settings, each with a default; being a record, copies compare equal by value.
 */
namespace Pelremex.Component.Board;
public sealed record BoardLayoutOptions
{
  public BoardLayoutDirection Direction { get; set; } = BoardLayoutDirection.TopToBottom;
  /// <summary>
  /// By default, layers and groups sit twice as far apart as boxes.
  /// </summary>
  public float LayerSpacing { get; set; } = 80f;
  public float BoxSpacing { get; set; } = 40f;
  public float GroupSpacing { get; set; } = 80f;
  public bool UseVertices { get; set; } = true;
  public float Left { get; set; } = 20;
  public float Top { get; set; } = 20;
  public float MaxWidth { get; set; } = 1600;
  public bool Animate { get; set; } = true;
}
