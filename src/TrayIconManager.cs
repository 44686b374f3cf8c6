/*
 * Runs a tray icon on its own background STA thread with a Windows Forms message loop, while
 * anything that touches WPF windows is sent to a WPF dispatcher captured at construction. Menu
 * clicks do one of three things: pass a tab index or a refresh request to the service singleton,
 * open the pairing window on the dispatcher, or open the help file through the shell. Only one
 * manager is held in the static Instance, and creating a new one disposes the previous live one
 * under a lock. Dispose hides the icon, frees the icon handle made from the bitmap and ends the
 * tray thread's message loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using ApartmentSecurityPlugin.Data;
using ApartmentSecurityPlugin.View;

namespace ApartmentSecurityPlugin
{
    public class TrayIconManager : IDisposable
    {
        public static TrayIconManager Instance { get; private set; }
        private System.Windows.Forms.NotifyIcon _notifyIcon;
        private System.Windows.Forms.ContextMenuStrip _contextMenu;
        private Thread _trayThread;
        private System.Drawing.Icon _currentCustomIcon;
        private bool _disposed;
        /// <summary>
        /// The tray thread's Windows Forms context, so Dispose can end that thread's message loop.
        /// </summary>
        private SynchronizationContext _trayContext;
        /// <summary>
        /// Static, so every instance shares the one lock when Instance is swapped.
        /// </summary>
        private static readonly object _trayLock = new object();
        /// <summary>
        /// Captured on the constructing thread because the tray thread has no WPF dispatcher of its
        /// own.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _wpfDispatcher;
        /// <summary>
        /// Read and cleared only inside dispatcher callbacks, so it stays on the dispatcher thread.
        /// </summary>
        private ApartmentPairingDialog _activePairingWindow;

        /// <summary>
        /// Frees the HICON that Bitmap.GetHicon creates, which Icon.FromHandle does not take
        /// ownership of.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        public TrayIconManager()
        {
            lock (_trayLock)
            {
                // Only a live previous instance is torn down, so its icon does not stay beside the
                // new one.
                if (Instance != null && !Instance._disposed)
                {
                    try { Instance.Dispose(); } catch { }
                }
                Instance = this;
            }

            // Runs cleanup on exit even if the host never calls Dispose; the _disposed flag makes
            // a second call do nothing.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Dispose();
            // With no WPF Application, falls back to the current thread's dispatcher.
            _wpfDispatcher = Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
            // A background thread lets the process exit even when Dispose never ends its message
            // loop.
            _trayThread = new Thread(RunTrayLoop) { IsBackground = true };
            // NotifyIcon and ContextMenuStrip need a single-threaded apartment, and the apartment
            // state must be set before Start.
            _trayThread.SetApartmentState(ApartmentState.STA);
            _trayThread.Start();
        }

        private void RunTrayLoop()
        {
            try
            {
                _contextMenu = new System.Windows.Forms.ContextMenuStrip();
                // A disabled item that serves as a status label rather than a command.
                _contextMenu.Items.Add("Apartment Security Active", null, null).Enabled = false;
                _contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

                _contextMenu.Items.Add("Open Dashboard", null, (s, e) => OpenDashboardTab(0));
                _contextMenu.Items.Add("Configuration", null, (s, e) => OpenDashboardTab(1));
                _contextMenu.Items.Add("Reports & Logs", null, (s, e) => OpenDashboardTab(2));
                _contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                _contextMenu.Items.Add("Connect Gate / Resident Portal (Show QR)", null, (s, e) => ShowPairingWindow());
                _contextMenu.Items.Add("User Manual / Help", null, (s, e) => OpenUserManual());
                _contextMenu.Items.Add("Refresh Dashboard", null, (s, e) => 
                {
                    ApartmentSecurityService.Instance?.SendNotification(new NotificationMessage<string>("RefreshDashboard"));
                });

                // Under the lock Dispose takes, so a manager disposed before this thread got here
                // makes no icon that nothing would hide.
                lock (_trayLock)
                {
                    if (_disposed) return;
                    _notifyIcon = new System.Windows.Forms.NotifyIcon
                    {
                        Text = "InventoryPlus Apartment Security & Maintenance",
                        ContextMenuStrip = _contextMenu,
                        Icon = LoadTrayIcon(),
                        Visible = true
                    };
                    _trayContext = SynchronizationContext.Current;
                }

                // Double-click opens tab 1, the same index as Configuration, not tab 0.
                _notifyIcon.DoubleClick += (s, e) => OpenDashboardTab(1);
                // Blocks this thread pumping messages so icon and menu events are delivered, until
                // Dispose posts ExitThread; the controls above must be created on this same thread.
                System.Windows.Forms.Application.Run();
            }
            catch { }
        }

        public void OpenDashboardTab(int tabIndex)
        {
            ApartmentSecurityService.Instance?.TriggerOpenDashboard(tabIndex);
        }

        public void ShowPairingWindow()
        {
            var disp = Application.Current?.Dispatcher ?? _wpfDispatcher;
            if (disp == null) return;

            // BeginInvoke returns at once, so the tray thread is not held while the window is
            // built.
            disp.BeginInvoke(new Action(() =>
            {
                try
                {
                    // A second menu click while the window is still loaded only restores and
                    // focuses it instead of opening another.
                    if (_activePairingWindow != null && _activePairingWindow.IsLoaded)
                    {
                        if (_activePairingWindow.WindowState == System.Windows.WindowState.Minimized)
                            _activePairingWindow.WindowState = System.Windows.WindowState.Normal;
                        _activePairingWindow.Activate();
                        return;
                    }

                    // Configuration is reloaded for each new window, so a changed portal base URL
                    // takes effect; a null config gives a null URL.
                    var config = new ApartmentConfigService(null).Load();
                    string baseUrl = config?.PublicPortalBaseUrl;
                    
                    _activePairingWindow = new ApartmentPairingDialog(baseUrl, null);
                    // Clearing the field on close lets the next click build a fresh window.
                    _activePairingWindow.Closed += (s, e) => _activePairingWindow = null;
                    _activePairingWindow.Show();
                    _activePairingWindow.Activate();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to open Apartment QR pairing dialog: " + ex.Message,
                        "Apartment Security Plugin", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }));
        }

        public static void OpenUserManual()
        {
            try
            {
                string asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory;

                string manualPath = Path.Combine(asmDir,
                    "Apartment_UserManual.html");

                // Looks beside the plugin assembly first, then under
                // Plugin/ApartmentSecurityPlugin in the application base directory.
                if (!File.Exists(manualPath))
                {
                    manualPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        "Plugin", "ApartmentSecurityPlugin", "Apartment_UserManual.html");
                }

                if (File.Exists(manualPath))
                {
                    // UseShellExecute opens the HTML file with whatever program is registered for
                    // it.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = manualPath,
                        UseShellExecute = true
                    });
                }
                else
                {
                    MessageBox.Show("User manual file (Apartment_UserManual.html) was not found.",
                        "Apartment Security Plugin", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to open User Manual: " + ex.Message,
                    "Apartment Security Plugin", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private System.Drawing.Icon LoadTrayIcon()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                using (var stream = assembly.GetManifestResourceStream(
                    "ApartmentSecurityPlugin.Images.Apartment32x32.png"))
                {
                    // A null stream means the embedded image was not found under that exact name,
                    // and the stock icon is used instead.
                    if (stream != null)
                    {
                        using (var bmp = new System.Drawing.Bitmap(stream))
                        {
                            // The handle outlives the bitmap, so it is kept in _currentCustomIcon
                            // for Dispose to destroy.
                            IntPtr hIcon = bmp.GetHicon();
                            _currentCustomIcon = System.Drawing.Icon.FromHandle(hIcon);
                            return _currentCustomIcon;
                        }
                    }
                }
            }
            catch { }
            // The stock icon is never stored in _currentCustomIcon, so Dispose never destroys it.
            return System.Drawing.SystemIcons.Application;
        }

        public void Dispose()
        {
            lock (_trayLock)
            {
                if (_disposed) return;
                _disposed = true;
            }

            try
            {
                if (_notifyIcon != null)
                {
                    // Hiding first takes the icon out of the notification area before the object
                    // is released.
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                    _notifyIcon = null;
                }

                if (_currentCustomIcon != null)
                {
                    DestroyIcon(_currentCustomIcon.Handle);
                    _currentCustomIcon.Dispose();
                    _currentCustomIcon = null;
                }

                _contextMenu?.Dispose();
                _trayContext?.Post(_ => System.Windows.Forms.Application.ExitThread(), null);
            }
            catch { }
        }
    }
}
