/*
 * Wraps a Windows Forms NotifyIcon for the WPF app and routes its menu items and clicks to the
 * three callbacks given to the constructor. The icon stays hidden until Visible is set to true,
 * and Dispose hides it before releasing it.
 */
using System;
using System.Windows.Forms;

namespace Perfect_World_Launcher.UI
{
    /// <summary>Notification area tray entry with a small menu.</summary>
    internal sealed class TrayIcon : IDisposable
    {
        private readonly NotifyIcon _icon;

        public TrayIcon(Action onOpen, Action onPlay, Action onExit)
        {
            _icon = new NotifyIcon();
            try
            {
                // Use the process icon.
                string exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                // Takes the icon embedded in the running executable; if reading the main module or
                // extracting throws, the generic application icon is used.
                _icon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
            }
            catch { _icon.Icon = System.Drawing.SystemIcons.Application; }
            _icon.Text = "Evvaren II — лаунчер";

            var menu = new ContextMenuStrip();
            // Open is reachable three ways: this menu item, a double-click and a left single
            // click.
            menu.Items.Add("Відкрити лаунчер", null, (s, e) => onOpen());
            menu.Items.Add("Грати", null, (s, e) => onPlay());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Вийти", null, (s, e) => onExit());
            _icon.ContextMenuStrip = menu;

            _icon.DoubleClick += (s, e) => onOpen();
            // Clicks with other buttons are ignored here, leaving the right button to the context
            // menu.
            _icon.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) onOpen(); };
        }

        public bool Visible { get { return _icon.Visible; } set { _icon.Visible = value; } }

        public void Balloon(string title, string text)
        {
            // Asks for a 4000 ms balloon; any exception is swallowed, so showing a notice never
            // throws to the caller.
            try { _icon.ShowBalloonTip(4000, title, text, ToolTipIcon.Info); } catch { }
        }

        public void Dispose()
        {
            try { _icon.Visible = false; _icon.Dispose(); } catch { }
        }
    }
}
