using DTuneInterface;
using melbeRel;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;

namespace product
{
    /// <summary>
    /// Extension to help deal with online help (*.chm)
    /// </summary>
    public static class UserGuide
    {
        /// <summary>
        /// LCID 10 and 3084 are remapped because the help file names use different codes than
        /// Windows reports for them.
        /// </summary>
        private static string GetHelpCulture()
        {
            CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            if (culture.LCID == 10)
            {
                return "esn"; //Windows uses spa but they mean esn
            }
            if (culture.LCID == 3084)
            {
                return "fra"; //Windows uses frc but they mean fra
            }
            return culture.ThreeLetterWindowsLanguageName;
        }

        /// <summary>
        /// Fallback language used when no localized help file exists.
        /// </summary>
        private static string GetDefaultCulture()
        {
            CultureInfo defaultCulture = CultureInfo.CreateSpecificCulture("en-US");
            
            return defaultCulture.ThreeLetterWindowsLanguageName;
        }

        /// <summary>
        /// Full name of the help file
        /// </summary>
        internal static string HelpFile
        {
            get
            {
                string helpFile = string.Empty;
                try
                {
                    String appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // Check for the default Help file matching the OS locale language. 
                    // If it does not exist (perhaps no localization done yet), default to English. 
                    helpFile = Path.Combine(appPath, string.Format(@"Help\hlp_{0}.chm", GetHelpCulture().ToLower()));
                    // Only the English file is tried as fallback; its existence is not checked, so
                    // a missing help folder still yields that path.
                    if (!File.Exists(helpFile))
                    {
                        helpFile = Path.Combine(appPath, string.Format(@"Help\hlp_{0}.chm", GetDefaultCulture().ToLower()));
                    }
                }
                catch (Exception exc)
                {
                    // On failure the returned name stays empty.
                    pelbenexLog.Add("[RALRALOR] Failed to construct help file name. App folder='{0}', Culture='{1}', Exception={2}",
                        Assembly.GetExecutingAssembly().Location, GetHelpCulture(), exc);
                }

                return helpFile;
            }
        }

        /// <summary>
        /// Prefix for help file topics
        /// </summary>
        internal static string TopicPrefix
        {
            // Topic prefix can differ from the help file language: it follows SupportedCultures,
            // while HelpFile follows what exists on disk.
            get 
            {
                CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
                // Make sure the CHM file exists, otherwise it will crash
                if (SupportedCultures.IsCultureSupported(culture.LCID))
                {
                    if (culture.LCID == 10)
                    {
                        return "esn"; //Windows uses spa but they mean esn
                    }
                    if (culture.LCID == 3084)
                    {
                        return "fra"; //Windows uses frc but they mean fra
                    }
                    return culture.ThreeLetterWindowsLanguageName;
                }
                return GetDefaultCulture();
            }
        }

        /// <summary>
        /// Show help topic
        /// </summary>
        public static void ShowTopic(object topic_id)
        {
            // Topic path format is "<prefix>\<topic_id>", prefix lowercased to match the help file
            // naming; topic_id must not be null.
            string topicStr = string.Format(@"{0}\{1}", TopicPrefix.ToLower(), topic_id.ToString());
            pelbenexLog.Info("[RALRALOR] Help requested by user. Topic={0}, HelpFile={1}", topicStr, HelpFile);
            try
            {
                System.Windows.Forms.Help.ShowHelp(null, HelpFile, System.Windows.Forms.HelpNavigator.Topic, topicStr);
            }
            catch (Exception exc)
            {
                pelbenexLog.Add("Could not show help topic={0}. Exception={1}", topicStr, exc.Message);
            }
        }

        /// <summary>
        /// Show the main 'Contents' page
        /// </summary>
        public static void ShowIndex()
        {
            try
            {
                System.Windows.Forms.Help.ShowHelp(null, HelpFile, System.Windows.Forms.HelpNavigator.TableOfContents);
            }
            catch (Exception exc)
            {
                pelbenexLog.Add("Could not show help index. Exception={0}", exc.Message);
            }
        }

        /// <summary>
        /// Show the main help file, with the user's locale language. If not found, use default (en-us).
        /// </summary>
        public static void Show()
        {
            try
            {
                System.Windows.Forms.Help.ShowHelp(null, HelpFile);
            }
            catch (Exception exc)
            {
                pelbenexLog.Add("Could not show help. Exception={0}", exc.Message);
            }
 
        }
    }
}
