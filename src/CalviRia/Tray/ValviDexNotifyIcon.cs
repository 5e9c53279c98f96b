/*
 * Wraps an H.NotifyIcon TaskbarIcon as a disposable Component for the system tray, with a two-item
 * context menu whose clicks are re-raised as OpenClicked and ExitClicked. The parameterless
 * constructor loads the icon image from the application's Assets/favicon.ico pack resource and
 * builds the menu. Dispose releases the icon together with the internal container.
 */
using H.NotifyIcon;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;

namespace CalviRia.Tray
{
    public class ValviDexNotifyIcon : Component
    {
        private readonly TaskbarIcon icon = new();
        private readonly MenuItem OpenMenuItem = new() { Header = "ValviDex Remoteを表示" };
        private readonly MenuItem ExitMenuItem = new() { Header = "終了する" };
        public event EventHandler? OpenClicked;
        public event EventHandler? ExitClicked;
        private IContainer? components = null;

        public ValviDexNotifyIcon()
        {
            // This creates components, which Dispose checks before it releases the icon.
            InitializeComponent();
            icon.Icon = new Icon(Application.GetContentStream(new Uri("pack://application:,,,/Assets/favicon.ico")).Stream);
            icon.ContextMenu = new ContextMenu();
            icon.ContextMenu.Items.Add(OpenMenuItem);
            icon.ContextMenu.Items.Add(ExitMenuItem);
            icon.ToolTipText = "v5";

            // Re-raised with this as sender, so handlers see the tray component rather than the
            // MenuItem.
            OpenMenuItem.Click += (s, e) => OpenClicked?.Invoke(this, e);
            ExitMenuItem.Click += (s, e) => ExitClicked?.Invoke(this, e);
        }

        public ValviDexNotifyIcon(IContainer container)
        {
            container.Add(this);
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            // The TaskbarIcon is disposed with the container, which both constructors create, so
            // no tray icon is left behind.
            if (disposing && (components != null))
            {
                icon.Dispose();
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        void InitializeComponent()
        {
            components = new Container();
        }
    }
}
