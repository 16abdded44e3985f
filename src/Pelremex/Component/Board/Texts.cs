/*
 * Gives the board controls their labels, in Spanish when the current UI culture's language is
 * Spanish and in English otherwise. The culture is read on every access, so a change takes effect
 * on the next read.
 */
namespace Pelremex.Component.Board;

internal static class Texts
{
    private static bool Spanish => System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es";

    public static string Search => Spanish ? "Buscar cajas" : "Search boxes";
    public static string CloseSearch => Spanish ? "Cerrar la búsqueda" : "Close search";
    public static string ZoomIn => Spanish ? "Acercar" : "Zoom in";
    public static string ZoomOut => Spanish ? "Alejar" : "Zoom out";
    public static string OpenMap => Spanish ? "Mostrar el mapa" : "Show the map";
    public static string CloseMap => Spanish ? "Ocultar el mapa" : "Hide the map";
}
