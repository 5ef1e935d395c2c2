/*
 * Wraps the framework tray icon so callers pass a native icon handle and subscribe to clicks. Add
 * shows the icon, and Remove hides and then disposes the underlying icon.
 */
using System;
using System.Drawing;

namespace Awesome
{
    /// <summary>
    /// The program's tray icon, over the framework's NotifyIcon.
    /// </summary>
    public class NotifyIcon
    {
        private readonly System.Windows.Forms.NotifyIcon _notifyIcon = new System.Windows.Forms.NotifyIcon();

        public event EventHandler Click
        {
            add { _notifyIcon.Click += value; }
            remove { _notifyIcon.Click -= value; }
        }

        public void Add(IntPtr iconHandle)
        {
            _notifyIcon.Icon = Icon.FromHandle(iconHandle);
            _notifyIcon.Visible = true;
        }

        public void Remove()
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }
    }
}
