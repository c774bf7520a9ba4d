using System.Text.Json;
using System.Windows;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;

namespace CYLABEX;

public partial class MainWindow
{
    private string? TryGetSettingsString(JsonElement root, string name)
    {
        return TryGetSettingString(root, name, null);
    }
}
