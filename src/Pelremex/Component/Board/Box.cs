/*
 * Adds typed content to a box; it starts as default(T), which is null for reference types.
 */
namespace Pelremex.Entities.Basic.UI.Board;

public class Box<T> : BoxSettings
{
    public T? Content { get; set; } = default(T);
}
