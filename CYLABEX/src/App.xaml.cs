using System.Windows;

namespace CYLABEX;

public partial class App : Application
{
}
