namespace telviVia.VM
{
    /// <summary>
    /// What the application object is asked about.
    /// </summary>
    public enum AppInfo
    {
        WINDOW_HANDLE
    }

    /// <summary>
    /// Implemented by the application object; WINDOW_HANDLE gives the boxed IntPtr of the window
    /// that receives DTune's messages.
    /// </summary>
    public interface IPelbenexApp
    {
        object QueryAppInfo(AppInfo what);
    }

    /// <summary>
    /// The window messages the service, its helper and DTune post to that window; the values are
    /// this program's choice, beside 4030, the id the service posts pivot events with.
    /// </summary>
    public enum DTUNE_MSG : uint
    {
        DTWM_UAC_NOTIFICATION = 4029,
        DTWM_PIVOT_NOTIFICATION = 4030,
        DTWM_SCANCODE = 4031,
        DTWM_SCALAR_MODE_BUTTON = 4032,
        DTWM_SCALAR_MODE_CHANGED = 4033,
        DTWM_SELECT_AUDIO = 4034,
        DTWM_CLEAR_SHORTCUT = 4035
    }
}
