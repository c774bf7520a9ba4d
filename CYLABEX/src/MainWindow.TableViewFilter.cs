/*
 * Declares a private three-value enum nested in MainWindow.
 */
namespace CYLABEX;

public partial class MainWindow
{
    private enum TableViewFilter
    {
        /// <summary>
        /// Zero, so a default value of this enum is All.
        /// </summary>
        All,
        Active,
        Mine,
    }
}
