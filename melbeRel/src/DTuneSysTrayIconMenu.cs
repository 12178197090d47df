/*
 * Describes a tray menu as a read-only tree of MenuInfo nodes and turns it into WinForms MenuItem
 * objects. Each node has a title, a tag, and either a click handler or children with a popup
 * handler. DTMenuBuilder.BuildMenu walks the tree recursively, attaches the handlers, copies the
 * tags and returns the items in input order.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace melbeRel
{
    public class MenuInfo
    {
        /// <summary>
        /// Constructor for submenu nodes. No click handler is set, and a null or empty children
        /// array makes HasChildren false.
        /// </summary>
        public MenuInfo(string title, MenuInfo[] children, EventHandler PopupHandler)
        {
            _title = title;
            _children = children;
            _onpopup = PopupHandler;
            _tag = String.Empty;
        }

        public MenuInfo(string title, EventHandler ClickHandler)
        {
            _title = title;
            _onclick = ClickHandler;
            _tag = String.Empty;
        }

        public MenuInfo(string title, EventHandler ClickHandler, string tag)
        {
            _title = title;
            _onclick = ClickHandler;
            _tag = tag;
        }


        public string Title
        {
            get { return _title; }
        }

        public bool HasChildren
        {
            get { return _children != null && _children.Length > 0; }
        }

        public MenuInfo[] Childern
        {
            get { return _children; }
        }

        public EventHandler ClickHandler
        {
            get { return _onclick; }
        }

        public EventHandler PopupHandler
        {
            get { return _onpopup; }
        }

        public string Tag
        {
            get { return _tag; }
        }

        private readonly string _title;
        private readonly MenuInfo[] _children;
        private readonly EventHandler _onclick;
        private readonly EventHandler _onpopup;
        private readonly string _tag; 

    }

    public static class DTMenuBuilder
    {

        public static MenuItem[] BuildMenu(MenuInfo[] menus)
        {
            List<MenuItem> list = new List<MenuItem>();

            // menus must not be null, since foreach over a null array throws
            // NullReferenceException. Each item's children are built depth-first before the item
            // is added to the list.
            foreach (MenuInfo menu in menus)
            {
                MenuItem item = new MenuItem(menu.Title, menu.ClickHandler);

                if (menu.PopupHandler !=null)
                {
                    item.Popup += menu.PopupHandler;
                }

                if (menu.HasChildren)
                {
                    MenuItem[] kids = BuildMenu(menu.Childern);
                    foreach (var kid in kids)
                    {
                        item.MenuItems.Add(kid);
                    }
                }
                // Tag is an empty string for the first two constructors and the given tag for the
                // third.
                item.Tag = menu.Tag;
                list.Add(item);
            }
            return list.ToArray();
        }
    }

}
