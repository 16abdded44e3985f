/*
 * Holds a board's identity, scale and the setting lists for its boxes and relations.
 */
namespace Pelremex.Entities.Basic.UI.Board;

public class BoardSettings
{
    /// <summary>
    /// Each new instance gets a fresh GUID-based id unless it is overwritten.
    /// </summary>
    public string Id { get; set; } = $"a-board-{Guid.NewGuid()}";
    public float Scale { get; set; } = 1f;
    public List<RelationSettings> Relations { get; set; } = new();
    public List<BoxSettings> Boxes { get; set; } = new();
}
