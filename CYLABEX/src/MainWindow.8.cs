using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using UiMedia = System.Windows.Media;

namespace CYLABEX;

public partial class MainWindow
{
}
