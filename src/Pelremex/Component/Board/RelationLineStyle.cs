/*
 * Chooses whether relation segments are drawn as straight lines or as curves.
 */
namespace Pelremex.Entities.Basic.UI.Board;

public enum RelationLineStyle
{
    Straight,
    Curved
}
