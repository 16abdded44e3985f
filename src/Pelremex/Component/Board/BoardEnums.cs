namespace Pelremex.Component.Board;

/// <summary>
/// Direction of the arranged boxes.
/// </summary>
public enum BoardLayoutDirection
{
    /// <summary>
    /// The boxes will be arragend in a column.
    /// </summary>
    TopToBottom,
    /// <summary>
    /// The boxes will be arragend in a row.
    /// </summary>
    LeftToRight
}

/// <summary>
/// Behavior of the background when drags on it.
/// </summary>
public enum BoardBackgroundDrag
{
    /// <summary>
    /// Moves the entire board.
    /// </summary>
    Pan,
    /// <summary>
    /// Draws a selection rectangle at the mouse position while dragging.
    /// When the drag ends, all boxes within the rectangle are selected.
    /// </summary>
    Select
}

/// <summary>
/// Formats of the file.
/// </summary>
public enum BoardExportFormat
{
    /// <summary>
    /// Produces an image.
    /// </summary>
    Png,
    /// <summary>
    /// Produces a structured document with layout information.
    /// </summary>
    Svg
}
