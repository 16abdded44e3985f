/*
 * Board settings plus box lists with content of type T and relation lists with content of type Y.
 */
namespace Pelremex.Entities.Basic.UI.Board;

public class Board<T, Y> : BoardSettings
{
    public List<Box<T>> Boxes { get; set; } = new();
    public List<Relation<Y>> Relations { get; set; } = new();
}
