using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;
using CYLABEX.Services;

namespace CYLABEX;

public partial class MainWindow
{
    /// <summary>
    /// The code-built lists that are filled with anonymous rows (employees, dishes, audit,
    /// cancelled orders, stock, shift payments, search) get one column per property of the row,
    /// headed by the property's name, whenever rows arrive; the report chat shows its title.
    /// </summary>
    private void SetListDisplay()
    {
        TelegramReportChatInput.DisplayMemberPath = nameof(TelegramBotApi.Chat.Title);
        var itemsSource = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(ListView));
        foreach (var list in new[] { AdminUsersList, AdminMenuList, AdminAuditList, AdminCancelledList, StockList, ShiftPayments, GlobalSearchList })
        {
            EventHandler show = (_, _) => ShowColumns(list);
            itemsSource.AddValueChanged(list, show);
            // The descriptor keeps its handlers statically: without this every closed window (one per login) stays in memory.
            Closed += (_, _) => itemsSource.RemoveValueChanged(list, show);
        }
    }

    private static void ShowColumns(ListView list)
    {
        var first = list.ItemsSource?.Cast<object>().FirstOrDefault();
        if (first == null || !first.GetType().Name.Contains("AnonymousType")) return;
        var names = first.GetType().GetProperties().Select(p => p.Name).ToList();
        if (list.View is GridView current && current.Columns.Select(c => c.Header as string).SequenceEqual(names)) return;
        var view = new GridView();
        foreach (var name in names)
            view.Columns.Add(new GridViewColumn { Header = name, DisplayMemberBinding = new Binding(name) });
        list.View = view;
    }
}
