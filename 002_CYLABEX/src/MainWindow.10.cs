using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CYLABEX;

public partial class MainWindow
{
    /// <summary>
    /// The kitchen shows only dine-in orders at a real table that have lines. Takeaway and delivery
    /// orders never appear here.
    /// </summary>
    private List<PosOrder> KitchenOrders =>
        AllOrders
            .Where(x =>
                x.Type == "dinein" &&
                x.Table > 0 &&
                x.Lines.Any() &&
                x.Status != "served" &&
                x.Status != "closed" &&
                x.Status != "cancelled")
            .ToList();

    private void LoadKitchenPage()
    {
        if (KitchenPage == null)
        {
            return;
        }

        var items = KitchenOrders
            .SelectMany(x => x.Lines)
            .ToList();

        KitchenCount.Text =
            $"{KitchenOrders.Count} buyurtma";

        KitchenOrdersMetric.Text =
            KitchenOrders.Count.ToString();

        KitchenItemsMetric.Text =
            items.Count.ToString();

        // The oldest orders come first, by id.
        KitchenList.ItemsSource = KitchenOrders
            .OrderBy(x => x.Id)
            .ToList();
    }

    private void KitchenRefresh_Click(
        object sender,
        RoutedEventArgs e)
    {
        LoadKitchenPage();
    }

    private void KitchenPreparing_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (KitchenList.SelectedItem is PosOrder order)
        {
            // Status changes here are local only. A "served" order drops out of the list on
            // refresh.
            order.Status = "preparing";

            LoadKitchenPage();
        }
    }

    private void KitchenReady_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (KitchenList.SelectedItem is PosOrder order)
        {
            order.Status = "ready";

            LoadKitchenPage();
        }
    }

    private void KitchenServed_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (KitchenList.SelectedItem is PosOrder order)
        {
            order.Status = "served";

            LoadKitchenPage();
        }
    }
}
