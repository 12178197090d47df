using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

using DTuneInterface;

namespace UIEngine
{
    /// <summary>
    /// Builds pages and shows them in one host window.
    /// </summary>
    public interface IPelbenexPresenter : IDisposable
    {
        /// <summary>
        /// Takes a Page, or a view name such as "UI.Index", gives it its data context and returns it.
        /// </summary>
        object Build(object view);
        /// <summary>
        /// Shows content in the host window; name, when empty, is taken from the view it was built from.
        /// </summary>
        void Navigate(string name, object content);
        void Close();
        /// <summary>
        /// Builds the current page again from its view name and shows it, so new strings and themes show.
        /// </summary>
        void Reload();
        /// <summary>
        /// The INavigation host window.
        /// </summary>
        object Host { get; }
        /// <summary>
        /// True while the host window is open.
        /// </summary>
        bool IsValid { get; }
    }

    public class pelbenexPresenter : IPelbenexPresenter
    {
        protected IConfigurationManager m_iConfigMgr;
        protected INavigation m_Host;
        protected string m_ViewName;//view name of the current page
        protected bool m_Closed;

        public pelbenexPresenter(IConfigurationManager cfg, INavigation host)
        {
            m_iConfigMgr = cfg;
            m_Host = host;
        }

        #region IPelbenexPresenter Members
        public object Build(object view)
        {
            object obj = view;
            try
            {
                string name = view as string;
                if (name != null)
                {
                    obj = pelbenexShell.LoacateView(name);
                }

                // A data context the view sets itself is kept.
                FrameworkElement fe = obj as FrameworkElement;
                if (fe != null && fe.ReadLocalValue(FrameworkElement.DataContextProperty) == DependencyProperty.UnsetValue)
                {
                    fe.DataContext = VMBase._defaultVMProvider ?? new pelbenexVMProvider(m_iConfigMgr);
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return obj;
        }

        public void Navigate(string name, object content)
        {
            try
            {
                if (m_Host == null || content == null)
                    return;

                // A page shown before in another window (now closed) is taken out of it first,
                // since an element can have only one parent.
                FrameworkElement fe = content as FrameworkElement;
                if (fe != null)
                {
                    ContentControl parent = fe.Parent as ContentControl;
                    if (parent != null && parent != m_Host.window && parent.Content == content)
                    {
                        parent.Content = null;
                    }
                }

                m_Host.window.Content = content;
                m_ViewName = string.IsNullOrEmpty(name) ? pelbenexShell.GetViewName(content) : name;
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
        }

        public void Close()
        {
            try
            {
                if (m_Host != null && !m_Host.IsWndClosed && !m_Closed)
                {
                    m_Closed = true;
                    m_Host.window.Close();
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
        }

        public void Reload()
        {
            try
            {
                if (m_Host == null)
                    return;

                string name = m_ViewName;
                if (string.IsNullOrEmpty(name))
                {
                    pelbenexLog.Add("Cannot reload the page: its view name is unknown");
                    return;
                }

                object view = Build(name);
                if (view != null)
                {
                    Navigate(name, view);
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
        }

        public object Host
        {
            get { return m_Host; }
        }

        public bool IsValid
        {
            get { return m_Host != null && !m_Closed && !m_Host.IsWndClosed; }
        }
        #endregion

        /// <summary>
        /// Closes the host window if it is still open.
        /// </summary>
        public void Dispose()
        {
            Close();
            m_Closed = true;
        }
    }

    /// <summary>
    /// Finds views, resources and objects by name.
    /// </summary>
    public static class pelbenexShell
    {
        // The view name each view was loaded from, for Reload.
        private static readonly ConditionalWeakTable<object, string> s_ViewNames = new ConditionalWeakTable<object, string>();

        /// <summary>
        /// Loads the view named with dots from the loose XAML file under the program's folder:
        /// "UI.Index" is UI/Index.xaml. Returns the loaded root (a Page), or null when missing.
        /// </summary>
        public static object LoacateView(string name)
        {
            object view = null;
            try
            {
                if (string.IsNullOrEmpty(name))
                    return null;

                string rel = name.Trim();
                if (rel.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                    rel = rel.Substring(0, rel.Length - 5);
                rel = rel.Replace('.', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar) + ".xaml";
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, rel);

                if (!File.Exists(file))
                {
                    pelbenexLog.Add("View '{0}' not found: {1}", name, file);
                    return null;
                }

                using (FileStream fs = File.OpenRead(file))
                {
                    // The base URI lets the view use paths relative to its own file.
                    ParserContext pc = new ParserContext();
                    pc.BaseUri = new Uri(file, UriKind.Absolute);
                    view = XamlReader.Load(fs, pc);
                }

                if (view != null)
                {
                    s_ViewNames.Add(view, name);
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return view;
        }

        /// <summary>
        /// The application's resource of that key, when it is a t; else null.
        /// </summary>
        public static object GetResource(string key, Type t)
        {
            try
            {
                if (Application.Current != null)
                {
                    object res = Application.Current.TryFindResource(key);
                    if (res != null && (t == null || t.IsInstanceOfType(res)))
                        return res;
                }
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return null;
        }

        /// <summary>
        /// Creates an object of the type with that full name (or, failing that, simple name) from
        /// the loaded assemblies; null when not found.
        /// </summary>
        public static object CreateObject(string typeName)
        {
            try
            {
                if (string.IsNullOrEmpty(typeName))
                    return null;

                Type type = Type.GetType(typeName, false);
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; type == null && i < assemblies.Length; i++)
                {
                    type = assemblies[i].GetType(typeName, false);
                }
                for (int i = 0; type == null && i < assemblies.Length; i++)
                {
                    try
                    {
                        foreach (Type t in assemblies[i].GetTypes())
                        {
                            if (t.Name == typeName)
                            {
                                type = t;
                                break;
                            }
                        }
                    }
                    catch (ReflectionTypeLoadException)
                    {
                    }
                }

                if (type != null)
                    return Activator.CreateInstance(type);

                pelbenexLog.Add("Type '{0}' not found", typeName);
            }
            catch (Exception e)
            {
                pelbenexLog.Add(e);
            }
            return null;
        }

        /// <summary>
        /// The name the view was loaded by, or null.
        /// </summary>
        internal static string GetViewName(object view)
        {
            string name = null;
            if (view != null)
                s_ViewNames.TryGetValue(view, out name);
            return name;
        }
    }

    public static class ViewModelBuilder
    {
        /// <summary>
        /// The Page that content is, or holds through Frame/ContentControl.Content; content is left
        /// at the Page. Null, with content unchanged, when there is none.
        /// </summary>
        public static Page FindRootPage(ref object content)
        {
            object obj = content;
            while (obj != null)
            {
                Page page = obj as Page;
                if (page != null)
                {
                    content = page;
                    return page;
                }

                ContentControl cc = obj as ContentControl;
                if (cc == null)
                    break;
                obj = cc.Content;
            }
            return null;
        }
    }
}
