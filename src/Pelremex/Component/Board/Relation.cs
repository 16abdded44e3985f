/*
 * Adds typed content to a relation; it starts as default(T).
 */
namespace Pelremex.Entities.Basic.UI.Board;

public class Relation<T> : RelationSettings
{
    public T? Content { get; set; } = default(T);
}
