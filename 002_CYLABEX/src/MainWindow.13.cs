using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CYLABEX;

public partial class MainWindow
{
    private ObservableCollection<PosOrder> AllOrders = new();
    /// <summary>
    /// Recomputed on every access. Each use filters the whole order list again, so cache it in a
    /// local when it is used several times.
    /// </summary>
    private List<PosOrder> DeliveryOrders =>
        AllOrders
            .Where(x =>
                x.Type == "delivery" &&
                x.Status != "cancelled" &&
                x.Status != "closed")
            .ToList();

    private void LoadDeliveryPage()
    {
        if (DeliveryPage == null)
        {
            return;
        }

        // The newest orders come first, by local id.
        DeliveryList.ItemsSource = DeliveryOrders
            .OrderByDescending(x => x.Id)
            .ToList();

        DeliveryTitle.Text =
            $"YETKAZMA: {DeliveryOrders.Count}";
    }

    private void NewDelivery_Click(
        object sender,
        RoutedEventArgs e)
    {
        var dialog = new TextInputDialog(
            "JONATISH BUYURTMASI",
            "Mijoz nomi"
        )
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true ||
            string.IsNullOrWhiteSpace(dialog.InputText))
        {
            return;
        }

        // A delivery has no table, so Table is 0. The order is added locally before any backend
        // call, so every failure path below has to remove it again.
        var order = new PosOrder
        {
            Id = NextOrderId(),
            Table = 0,
            Number = NextTicketNumber(),

            Status =
                "open",

            Type = "delivery",
        };

        AllOrders.Add(order);

        FinanceOrderToken token =
            null;
        // The backend create call is blocking and synchronous on the UI thread.
        if (PosBackendApi.IsConfigured || PosBackendApi.IsSatellite)
        {
            var backendOrder =
                PosBackendApi.CreateOrderAsync(
                        0,
                        null,
                        null,
                        CurrentEmployee?.Id)
                    .GetAwaiter()
                    .GetResult();

            order.BackendOrderId =
                backendOrder.id;

            token =
                backendOrder.finance;
            // A missing finance token is only logged as a warning and the order continues. A token
            // that fails verification aborts the order and removes it.
            if (token == null)
            {
                PrintIntegrity.ReportWarning(
                    "FinanceMissingDelivery",
                    "Delivery order API javobida finance imzosi yo'q.");
            }
            else if (!PrintIntegrity.VerifyFinanceOrder(token, backendOrder.id))
            {
                PrintIntegrity.ReportCritical(
                    "FinanceSignatureDelivery",
                    $"Delivery order imzosi noto'g'ri yoki device_id mos emas: order={backendOrder.id}");
                order.Status = "cancelled";
                AllOrders.Remove(order);
                LoadDeliveryPage();
                StatusText.Text = "Yetkazma ochilmadi: moliyaviy imzo yaroqsiz";
                return;
            }
        }

        // The sale numbers are built after the backend order exists. If none are available, the
        // server copy is deleted too, so no orphan remains.
        var saleNumbers =
            FinanceTokenValidator.BuildNumbers(
                FinanceActionKind.Sale);
        if (!saleNumbers.HasValue)
        {
            DeleteOrderOnServer(order);
            AllOrders.Remove(order);
            LoadDeliveryPage();
            StatusText.Text =
                "Yetkazma nomeri tayyor emas: operatsiya bekor qilindi";
            return;
        }

        saleNumbers.Value.ApplyToOrder(order);

        // The guest name typed in the dialog is only recorded in the audit. It is not stored on
        // the order.
        PrintIntegrity.Audit(
            "finance.delivery_order_created",
            new
            {
                local_order_number = order.Number,
                backend_order_id = order.BackendOrderId,
                status = order.Status,
                guest = dialog.InputText.Trim()
            },
            financeToken: token,
            financeMode: PrintIntegrity.GetFinanceMode(),
            onlineAuthorization: PrintIntegrity.GetOnlineAuthorizationStatus());

        LoadDeliveryPage();
    }

    private void DeliveryEdit_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (DeliveryList.SelectedItem is PosOrder order)
        {
            order.Type = "delivery";

            OpenOrder(order);
        }
    }

    private void DeliveryCourierSlip_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (DeliveryList.SelectedItem is PosOrder order)
        {
            PrintKitchen(
                order,
                null
            );

            StatusText.Text =
                $"Kuryer varag'i chiqarildi #{order.Number}";
        }
    }

    private void DeliveryDone_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (DeliveryList.SelectedItem is PosOrder order)
        {
            // Closing and cancelling only change local status. No backend call is made here.
            order.Status = "closed";

            LoadDeliveryPage();
        }
    }

    private void DeliveryCancel_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (DeliveryList.SelectedItem is PosOrder order)
        {
            order.Status = "cancelled";

            LoadDeliveryPage();
        }
    }
}
