/*
 * Styles the WinUI window behind the MAUI app. It fixes the frame through Win32 style bits, and on
 * first activation it extends content into the title bar and colours the caption buttons. It also
 * wraps the window content in a grid that adds a coloured title-bar overlay with a status pill and
 * a dim layer. The overlay parts and two flags live in static fields, so later calls such as
 * SetTitleBarDimmed and SetUpdateAvailable act on whatever overlay was built last. SetUpTitleBar
 * and InjectBadgeOverlay may run in either order, and each handles the title-bar hand-off when it
 * finds the other has already run.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using WUI = Microsoft.UI;
using WUX = Microsoft.UI.Xaml;
using WFND = Windows.Foundation;
using Border = Microsoft.UI.Xaml.Controls.Border;
using CornerRadius = Microsoft.UI.Xaml.CornerRadius;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using SolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace Mivatix.DESC.Client.Platforms.Windows;

internal static class WindowStyleHelper
{
   [DllImport("user32.dll")]
   private static extern uint GetWindowLong(nint hWnd, int nIndex);

   [DllImport("user32.dll")]
   private static extern uint SetWindowLong(nint hWnd, int nIndex, uint dwNewLong);

   [DllImport("user32.dll")]
   private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

   /// <summary>
   /// Index passed to GetWindowLong/SetWindowLong to read or write the window's style bits.
   /// </summary>
   private const int
      GWL_STYLE    = -16;

   private const uint
       WS_CAPTION     = 0x00C00000,
       WS_THICKFRAME  = 0x00040000,
       WS_MINIMIZEBOX = 0x00020000,
       WS_MAXIMIZEBOX = 0x00010000,
       WS_SYSMENU     = 0x00080000;

   /// <summary>
   /// Flags for SetWindowPos: keep position, size and Z order, and make Windows recompute the frame
   /// so a changed style becomes visible.
   /// </summary>
   private const uint
      SWP_NOMOVE       = 0x0002,
      SWP_NOSIZE       = 0x0001,
      SWP_NOZORDER     = 0x0004,
      SWP_FRAMECHANGED = 0x0020;

   /// <summary>
   /// Gives the native window a fixed frame: keeps the caption and system menu,
   /// removes the sizing border and the minimize/maximize boxes, then commits the
   /// change with SetWindowPos.
   /// </summary>
   public static void ApplyContentStyle(WUX.Window platformWindow)
   {
      nint hwnd = WindowNative.GetWindowHandle(platformWindow);
      // A zero handle gives nothing to style, so the window is left as it is.
      if (hwnd == nint.Zero)
      {
         return;
      }

      // Read-modify-write keeps every other style bit; e.g. a style holding 0x00040000 and
      // 0x00010000 loses both, while 0x00C00000 and 0x00080000 end up set.
      uint style = GetWindowLong(hwnd, GWL_STYLE);
      style |= WS_CAPTION | WS_SYSMENU;                               // keep title bar and sysmenu
      style &= ~(WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX);    // strip resize and min/max boxes
      SetWindowLong(hwnd, GWL_STYLE, style);
      // The new style bits are not drawn until the frame is recalculated, which Commit triggers.
      Commit(hwnd);
   }

   /// <summary>
   /// On first activation, extends content into the title bar, sets the caption
   /// button colours and uses the badge overlay as the title bar.
   /// </summary>
   public static void SetUpTitleBar(WUX.Window platformWindow)
   {
      // Wait until the window is first activated before touching the titlebar.
      WFND.TypedEventHandler<object, WUX.WindowActivatedEventArgs> onActivated = null;
      // Declared as null first so the lambda can refer to itself and unsubscribe.
      onActivated = (_, args) =>
      {
         // Activated also fires on deactivation; such events are ignored and the handler stays
         // subscribed until a real activation.
         if (args.WindowActivationState == WUX.WindowActivationState.Deactivated)
            return;

         // Unsubscribe immediately so we only run this once
         platformWindow.Activated -= onActivated;

         // The AppWindow is reached from the HWND through its WindowId.
         AppWindow appWindow = AppWindow.GetFromWindowId(WUI.Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(platformWindow)));

         appWindow.TitleBar.ExtendsContentIntoTitleBar = true;

         // Transparent button backgrounds let the overlay colour show behind the caption buttons;
         // hover and pressed states use translucent white.
         appWindow.TitleBar.ButtonBackgroundColor = global::Windows.UI.Color.FromArgb(0x00, 0x00, 0x00, 0x00);
         appWindow.TitleBar.ButtonHoverBackgroundColor = global::Windows.UI.Color.FromArgb(0x28, 0xFF, 0xFF, 0xFF);
         appWindow.TitleBar.ButtonPressedBackgroundColor = global::Windows.UI.Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF);
         appWindow.TitleBar.ButtonInactiveBackgroundColor = global::Windows.UI.Color.FromArgb(0x00, 0x00, 0x00, 0x00);
         appWindow.TitleBar.ButtonForegroundColor = global::Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF);
         appWindow.TitleBar.ButtonInactiveForegroundColor = global::Windows.UI.Color.FromArgb(0x78, 0xFF, 0xFF, 0xFF);

         // Read later by InjectBadgeOverlay if it runs after activation.
         _titleBarExtended = true;

         // If InjectBadgeOverlay ran before activation, its overlay is found here by tag and made
         // the title bar now.
         Grid overlay = FindBadgeOverlay(platformWindow);
         if (overlay is not null)
         {
            platformWindow.SetTitleBar(overlay);
         }
      };
      platformWindow.Activated += onActivated;
   }

   public static void InjectBadgeOverlay(WUX.Window platformWindow)
   {
      if (platformWindow.Content is not { } existing)
      {
         return;
      }

      // Same 32 height as the dim layer, so both cover one strip.
      Grid overlay = BuildBadgeOverlay(32);

      // Build a dim overlay grid that covers the titlebar area
      Grid dimContent = new Grid
      {
         VerticalAlignment   = VerticalAlignment.Top,
         HorizontalAlignment = HorizontalAlignment.Stretch,
         Height              = 32,
         Background          = new SolidColorBrush(Resource("OverlayDim")),
         Visibility          = WUX.Visibility.Collapsed,
         IsHitTestVisible    = false,
      };
      // Kept so SetTitleBarDimmed can show or hide this layer later.
      _titleBarDimOverlay = dimContent;

      // Child order sets stacking: the old content at the bottom, the badge overlay above it, and
      // the dim layer on top, which takes no input.
      Grid wrapper = new Grid();
      platformWindow.Content = wrapper;
      wrapper.Children.Add(existing);
      wrapper.Children.Add(overlay);
      wrapper.Children.Add(dimContent);

      // Only set TitleBar when ExtendsContentIntoTitleBar has already been applied.
      if (_titleBarExtended)
      {
         // When the title bar is already extended, the activation handler has already run and will
         // not look for this overlay, so it is handed over here once it has loaded.
         overlay.Loaded += (_, _) => platformWindow.SetTitleBar(overlay);
      }
   }

   public static void SetTitleBarDimmed(bool dimmed)
   {
      // Before InjectBadgeOverlay there is no dim layer, so the call is ignored.
      if (_titleBarDimOverlay is null)
         return;
      _titleBarDimOverlay.Visibility = dimmed ? WUX.Visibility.Visible : WUX.Visibility.Collapsed;
   }

   /// <summary>Switches the titlebar pill to the amber "update available" look.</summary>
   public static void SetUpdateAvailable()
   {
      // The flag is kept even before the pill exists; BuildBadgeOverlay applies it when it calls
      // ApplyBadgeState.
      _updateAvailable = true;
      ApplyBadgeState();
   }


   /// <summary>
   /// With NOMOVE and NOSIZE the zero coordinates are ignored; the call only redraws the frame with
   /// the new style.
   /// </summary>
   private static void Commit(nint hwnd)
   {
   // SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED = 0x0002|0x0001|0x0004|0x0020 = 0x27
      SetWindowPos(hwnd, nint.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
   }

   // ---------------------------------------------------------------------------
   // Titlebar badge overlay helpers
   // ---------------------------------------------------------------------------

   private const string
      BadgeOverlayTag = "BetaBadgeOverlay";
   private static Grid
       _titleBarDimOverlay;

   /// <summary>Returns the badge overlay Grid tagged with BadgeOverlayTag, or null.</summary>
   private static Grid FindBadgeOverlay(WUX.Window platformWindow)
   {
      // Only the wrapper grid from InjectBadgeOverlay matches, and only its direct children are
      // searched.
      if (platformWindow.Content is not Grid wrapper)
         return null;

      foreach (WUX.UIElement child in wrapper.Children)
      {
         if (child is Grid g && g.Tag?.ToString() == BadgeOverlayTag)
            return g;
      }
      return null;
   }

   /// <summary>Constructs the badge overlay with its right-aligned pill.</summary>
   private static Grid BuildBadgeOverlay(double height)
   {
      // The tag is what FindBadgeOverlay matches to recognise this grid.
      Grid overlay = new Grid
      {
         Tag                 = BadgeOverlayTag,
         VerticalAlignment   = VerticalAlignment.Top,
         HorizontalAlignment = HorizontalAlignment.Stretch,
         Height              = height,
         Background          = new SolidColorBrush(Resource("BrandPrimary")),
      };

      TextBlock    text   = new TextBlock { FontSize = 10, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
      Border       border = new Border
                            {
                               CornerRadius        = new CornerRadius(10),
                               Padding             = new WUX.Thickness(8, 2, 8, 2),
                               VerticalAlignment   = VerticalAlignment.Center,
                               HorizontalAlignment = HorizontalAlignment.Right,
                               Margin              = new WUX.Thickness(0, 0, 58, 0),
                               IsHitTestVisible    = false,
                               Child               = text,
                            };
      // Kept so ApplyBadgeState can restyle the pill after it is built.
      _pillBorder = border;
      _pillText   = text;

      // Applies any update flag set before the pill existed.
      ApplyBadgeState();

      overlay.Children.Add(border);

      return overlay;
   }

   private static Border _pillBorder;
   private static TextBlock _pillText;
   private static bool _titleBarExtended;
   private static bool _updateAvailable;
   private const string UpdateBadgeText = "Update available";

   private static void ApplyBadgeState()
   {
      // Nothing to restyle until BuildBadgeOverlay has run.
      if (_pillBorder is null || _pillText is null)
      {
         return;
      }

      // Once set, _updateAvailable is never cleared in this class, so the amber look stays.
      if (_updateAvailable)
      {
         _pillText.Text       = UpdateBadgeText;
         _pillText.Foreground = new SolidColorBrush(Resource("Black"));
         _pillBorder.Background = new SolidColorBrush(Resource("WarningBorder"));
         _pillBorder.Visibility = WUX.Visibility.Visible;
      }
      else
      {
         _pillText.Text       = Constants.TitleBarPill;
         _pillText.Foreground = new SolidColorBrush(Resource("BrandDeep"));
         _pillBorder.Background = new SolidColorBrush(Resource("BrandPale"));
         _pillBorder.Visibility = string.IsNullOrEmpty(Constants.TitleBarPill) ? WUX.Visibility.Collapsed : WUX.Visibility.Visible;
      }
   }

   private static global::Windows.UI.Color Resource(string key)
   {
      // The key must name a Color in the app's resources; otherwise the cast fails.
      Microsoft.Maui.Graphics.Color c = (Microsoft.Maui.Graphics.Color) Microsoft.Maui.Controls.Application.Current.Resources[key];

      // The MAUI channels run from 0 to 1 and are scaled and truncated to bytes; e.g. 0.5 gives
      // 127 and 1.0 gives 255.
      return global::Windows.UI.Color.FromArgb(
         (byte) (c.Alpha * 255),
         (byte) (c.Red   * 255),
         (byte) (c.Green * 255),
         (byte) (c.Blue  * 255));
   }
}
