/*
 * Loads each ".xaml" resource dictionary from the Themes folder beside the application and keys it
 * by its file name without the extension. It publishes the list of names and the selected name as
 * the "Names" data item. A change to that item reaches ThemeChanged, which swaps the matching
 * dictionary into the application's merged resources. The first theme that loads becomes the
 * initial selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.IO;
using System.ComponentModel;

using DTuneInterface;
using DTuneInterface.DataService;

namespace melbeRel
{
    // ==============================================================
    /// <summary>
    /// Theme for UI.
    /// </summary>
    public class Themes : PlugInBase
    {
        #region constructor
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="iConfigMgr">Pointer of IConfigurationManager.</param>
        public Themes(IConfigurationManager iConfigMgr)
            : base(PluginNames.Themes, iConfigMgr)
        {
            // Loading and wiring the "Names" item happens before Register, so the plugin is
            // published only after its data collection is filled.
            Initialize();
            //Register the function
            ConfigManager.Register(PluginName, typeof(IDataCollection), this);
        }
        #endregion

        /// <summary>
        /// Dictionary that ApplyThemes merged into Application.Current.Resources, kept so the next
        /// switch removes exactly this instance; it stays null until a theme has been applied.
        /// </summary>
        protected ResourceDictionary m_CurrentTheme;//current theme

        // Define Datas
        protected pelbenexStringList m_sName = new pelbenexStringList();//themes name

        /// <summary>
        /// themename dictionary.
        /// </summary>
        protected Dictionary<string, ResourceDictionary> m_Themes = new Dictionary<string, ResourceDictionary>();

        #region interface function
        /// <summary>
        /// load theme from file.
        /// </summary>
        private bool LoadATheme(string FileName, out ResourceDictionary rdTheme)
        {
            bool bRet = false;
            rdTheme = null;

            try
            {
                StringBuilder sb = new StringBuilder();
                // The siteoforigin pack URI resolves against the application's launch folder,
                // where LoadThemes scans the "Themes" folder.
                sb.Append("pack://siteoforigin:,,,/Themes/");
                sb.Append(FileName);
                Uri uriXaml = new Uri(sb.ToString(), UriKind.Absolute);
                // When the file cannot be opened, this throws; the catch below logs it and the
                // method returns false with rdTheme null.
                System.Windows.Resources.StreamResourceInfo info = Application.GetRemoteStream(uriXaml);
                System.Windows.Markup.XamlReader xamlReader = new System.Windows.Markup.XamlReader();

                // A XAML file whose root is not a ResourceDictionary gives null from the cast, so
                // it counts as a failed load instead of throwing.
                rdTheme = xamlReader.LoadAsync(info.Stream) as ResourceDictionary;

                if (rdTheme != null)
                {
                    bRet = true;
                }
            }
            catch (Exception ex)
            {
                pelbenexLog.Add(ex);
            }

            return bRet;
        }

        private bool LoadThemes()
        {
            bool bRet = true;

            string oneTheme = "";
            List<string> themeList = new List<string>();

            try
            {
                DirectoryInfo dir = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Themes"));
                if (!dir.Exists)
                {
                    pelbenexLog.Warning("No 'Themes' folder found - skipping loading themes");
                    // Returning here leaves m_sName untouched, so no theme is selected and
                    // ApplyThemes does nothing.
                    return false;
                }

                foreach (FileInfo file in dir.GetFiles())
                {

                    // EndsWith is case-sensitive here, so a file named "Dark.XAML" is skipped.
                    if (file.Name.EndsWith(".xaml"))
                    {
                        pelbenexLog.Info("Loading theme '{0}'", file.Name);

                        ResourceDictionary pTheme;
                        if (LoadATheme(file.Name, out pTheme))
                        {
                            // The key is everything before the last dot: "Blue.Night.xaml" becomes
                            // "Blue.Night".
                            int i = file.Name.LastIndexOf('.');
                            string themeName = file.Name.Substring(0, i);
                            if (oneTheme.Length == 0)
                            {
                                oneTheme = themeName;
                            }
                            // Add throws on an existing key; the catch below would then skip the
                            // remaining files and the m_sName update.
                            m_Themes.Add(themeName, pTheme);
                            themeList.Add(themeName);
                        }
                        else
                        {
                            pelbenexLog.Add("Cannot load the theme '{0}'", file.Name);
                        }
                    }
                }

                // If no theme loaded, Value becomes "" and ApplyThemes later returns without
                // changing anything.
                m_sName.Values = themeList;
                m_sName.Value = oneTheme;
            }
            catch (Exception e)
            {
                pelbenexLog.Add("Failed load themes. Exception:{0}", e.Message);
                bRet = false;
            }

            return bRet;
        }
        #endregion

        #region inner function
        /// <summary>
        /// initialize the instance.
        /// </summary>
        protected bool Initialize()
        {
            bool bRet = false;
            try
            {
                LoadThemes();

                m_Datas.Add("Names", m_sName);

                // Register to value changed event of self
                m_sName.PropertyChanged += new PropertyChangedEventHandler(ThemeChanged);
                // The handler was attached after LoadThemes set the initial Value, so this
                // explicit call is what applies the first theme.
                ApplyThemes();

                bRet = true;
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }

            return bRet;
        }
        #endregion

        /// <summary>
        /// Any property change on m_sName, not only Value, re-runs ApplyThemes; reapplying the same
        /// name removes and re-adds the same dictionary.
        /// </summary>
        public void ThemeChanged(object sender, PropertyChangedEventArgs e)
        {
            ApplyThemes();
        }

        protected void ApplyThemes()
        {
            string strCurrentTheme = m_sName.Value as string;
            if (string.IsNullOrEmpty(strCurrentTheme))
            {
                return;
            }

            // An unknown name leaves the currently merged theme in place.
            if (this.m_Themes.Count > 0 && this.m_Themes.ContainsKey(strCurrentTheme))
            {
                ResourceDictionary theme = this.m_Themes[strCurrentTheme];

                try
                {
                    // Removing the previous dictionary first keeps at most one theme from this
                    // plugin merged at a time.
                    if (m_CurrentTheme != null)
                        Application.Current.Resources.MergedDictionaries.Remove(m_CurrentTheme);
                    m_CurrentTheme = theme;
                    Application.Current.Resources.MergedDictionaries.Add(m_CurrentTheme);
                }
                catch (Exception e)
                {
                    pelbenexLog.Add(e);
                }

            }
        }


    }
}
