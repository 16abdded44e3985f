/*
 * Gives a box its id, optional name, color, size and guide flag on top of a position.
 */
namespace Pelremex.Entities.Basic.UI.Board;

public class BoxSettings : Position
{
    /// <summary>
    /// The id is unique per instance through a new GUID, prefixed to tell boxes apart.
    /// </summary>
    public string Id { get; set; } = $"a-box-{Guid.NewGuid()}";
    public string? BOX_NAME { get; set; }
    public string Color { get; set; } = "#12ba38";
    public float Width { get; set; } = 150;
    public float Height { get; set; } = 150;
    /// <summary>
    /// Nullable, so null stands for unset rather than false.
    /// </summary>
    public bool? ShowGuides { get; set; }
}
