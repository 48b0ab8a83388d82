/*
 * Wraps Lang.Text so callers can fetch strings through Idiomas.Cadena.
 */
namespace zalnotor.Utils
{
    internal static class Idiomas
    {
        internal static string Cadena(string text)
        {
            return Lang.Text(text);
        }
    }
}
