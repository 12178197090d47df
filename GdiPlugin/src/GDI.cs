namespace GdiPlugin
{
    /// <summary>
    /// The GDI plug-in's names, which the program calls by; the plug-in itself is not part of it.
    /// </summary>
    public static class GDI
    {
        public enum PluginCommand
        {
            ResetAll
        }
    }
}
