using System;

namespace product
{
    /// <summary>
    /// Registry values used by most apps in our family
    /// </summary>
    public static class RegValues
    {
        /// <summary>
        /// (SZ) path where the app is installed, without the application name. 'C:\Display\BIN\' with backslash at the end
        /// </summary>
        public const string AppPathTag = "AppPath";

        /// <summary>
        /// (pelbenexSTRING) e.g. "P201S PD My Display"
        /// </summary>
        public const string AppNameTag = "AppName";

        /// <summary>
        /// (SZ) e.g. "PD My Display". Short-name without revision info
        /// </summary>
        public const string ProductNameTag = "ProductName";

        /// <summary>
        /// (pelbenexSTRING) e.g. ""
        /// </summary>
        public const string BuildInfoTag = "BUILD_INFO";

        /// <summary>
        /// (pelbenexSTRING) e.g. "2.00.0.0001" Release.Major.Minor.BuildNumber
        /// </summary>
        public const string VersionTag = "Version";

        /// <summary>
        /// (SZ) startup
        /// </summary>
        public const string StartUpTag = "startup";

        /// <summary>
        /// (DWORD) evidently a flag for SDK
        /// </summary>
        public const string SDKBuildTag = "Build";

        /// <summary>
        /// (DWORD) e.g. 1033 language id for installer
        /// </summary>
        public const string InstallerLangTag = "LangID";

        /// <summary>
        /// (DWORD) 0 = Sync Manually, 1 = Sync with DTune. App startup overrides this with last selected mode, unless Sync with DTune was selected last.
        /// </summary>
        public const string SyncModeTag = "SyncDisplayMode";

        /// <summary>
        /// (DWORD) last known display mode (before app close, not necessarily DTune mode).
        /// </summary>
        public const string CurrentModeTag = "CurrentMode";
    }
}
