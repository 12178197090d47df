using System;
using System.Windows;

using DTuneInterface;

namespace UIEngine
{
    /// <summary>
    /// A rectangle on the screen, in WPF units (pixels at 96 dpi).
    /// </summary>
    public struct ScreenRect
    {
        public readonly int left;
        public readonly int top;
        public readonly uint width;
        public readonly uint height;

        public ScreenRect(int left, int top, uint width, uint height)
        {
            this.left = left;
            this.top = top;
            this.width = width;
            this.height = height;
        }
    }

    public delegate void WindowMovedHandler(object sender, WindowMovedArgs e);

    /// <summary>
    /// The new top-left corner of a window that moved.
    /// </summary>
    public class WindowMovedArgs : EventArgs
    {
        private readonly double _left;
        private readonly double _top;

        public WindowMovedArgs(double left, double top)
        {
            _left = left;
            _top = top;
        }

        public double Left
        {
            get { return _left; }
        }

        public double Top
        {
            get { return _top; }
        }
    }

    /// <summary>
    /// A window that shows the pages of a presenter.
    /// </summary>
    public interface INavigation
    {
        Window window { get; }
        /// <summary>
        /// True once the window has closed.
        /// </summary>
        bool IsWndClosed { get; }
        object Content { get; }
        event RoutedEventHandler Loaded;
        event EventHandler Closed;
        /// <summary>
        /// Raised on each move, with the new Left and Top.
        /// </summary>
        event WindowMovedHandler WindowMoved;
        void SetWindowSize(double w, double h);
        /// <summary>
        /// Opacity from 0 (invisible) to 1 (opaque).
        /// </summary>
        void SetTransparent(double opacity);
        /// <summary>
        /// False keeps the window where it is: it cannot be dragged, and moves are undone.
        /// </summary>
        bool CanMoveWindow { set; }
        ScreenRect Position { get; set; }
        void Show();
        void Hide();
        bool? ShowDialog();
    }

    /// <summary>
    /// The host window of the UI. Loaded, Closed, Content, Show, Hide and ShowDialog are the
    /// Window's own.
    /// </summary>
    public class HostWindow : Window, INavigation
    {
        protected bool m_IsClosed;
        protected bool m_CanMove = true;
        protected double m_Opacity = 1.0;
        protected double m_FixedLeft;
        protected double m_FixedTop;

        public event WindowMovedHandler WindowMoved;

        public HostWindow()
        {
            LocationChanged += new EventHandler(OnLocationChanged);
        }

        #region INavigation Members
        public Window window
        {
            get { return this; }
        }

        public bool IsWndClosed
        {
            get { return m_IsClosed; }
        }

        public void SetWindowSize(double w, double h)
        {
            Width = w;
            Height = h;
        }

        /// <summary>
        /// A window with AllowsTransparency takes the opacity itself; otherwise the page does,
        /// and so does every page shown later.
        /// </summary>
        public void SetTransparent(double opacity)
        {
            m_Opacity = opacity;
            ApplyOpacity();
        }

        public bool CanMoveWindow
        {
            set
            {
                m_CanMove = value;
                m_FixedLeft = Left;
                m_FixedTop = Top;
            }
        }

        public ScreenRect Position
        {
            get
            {
                return new ScreenRect(ToInt(Left), ToInt(Top),
                    (uint)Math.Max(0, ToInt(double.IsNaN(Width) ? ActualWidth : Width)),
                    (uint)Math.Max(0, ToInt(double.IsNaN(Height) ? ActualHeight : Height)));
            }
            set
            {
                m_FixedLeft = value.left;
                m_FixedTop = value.top;
                Left = value.left;
                Top = value.top;
                Width = value.width;
                Height = value.height;
            }
        }
        #endregion

        #region inner function
        protected override void OnClosed(EventArgs e)
        {
            m_IsClosed = true;
            base.OnClosed(e);
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            ApplyOpacity();
        }

        private void OnLocationChanged(object sender, EventArgs e)
        {
            try
            {
                if (!m_CanMove)
                {
                    // A position that was never set (NaN) is not enforced.
                    if (!double.IsNaN(m_FixedLeft) && !double.IsNaN(m_FixedTop) &&
                        (Left != m_FixedLeft || Top != m_FixedTop))
                    {
                        Left = m_FixedLeft;
                        Top = m_FixedTop;
                    }
                    return;
                }

                WindowMovedHandler handler = WindowMoved;
                if (handler != null)
                {
                    handler(this, new WindowMovedArgs(Left, Top));
                }
            }
            catch (Exception ex)
            {
                pelbenexLog.Add(ex);
            }
        }

        private void ApplyOpacity()
        {
            if (AllowsTransparency)
            {
                Opacity = m_Opacity;
            }
            else
            {
                UIElement content = Content as UIElement;
                if (content != null)
                {
                    content.Opacity = m_Opacity;
                }
            }
        }

        private static int ToInt(double d)
        {
            return double.IsNaN(d) ? 0 : (int)d;
        }
        #endregion
    }
}
