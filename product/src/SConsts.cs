using System;

namespace product
{
    /// <summary>
    /// SDTune.h translated using rough guesses
    /// </summary>
    public static class SConsts
    {
        //updater	
		public const string UpdateBaseUrl = @"http://www.vendor.example/scripts/dt_version.php";
		
		//registry key define
		public const String RegKeyBase = @"SOFTWARE\Sample Vendor\DTune";
		/// <summary>
		/// Standard per-machine autostart key used by Windows.
		/// </summary>
		public const String RegKeyStartupRun = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
		public const String RegKeyBaseSDK = @"SOFTWARE\Sample Vendor\SDK";

        //IE
		public const String RegKeyIE = @"SOFTWARE\Microsoft\Internet Explorer";
    }
}
