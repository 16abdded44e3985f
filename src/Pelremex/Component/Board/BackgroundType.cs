/*
 * Lists the background pattern choices; None is value zero, so it is the default.
 */
namespace Pelremex.Component.Board;

public enum BackgroundType
{
    None,
    Grid,
    Dots,
    Cross,

}
