/*
 * Wraps a notification-area icon whose context menu items and double-click call the three supplied
 * callbacks. The icon starts hidden, and callers show it through Visible. It uses the running
 * executable's associated icon when that can be extracted, and otherwise the stock application
 * icon. Dispose hides the icon, then releases it, the menu and any extracted icon.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FolderSpaceDetective.Services
{
    public sealed class TrayIconService : IDisposable
    {
        private readonly NotifyIcon _notifyIcon;
        private readonly ContextMenuStrip _menu;
        /// <summary>
        /// Only an icon extracted from the executable is disposed here. The shared system icon is
        /// never disposed.
        /// </summary>
        private readonly Icon? _ownedIcon;

        public TrayIconService(Action openSearch, Action openWindow, Action exitApplication)
        {
            _menu = new ContextMenuStrip();
            _menu.Items.Add("Open Search", null, (_, _) => openSearch());
            _menu.Items.Add("Open Folder Space Detective", null, (_, _) => openWindow());
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add("Exit", null, (_, _) => exitApplication());

            try
            {
                if (!string.IsNullOrWhiteSpace(Environment.ProcessPath)
                    && File.Exists(Environment.ProcessPath))
                {
                    _ownedIcon = Icon.ExtractAssociatedIcon(Environment.ProcessPath);
                }
            }
            catch
            {
                // Any extraction failure leaves this null, so the stock icon is used instead.
                _ownedIcon = null;
            }

            _notifyIcon = new NotifyIcon
            {
                Text = "Folder Space Detective",
                Icon = _ownedIcon ?? SystemIcons.Application,
                ContextMenuStrip = _menu,
                Visible = false
            };

            // A double-click does the same thing as the open-window menu item.
            _notifyIcon.DoubleClick += (_, _) => openWindow();
        }

        public bool Visible
        {
            get => _notifyIcon.Visible;
            set => _notifyIcon.Visible = value;
        }

        public void Dispose()
        {
            // Hiding the icon first takes it out of the notification area before the icon is
            // released.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _menu.Dispose();
            _ownedIcon?.Dispose();
        }
    }
}
