/*
 * A WPF user control that embeds a window owned by another process. It does this by making that
 * window's HWND a child of the control's top-level window and keeping it positioned over the
 * control. AttachPmBrowser records the handle, the process and the original parent, reparents the
 * window, then moves it. Visibility changes either re-attach the window, hand it back to its
 * original parent, or fully detach it. Size and layout changes reposition it through Move.
 * DetachPmBrowser restores the parent, notifies the hub, and clears the stored state through
 * ReleasePmBrowser.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using NLog;
using Microsoft.VisualStudio.Shell;
using GalneTra.ToolWindows;
using GalneTra.WebApi.Hubs;
using CyneRex.VsExt.DataModel;

namespace GalneTra
{
    /// <summary>
    /// Interaction logic for PmBrowserControl.xaml
    /// </summary>
    public partial class PmBrowserControl : UserControl, IDisposable
    {
        private static readonly NLog.Logger _logger = ExtensionLog.Factory.GetCurrentClassLogger();

        /// <summary>
        /// The process that owns the embedded window. It is used to tell whether that process is
        /// still running, and it is disposed whenever it is replaced or released.
        /// </summary>
        private Process _browserProcess;
        private IntPtr _browserHandle;
        /// <summary>
        /// The parent the window had before attaching, kept only when it belongs to the same
        /// process. Zero means detaching leaves the window's parent unchanged.
        /// </summary>
        private IntPtr _browserInitialParent;
        /// <summary>
        /// Set while a delayed reposition from OnLayoutUpdated is pending, so further LayoutUpdated
        /// events in that period are dropped.
        /// </summary>
        private volatile bool _updatingLayout;

        // Some definitions that are imported from user32.dll
        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
        [DllImport("kernel32.dll")]
        private static extern void SetLastError(uint dwErrCode);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongA", SetLastError = true)]
        private static extern long GetWindowLong(IntPtr hwnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int SetWindowLongA([In] IntPtr hWnd, int nIndex, int dwNewLong);


        private const int SWP_NOOWNERZORDER = 0x200;
        private const int SWP_NOREDRAW = 0x8;
        private const int SWP_NOZORDER = 0x4;
        private const int SWP_SHOWWINDOW = 0x0040;
        private const int WS_EX_MDICHILD = 0x40;
        private const int SWP_FRAMECHANGED = 0x0020;
        private const int SWP_NOACTIVATE = 0x0010;
        private const int SWP_ASYNCWINDOWPOS = 0x4000;
        private const int SWP_NOMOVE = 0x0002;
        private const int SWP_NOSIZE = 0x0001;
        private const int GWL_STYLE = (-16);
        private const int WS_VISIBLE = 0x10000000;
        private const int WS_CHILD = 0x40000000;

        // Some definitions that are imported from user32.dll
        [DllImport("user32.dll", SetLastError = true)]
        private static extern long SetWindowPos(IntPtr hwnd, long hWndInsertAfter, long x, long y, long cx, long cy, long wFlags);

        // Some definitions that are imported from user32.dll
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool MoveWindow(IntPtr hwnd, int x, int y, int cx, int cy, bool repaint);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hwnd, ref Rect rectangle);

        // Import the SetWinEventHook function from user32.dll
        [DllImport("user32.dll")]
        static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc, WinEventDelegate lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);


        // Import the UnhookWinEvent function from user32.dll
        [DllImport("user32.dll")]
        static extern bool UnhookWinEvent(IntPtr hWinEventHook);
        private delegate void WinEventDelegate(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);

        /// <summary>
        /// The last error code that Move logged. Starting at -1 lets the first call log, and after
        /// that only a change of code is logged, so repeated layout passes do not flood the log.
        /// </summary>
        private int _prevError = -1;
        private const int WM_DESTROY = 0x0002;
        private const int ERROR_ALREADY_EXISTS = 183;

        /// <summary>
        /// The logging handlers are added before InitializeComponent so that the Initialized event
        /// it raises gets logged. The working handlers are added afterwards, once the XAML-defined
        /// content exists.
        /// </summary>
        public PmBrowserControl()
        {
            SizeChanged += (s, e) => this.LogEvent(_logger, "SizeChanged");
            Initialized += (s, e) => this.LogEvent(_logger, "Initialized");
            Loaded += (s, e) => this.LogEvent(_logger, "Loaded");
            Unloaded += (s, e) => this.LogEvent(_logger, "Unloaded");
            InitializeComponent();
            SizeChanged += OnSizeChanged;
            // Both handlers run on every size change: one requests a redraw and the other
            // repositions the embedded window.
            SizeChanged += OnResize;
            LayoutUpdated += OnLayoutUpdated;
            IsVisibleChanged += OnVisibleChanged;
        }

        /// <summary>
        /// False before any attach, after a release, and once the process has exited.
        /// </summary>
        public bool IsChildProcessStarted => _browserProcess != null && !_browserProcess.HasExited;

        protected void OnSizeChanged(object s, SizeChangedEventArgs e)
        {
            InvalidateVisual();
        }

        internal bool AttachPmBrowser(AttachParams attachParams)
        {
            try
            {
                _browserHandle = attachParams.Handle;
                // The previous Process object is disposed before it is replaced. GetProcessById
                // throws when no process has that id, which lands in the catch and returns false.
                _browserProcess?.Dispose();
                _browserProcess = Process.GetProcessById(attachParams.ProcessId);
                // The original parent must be read before Attach, because Attach replaces it.
                _browserInitialParent = HostParentOf(attachParams);
                bool attached = Attach(_browserHandle);
                // Move's result is not part of the return value, so a successful reparent reports
                // true even if positioning fails.
                Move();
                return attached;
            }
            catch (Exception ex)
            {
                this.LogError(_logger, ex);
            }
            return false;
        }

        internal bool DetachPmBrowser()
        {
            try
            {
                if (_browserHandle == IntPtr.Zero) return false;
                bool detached = Detach();
                // The hub is told using the handle before ReleasePmBrowser zeroes it. The
                // null-conditional skips this call when no hub instance exists.
                VsHub.Instance?.DetachPmBrowser(new DetachParams { Handle = _browserHandle });
                ReleasePmBrowser();
                return detached;
            }
            catch (Exception ex)
            {
                this.LogError(_logger, ex);
            }
            return false;
        }

        /// <summary>
        /// Returns the original parent of the browser window if it belongs to the host process,
        /// so that it can be restored on detach; otherwise zero
        /// </summary>
        private IntPtr HostParentOf(AttachParams attachParams)
        {
            IntPtr parent = GetParent(attachParams.Handle);
            // A top-level window has no parent, so there is nothing to keep.
            if (parent == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }
            GetWindowThreadProcessId(parent, out var pid);
            // For example, if the parent belongs to process 1200 and the attached process id is
            // 1200, the parent is kept. If the parent belongs to process 4400, zero is returned
            // and Detach will not reparent the window.
            var kept = pid == attachParams.ProcessId;
            this.LogDebug(_logger, $"{nameof(HostParentOf)} parent={parent} of process {pid}, host is {attachParams.ProcessId}, kept={kept}");
            return kept ? parent : IntPtr.Zero;
        }

        /// <summary>
        /// Forgets the attached window and process without touching the window itself. Callers
        /// handle any reparenting and state change.
        /// </summary>
        internal void ReleasePmBrowser()
        {
            _browserHandle = IntPtr.Zero;
            _browserProcess?.Dispose();
            _browserProcess = null;
            _browserInitialParent = IntPtr.Zero;
        }

        protected void OnVisibleChanged(object s, DependencyPropertyChangedEventArgs e)
        {
            this.LogDebug(_logger, $"{nameof(GalneTra)}.{nameof(OnVisibleChanged)}:{IsVisible}");
            HandleIsVisibleChanged();
        }

        /// <summary>
        /// Returns true only when the requested transition fully succeeds. When the control is
        /// hidden and no process is running, it does nothing and returns false.
        /// </summary>
        public bool HandleIsVisibleChanged()
        {
            try
            {
                if (IsVisible)
                {
                    // Attach returns false when no handle is stored, so showing the control before
                    // any attach changes nothing.
                    bool attached = Attach(_browserHandle);
                    if (attached)
                    {
                        ZenviRexToolWindowState.Instance.SetState(ZenviRexToolWindowStateEnum.BrowserAttached);
                    }
                    return attached && Move();
                }
                else if (!IsVisible && IsChildProcessStarted)
                {
                    // With a known original parent, the window is only handed back. The handle and
                    // process are kept so the next show can re-attach it.
                    if (_browserInitialParent != IntPtr.Zero)
                    {
                        return Detach();
                    }
                    else
                    {
                        // Without a kept parent, the browser is fully detached, the hub is
                        // notified, and the state falls back to Connected.
                        bool detached = DetachPmBrowser();
                        if (detached)
                        {
                            ZenviRexToolWindowState.Instance.SetState(ZenviRexToolWindowStateEnum.Connected);
                        }
                        return detached;
                    }
                }
            }
            catch (Exception ex)
            {
                this.LogError(_logger, ex);
            }
            return false;
        }


        /// <summary>
        /// Returns false without moving anything when no window is attached, the control has no
        /// containing window, or the control is hidden.
        /// </summary>
        private bool Move()
        {
            try
            {
                if (_browserHandle == IntPtr.Zero) return false;
                var w = Window.GetWindow(AppContainer);
                if (w == null) return false;
                if (!IsVisible) return false;

                // Converts the control's top-left corner into coordinates relative to its window,
                // because the child window is positioned inside that parent.
                var p = w.PointFromScreen(PointToScreen(new Point(0, 0)));

                // MoveWindow takes device pixels, so the device-independent position and size are
                // scaled by the display's DPI first.
                var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);

                // Example at 150% scaling (DpiScale 1.5), with the control at (10, 20) and a size
                // of 200 by 100: x = 15 + 1 = 16, y = 30, width = 300 - 2 = 298, height = 150. The
                // casts truncate any fractions.
                var rslt = MoveWindow(_browserHandle, (int)(p.X * dpi.DpiScaleX) + 1, (int)(p.Y * dpi.DpiScaleY), (int)(ActualWidth * dpi.DpiScaleX) - 2, (int)(ActualHeight * dpi.DpiScaleY), true);

                var err = Marshal.GetLastWin32Error();
                if (err != _prevError)
                {
                    var errorMsg = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    this.LogDebug(_logger, $"MoveWindow result={rslt} LastError={err} ({errorMsg})");
                    _prevError = err;
                }
                return rslt;
            }
            catch (Exception ex)
            {
                this.LogError(_logger, ex);
            }
            return false;
        }

        /// <summary>
        /// Sets the parent of the given window
        /// </summary>
        private bool MoveToParent(IntPtr handle, IntPtr newParent)
        {
            // SetParent returns the previous parent, which is zero for a top-level window even on
            // success. The last error is therefore cleared first, and a zero result counts as
            // failure only when an error code was set.
            SetLastError(0);
            var rslt = SetParent(handle, newParent);

            var lastError = Marshal.GetLastWin32Error();
            var bSucc = rslt != IntPtr.Zero || lastError == 0;
            var errorMessage = lastError == 0 ? string.Empty : new Win32Exception(lastError).Message;
            this.LogDebug(_logger, $"MoveToParent {handle} to {newParent} rslt={rslt} success={bSucc} LastError={lastError} ({errorMessage})");
            return bSucc;
        }

        private bool Attach(IntPtr handle)
        {
            if (handle == IntPtr.Zero) return false;
            try
            {
                this.LogIn(_logger);
                // The window is parented to the HWND of the top-level WPF window that contains
                // AppContainer, not to the control itself.
                var interopHelper = new System.Windows.Interop.WindowInteropHelper(Window.GetWindow(AppContainer));
                return MoveToParent(handle, interopHelper.Handle);
            }
            catch (Exception ex)
            {
                this.LogError(_logger, ex);
            }
            return false;
        }

        private bool Detach()
        {
            if (_browserHandle == IntPtr.Zero) return false;
            try
            {
                this.LogIn(_logger);
                // With no kept original parent, the window stays where it is and the call reports
                // success.
                if (_browserInitialParent == IntPtr.Zero)
                {
                    return true;
                }
                else
                {
                    return MoveToParent(_browserHandle, _browserInitialParent);
                }
            }
            catch (Exception ex)
            {
                this.LogError(_logger, ex);
            }
            return false;
        }

        protected void OnResize(object s, SizeChangedEventArgs e)
        {
            Move();
        }

        /// <summary>
        /// The guard plus the 100 ms delay collapse a burst of LayoutUpdated events into one Move.
        /// The main-thread switch makes Move's WPF and window calls run on the UI thread. Because
        /// the handler is async void, exceptions are caught here.
        /// </summary>
        private async void OnLayoutUpdated(object sender, EventArgs e)
        {
            if (_updatingLayout) return;
            try
            {
                _updatingLayout = true;
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(100));
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                Move();
            }
            catch (Exception ex)
            {
                this.LogDebug(_logger, ex.Message);
            }
            finally
            {
                // Cleared even on failure, so later layout updates can schedule a move again.
                _updatingLayout = false;
            }
        }

        /// <summary>
        /// Disposing detaches the browser, which restores its parent when one was kept, notifies
        /// the hub, and releases the Process object.
        /// </summary>
        public void Dispose()
        {
            DetachPmBrowser();
        }
    }
}
