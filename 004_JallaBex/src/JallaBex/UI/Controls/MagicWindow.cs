/*
 * Provides a window drawn by its own template, whose named parts give the title bar, icon, status
 * bar and caption buttons their behaviour. OnApplyTemplate wires those parts and calls
 * UpdateButtons, which hooks WndProc and reads the native window style into the canMaximize,
 * canMinimize and canResize flags. These flags, together with canClose, decide which buttons and
 * system menu items are usable. WndProc fits the maximized size to the monitor's work area and
 * keeps moves above MinWidth and MinHeight. Button clicks and system menu choices are posted as
 * system commands to the window's own handle. WaitForResult runs a nested dispatcher loop until
 * the window closes.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using JallaBex.UI.Support;

namespace JallaBex.UI.Controls
{
  [TemplatePart(Name = PART_Icon, Type = typeof(Image))]
  [TemplatePart(Name = PART_Border, Type = typeof(Border))]
  [TemplatePart(Name = PART_TitleBar, Type = typeof(FrameworkElement))]
  [TemplatePart(Name = PART_StatusBar, Type = typeof(FrameworkElement))]
  [TemplatePart(Name = PART_Buttons, Type = typeof(FrameworkElement))]
  [TemplatePart(Name = PART_Minimize, Type = typeof(Button))]
  [TemplatePart(Name = PART_Maximize, Type = typeof(Button))]
  [TemplatePart(Name = PART_Close, Type = typeof(Button))]
  public class MagicWindow : Window
  {
    /// <summary>
    /// The CloseButton value sets both the close button's look and canClose whenever UpdateButtons
    /// runs.
    /// </summary>
    public static readonly DependencyProperty CloseButtonProperty;
    public static readonly DependencyProperty StatusContentProperty;

    private const string PART_TitleBar = "PART_TitleBar";
    private const string PART_StatusBar = "PART_StatusBar";
    private const string PART_Buttons = "PART_Buttons";
    private const string PART_Icon = "PART_Icon";
    private const string PART_Border = "PART_Border";
    private const string PART_Minimize = "PART_Minimize";
    private const string PART_Maximize = "PART_Maximize";
    private const string PART_Close = "PART_Close";

    #region internal

    /// <summary>
    /// A class rather than a struct, so it goes to GetMonitorInfo by reference. cbSize is preset to
    /// the marshalled size, which the Win32 call requires.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private class MONITORINFO
    {
      public Int32 cbSize = Marshal.SizeOf(typeof(MONITORINFO));
      public Win32.RECT rcMonitor = new Win32.RECT();
      public Win32.RECT rcWork = new Win32.RECT();
      public Int32 dwFlags = 0;
    }

    private struct MINMAXINFO
    {
      public Win32.POINT ptReserved;
      public Win32.POINT ptMaxSize;
      public Win32.POINT ptMaxPosition;
      public Win32.POINT ptMinTrackSize;
      public Win32.POINT ptMaxTrackSize;
    };

    [StructLayout(LayoutKind.Sequential)]
    private struct WINDOWPOS
    {
      public IntPtr hwnd;
      public IntPtr hwndInsertAfter;
      public Int32 x;
      public Int32 y;
      public Int32 cx;
      public Int32 cy;
      public Int32 flags;
    }

    private const int GWL_STYLE = -16;
    private const int WS_MAXIMIZEBOX = 0x00010000;
    private const int WS_MINIMIZEBOX = 0x00020000;
    private const int WS_SIZEBOX = 0x00040000;

    //SysCommands
    private const int WM_SYSCOMMAND = 0x0112;
    private const int WM_GETMINMAXINFO = 0x0024;
    private const int WM_WINDOWPOSCHANGING = 0x0046;

    private const uint TPM_LEFTALIGN = 0x0000;
    private const uint TPM_RIGHTALIGN = 0x0008;
    private const uint TPM_TOPALIGN = 0x0000;
    private const uint TPM_BOTTOMALIGN = 0x0020;
    private const uint TPM_RETURNCMD = 0x0100;
    private const uint SC_SIZE = 0xF000;
    private const uint SC_MOVE = 0xF010;
    private const uint SC_MINIMIZE = 0xF020;
    private const uint SC_MAXIMIZE = 0xF030;
    private const uint SC_CLOSE = 0xF060;
    private const uint SC_RESTORE = 0xF120;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint MF_ENABLED = 0x0000;
    private const uint MF_GRAYED = 0x0001;
    private const uint MF_DISABLED = 0x0002;

    private const int MONITOR_DEFAULTTONULL = 0;
    private const int MONITOR_DEFAULTTOPRIMARY = 1;
    private const int MONITOR_DEFAULTTONEAREST = 2;

    [DllImport("user32.dll", SetLastError = false)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

    [DllImport("User32.dll")]
    private static extern int TrackPopupMenuEx(IntPtr hMenu, uint uFlags, int x, int y, IntPtr hWnd, IntPtr lptpm);

    [DllImport("User32.dll")]
    private static extern IntPtr PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    [DllImport("User32.dll", SetLastError = false)]
    private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

    [DllImport("User32")]
    private static extern IntPtr MonitorFromWindow(IntPtr hWnd, UInt32 dwFlags);

    [DllImport("User32")]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, MONITORINFO lpmi);

    #endregion

    /// <summary>
    /// Starts as true so that closing works before UpdateButtons has run. Windows_Closing cancels
    /// any close while it is false.
    /// </summary>
    private bool canClose = true;
    /// <summary>
    /// These three stay false until UpdateButtons copies them from the native window style.
    /// </summary>
    private bool canMaximize;
    private bool canMinimize;
    private bool canResize;

    private FrameworkElement titleBar;
    private FrameworkElement statusBar;
    private FrameworkElement viewButtons;
    private Border viewBorder;
    private Image viewIcon;
    private Button buttonMinimize;
    private Button buttonMaximize;
    private Button buttonClose;

    /// <summary>
    /// The default style key override makes the theme's style for MagicWindow, with its template
    /// parts, apply to this type. Changing CloseButton re-runs UpdateButtons.
    /// </summary>
    static MagicWindow()
    {
      CloseButtonProperty = DependencyProperty.Register("CloseButton", typeof(CloseButtonStyle), typeof(MagicWindow), new PropertyMetadata(CloseButtonStyle.Enabled, (d, e) => ((MagicWindow)d).UpdateButtons()));
      StatusContentProperty = DependencyProperty.Register("StatusContent", typeof(object), typeof(MagicWindow), new PropertyMetadata(null));

      DefaultStyleKeyProperty.OverrideMetadata(typeof(MagicWindow), new FrameworkPropertyMetadata(typeof(MagicWindow)));
    }

    public CloseButtonStyle CloseButton
    {
      get
      {
        return (CloseButtonStyle)GetValue(CloseButtonProperty);
      }
      set
      {
        SetValue(CloseButtonProperty, value);
      }
    }

    public object StatusContent
    {
      get
      {
        return GetValue(StatusContentProperty);
      }
      set
      {
        SetValue(StatusContentProperty, value);
      }
    }

    /// <summary>
    /// Sets the close permission before closing. Close(false) is cancelled by Windows_Closing,
    /// while Close(true) goes through even when CloseButton is Disabled. UpdateButtons overwrites
    /// this flag from CloseButton later.
    /// </summary>
    public void Close(bool close)
    {
      canClose = close;
      Close();
    }

    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();

      // The template must supply the title bar, icon and three buttons, because handlers are
      // attached to them without null checks. Window_Loaded also reads the status bar, button
      // panel and border.
      Loaded += Window_Loaded;
      this.Closing += Windows_Closing;

      this.statusBar = this.GetTemplateChild(PART_StatusBar) as FrameworkElement;
      this.viewButtons = this.GetTemplateChild(PART_Buttons) as FrameworkElement;
      this.viewBorder = this.GetTemplateChild(PART_Border) as Border;

      this.titleBar = this.GetTemplateChild(PART_TitleBar) as FrameworkElement;
      this.titleBar.MouseDown += TitleBar_MouseDown;
      this.titleBar.MouseUp += TitleBar_MouseUp;

      this.viewIcon = this.GetTemplateChild(PART_Icon) as Image;
      this.viewIcon.MouseDown += Icon_MouseDown;

      this.buttonMinimize = this.GetTemplateChild(PART_Minimize) as Button;
      this.buttonMinimize.Click += Minimize_Click;
      this.buttonMaximize = this.GetTemplateChild(PART_Maximize) as Button;
      this.buttonMaximize.Click += Maximize_Click;
      this.buttonClose = this.GetTemplateChild(PART_Close) as Button;
      this.buttonClose.Click += Close_Click;

      UpdateButtons();
    }

    /// <summary>
    /// Blocks in a nested message loop and then returns DialogResult. The frame stored in Window's
    /// private _dispatcherFrame field is used if it is set; otherwise a new frame is created that
    /// ends when Closed fires.
    /// </summary>
    public bool? WaitForResult()
    {
      DispatcherFrame dispatcherFrame = GetPrivateField<DispatcherFrame>("_dispatcherFrame");
      if (dispatcherFrame == null)
        dispatcherFrame = CreateDispatcherFrame();

      Dispatcher.PushFrame(dispatcherFrame);

      return DialogResult;
    }

    #region Events

    /// <summary>
    /// DragMove returns once the left button is released. A double click then toggles maximize, but
    /// only when the style allows maximizing.
    /// </summary>
    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
      if (e.ChangedButton == MouseButton.Left)
      {
        DragMove();
        if (e.ClickCount == 2 && this.canMaximize)
          ToggleMaximize();
      }
    }

    /// <summary>
    /// A right-button release on the title bar opens the system menu with its top-left corner at
    /// the cursor.
    /// </summary>
    private void TitleBar_MouseUp(object sender, MouseButtonEventArgs e)
    {
      if (e.ChangedButton == MouseButton.Right)
      {
        var pointRelative = e.GetPosition(this);
        ShowSystemMenu(e, pointRelative, 0);
      }
    }

    private void Icon_MouseDown(object sender, MouseButtonEventArgs e)
    {
      if (e.ChangedButton == MouseButton.Left)
      {
        e.Handled = true;

        if (e.ClickCount == 1)
        {
          // The menu is right-aligned to the icon's right edge and placed just below the title
          // bar, so it hangs under the icon.
          var x = viewIcon.TransformToAncestor(this).Transform(new Point(viewIcon.ActualWidth, 0)).X;
          var y = titleBar.TransformToAncestor(this).Transform(new Point(0, titleBar.ActualHeight)).Y;
          ShowSystemMenu(e, new Point(x, y), TPM_RIGHTALIGN);
        }
        else if (e.ClickCount == 2)
        {
          // Close() raises Closing, so a false canClose still blocks a double click on the icon.
          this.Close();
        }
      }
    }

    private void Minimize_Click(object sender, RoutedEventArgs e)
    {
      // Posted as a system command rather than changing WindowState, so it takes the same path as
      // the native menu.
      PostMessage(SC_MINIMIZE);
    }

    private void Maximize_Click(object sender, RoutedEventArgs e)
    {
      ToggleMaximize();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
      // The close command passes through Closing as well, so canClose decides whether it takes
      // effect.
      PostMessage(SC_CLOSE);
    }

    /// <summary>
    /// Each limit is computed only if the caller left it at zero. For example, an icon right edge
    /// at 30, icon margin 4, button margin 8, button width 90 and border margins 5+5 give a
    /// MinWidth of 142.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      if(MinWidth == 0)
      {
        var position = viewIcon.TranslatePoint(new Point(viewIcon.ActualWidth, 0), this);
        MinWidth = position.X + viewIcon.Margin.Right + viewButtons.Margin.Left + viewButtons.ActualWidth;
        MinWidth += viewBorder.Margin.Left + viewBorder.Margin.Right;
      }
      
      if(MinHeight == 0)
      {
        // For example, a title bar of 30, a status bar of 22 and border margins of 5+5 give a
        // MinHeight of 62.
        MinHeight = titleBar.ActualHeight + statusBar.ActualHeight;
        MinHeight += viewBorder.Margin.Top + viewBorder.Margin.Bottom;
      }
    }

    private void Windows_Closing(object sender, CancelEventArgs e)
    {
      if (!this.canClose)
        e.Cancel = true;
    }

    /// <summary>
    /// Rewrites the maximize geometry to the work area of the nearest monitor. For example, a
    /// 1920x1080 monitor with a 40-pixel bar at the bottom has a work area ending at 1040, giving a
    /// max position of (0,0) and a max size of 1920x1040.
    /// </summary>
    private void HandleGetMinMaxInfo(IntPtr hWnd, IntPtr lParam)
    {
      MINMAXINFO mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));

      // Adjust the maximized size and position to fit the work area of the correct monitor

      IntPtr monitor = MonitorFromWindow(hWnd, MONITOR_DEFAULTTONEAREST);

      if (monitor != IntPtr.Zero)
      {
        MONITORINFO monitorInfo = new MONITORINFO();
        GetMonitorInfo(monitor, monitorInfo);
        Win32.RECT rcWorkArea = monitorInfo.rcWork;
        Win32.RECT rcMonitorArea = monitorInfo.rcMonitor;
        // The offset is the gap between the work area and the monitor edge. A 60-wide bar on the
        // left gives x = 60.
        mmi.ptMaxPosition.x = Math.Abs(rcWorkArea.left - rcMonitorArea.left);
        mmi.ptMaxPosition.y = Math.Abs(rcWorkArea.top - rcMonitorArea.top);
        mmi.ptMaxSize.x = Math.Abs(rcWorkArea.right - rcWorkArea.left);
        mmi.ptMaxSize.y = Math.Abs(rcWorkArea.bottom - rcWorkArea.top);
      }

      // Writes the edited copy back into the message buffer, so Windows reads the new values.
      Marshal.StructureToPtr(mmi, lParam, true);
    }

    /// <summary>
    /// Raises the proposed size up to MinWidth and MinHeight; the doubles are truncated by the int
    /// cast, so 320.5 becomes 320. Changes that carry SWP_NOMOVE are left alone.
    /// </summary>
    private void HandlePositionChanging(IntPtr hWnd, IntPtr lParam)
    {
      WINDOWPOS position = (WINDOWPOS)Marshal.PtrToStructure(lParam, typeof(WINDOWPOS));

      if ((position.flags & SWP_NOMOVE) != 0)
        return;

      // Only messages for a handle whose root visual is this window are adjusted.
      var window = HwndSource.FromHwnd(hWnd).RootVisual;
      if (window != this)
        return;

      // Update the minimum width and height
      bool bChanged = false;
      if (position.cx < MinWidth)
      {
        position.cx = (int)this.MinWidth;
        bChanged = true;
      }
      if (position.cy < this.MinHeight)
      {
        position.cy = (int)this.MinHeight;
        bChanged = true;
      }
      // The struct is written back only when a limit was applied.
      if (bChanged)
        Marshal.StructureToPtr(position, lParam, true);
    }

    private void ShowSystemMenu(MouseButtonEventArgs e, Point relativePosition, uint alignment)
    {
      // If we do not do this, the mouse up will actually end up on whatever is under us once we show the system menu.
      e.Handled = true;

      // Get the windows handle
      IntPtr hWnd = new WindowInteropHelper(this).Handle;

      // Show system menu
      IntPtr hMenu = GetSystemMenu(hWnd, false);
      // Move is greyed when maximized. Size needs resizing allowed and a non-maximized state.
      // Restore and Maximize each need maximizing allowed, with Restore requiring the maximized
      // state and Maximize requiring any other state.
      EnableMenuItem(hMenu, SC_MOVE, (WindowState == WindowState.Maximized) ? MF_GRAYED : MF_ENABLED);
      EnableMenuItem(hMenu, SC_SIZE, (this.canResize && (WindowState != WindowState.Maximized)) ? MF_ENABLED : MF_GRAYED);
      EnableMenuItem(hMenu, SC_RESTORE, (this.canMaximize && (WindowState == WindowState.Maximized)) ? MF_ENABLED : MF_GRAYED);
      EnableMenuItem(hMenu, SC_MAXIMIZE, (this.canMaximize && (WindowState != WindowState.Maximized)) ? MF_ENABLED : MF_GRAYED);
      EnableMenuItem(hMenu, SC_MINIMIZE, (this.canMinimize) ? MF_ENABLED : MF_GRAYED);
      EnableMenuItem(hMenu, SC_CLOSE, (this.canClose) ? MF_ENABLED : MF_GRAYED);

      // Get mouse position relative to monitor
      var pointAbsolute = PointToScreen(relativePosition);
      // TPM_LEFTALIGN and TPM_TOPALIGN are zero, so the alignment argument alone picks the anchor.
      // TPM_RETURNCMD makes the call return the chosen command, or 0 when the menu is dismissed.
      var command = TrackPopupMenuEx(hMenu, TPM_LEFTALIGN | TPM_TOPALIGN | TPM_RETURNCMD | alignment, (int)pointAbsolute.X, (int)pointAbsolute.Y, hWnd, IntPtr.Zero);
      // The chosen command is posted back as a system command, so Windows carries it out as if the
      // native menu had been used.
      if (command != 0)
        PostMessage(hWnd, WM_SYSCOMMAND, new IntPtr(command), IntPtr.Zero);
    }

    private void ToggleMaximize()
    {
      if (WindowState != WindowState.Maximized)
        PostMessage(SC_MAXIMIZE);
      else
        PostMessage(SC_RESTORE);
    }

    /// <summary>
    /// Before the window has a handle there is nothing to update: FromHwnd returns null, and
    /// OnApplyTemplate calls this again once the window is shown.
    /// </summary>
    private void UpdateButtons()
    {
      // Update style
      IntPtr hWnd = new WindowInteropHelper(this).Handle;
      HwndSource source = HwndSource.FromHwnd(hWnd);
      if (source == null)
        return;
      // The hook is added each time this runs past the handle check.
      source.AddHook(new HwndSourceHook(WndProc));
      int lStyle = GetWindowLong(hWnd, GWL_STYLE);
      // Only the Enabled setting allows closing, so Disabled and Hidden both leave canClose false.
      this.canClose = (this.CloseButton == CloseButtonStyle.Enabled);
      this.canMaximize = ((lStyle & WS_MAXIMIZEBOX) == WS_MAXIMIZEBOX); ;
      this.canMinimize = ((lStyle & WS_MINIMIZEBOX) == WS_MINIMIZEBOX);
      this.canResize = ((lStyle & WS_SIZEBOX) == WS_SIZEBOX);

      // Update buttons
      if (this.buttonMinimize != null)
      {
        buttonMinimize.Visibility = this.canMinimize ? Visibility.Visible : Visibility.Collapsed;
        this.buttonMinimize.IsEnabled = this.canMinimize;
      }
      if (this.buttonMaximize != null)
      {
        // With minimize allowed but maximize not, the maximize button stays visible but disabled.
        buttonMaximize.Visibility = (this.canMaximize || this.canMinimize) ? Visibility.Visible : Visibility.Collapsed;
        this.buttonMaximize.IsEnabled = this.canMaximize;
      }
      if (this.buttonClose != null)
      {
        // Disabled keeps the close button visible but greyed, while Hidden collapses it.
        buttonClose.Visibility = this.CloseButton == CloseButtonStyle.Hidden ? Visibility.Collapsed : Visibility.Visible;
        this.buttonClose.IsEnabled = this.canClose;
      }
    }

    protected virtual IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
      switch (msg)
      {
        // The message is marked handled so the rewritten maximize values are what Windows
        // receives.
        case WM_GETMINMAXINFO:
          {
            HandleGetMinMaxInfo(hWnd, lParam);
            handled = true;
            break;
          }
        case WM_WINDOWPOSCHANGING:
          {
            HandlePositionChanging(hWnd, lParam);
            break;
          }
      }

      // Every message, handled or not, is also passed to ContextMenuManager.WndProc.
      ContextMenuManager.WndProc(hWnd, msg, wParam, lParam);
      return IntPtr.Zero;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Stopping the frame when Closed fires makes the PushFrame call in WaitForResult return.
    /// </summary>
    private DispatcherFrame CreateDispatcherFrame()
    {
      var dispatcherFrame = new DispatcherFrame();
      this.Closed += delegate { Notify(dispatcherFrame); };
      return dispatcherFrame;
    }

    /// <summary>
    /// Reads a non-public instance field declared on Window itself, not on this subclass.
    /// </summary>
    private T GetPrivateField<T>(string name)
    {
      return (T)typeof(Window).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(this);
    }

    private void Notify(DispatcherFrame dispatcherFrame)
    {
      dispatcherFrame.Continue = false;
    }

    /// <summary>
    /// Posts the command to this window's own handle. The call is asynchronous, so it returns
    /// before the action happens.
    /// </summary>
    private void PostMessage(uint command)
    {
      IntPtr hWnd = new WindowInteropHelper(this).Handle;
      PostMessage(hWnd, WM_SYSCOMMAND, new IntPtr(command), IntPtr.Zero);
    }

    #endregion
  }

  /// <summary>
  /// Enabled shows a working close button and allows closing. Disabled shows it greyed, and Hidden
  /// collapses it; both block closing through canClose.
  /// </summary>
  public enum CloseButtonStyle
  {
    Enabled,
    Disabled,
    Hidden
  };
}
