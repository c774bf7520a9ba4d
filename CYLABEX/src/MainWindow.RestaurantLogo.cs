/*
 * Adds a RestaurantLogoSource dependency property to the main window, so the logo ImageSource can
 * be set in one place and used as a binding source.
 */
using System.Drawing.Imaging;
using System.Drawing.Printing;
using QRCoder;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Speech.Synthesis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using UiMedia = System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Text.Json;

namespace CYLABEX;

public partial class MainWindow
{
    /// <summary>
    /// Registered with a null default and no change callback.
    /// </summary>
    public static readonly DependencyProperty RestaurantLogoSourceProperty =
        DependencyProperty.Register(
            nameof(RestaurantLogoSource),
            typeof(ImageSource),
            typeof(MainWindow),
            new PropertyMetadata(null));

    /// <summary>
    /// CLR wrapper only; WPF bindings and styles call GetValue and SetValue directly, so logic
    /// added to these accessors would be skipped.
    /// </summary>
    public ImageSource? RestaurantLogoSource
    {
        get => (ImageSource?)GetValue(RestaurantLogoSourceProperty);
        set => SetValue(RestaurantLogoSourceProperty, value);
    }
}
