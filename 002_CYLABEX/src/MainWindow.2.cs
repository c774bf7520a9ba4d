using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CYLABEX;

public partial class MainWindow
{
    /// <summary>
    /// Orders count toward the shift when their ShiftOpenedAt string equals the current one
    /// exactly, by ordinal comparison. Any difference in formatting excludes them.
    /// </summary>
    private List<PosOrder> ShiftOrders =>
        AllOrders
            .Where(x =>
                x.Status != "cancelled" &&
                string.Equals(
                    x.ShiftOpenedAt,
                    ShiftOpenedAt,
                    StringComparison.Ordinal))
            .ToList();

    private void LoadShiftPage()
    {
        if (ShiftPage == null)
        {
            return;
        }

        ShiftInfo.Text =
            string.Join(
                Environment.NewLine,

                $"POS kun: {CurrentOrSelectedPosDay()}",

                $"Holat: {(IsPosDayOpen ? "OCHIQ" : "YOPIQ")}",

                $"Navbatchi: {CurrentEmployeeName()}",

                $"Ochilgan: {ShiftOpenedAt}",

                $"Chiqarilgan chek: {ShiftReports.Count}",

                $"Bu navbat buyurtmalari: {ShiftOrders.Count}"
            );

        ShiftPayments.ItemsSource =
            ShiftMovements;
    }

    private void OpenShift_Click(
        object sender,
        RoutedEventArgs e)
    {
        OpenPosDay(
            CurrentOrSelectedPosDay()
        );
    }

    private void CloseShift_Click(
        object sender,
        RoutedEventArgs e)
    {
        ClosePosDay();
    }

    private void CashIn_Click(
        object sender,
        RoutedEventArgs e)
    {
        DepositCash();
    }

    private void CashOut_Click(
        object sender,
        RoutedEventArgs e)
    {
        WithdrawCash();
    }

    private void XReport_Click(
        object sender,
        RoutedEventArgs e)
    {
        ShowXReport();
    }

    private void ZReport_Click(
        object sender,
        RoutedEventArgs e)
    {
        // The Z report is printed from the close preview without closing the POS day.
        var close =
            GetClosePreview();

        PrintFiscalZReport(
            close
        );

        StatusText.Text =
            "Z-hisobot chiqarildi";
    }

    /// <summary>
    /// Despite the handler name, this prints the fiscal Z report. Unlike ZReport_Click, it catches
    /// failures and shows them in the status bar.
    /// </summary>
    private void ShiftTelegram_Click(
        object sender,
        RoutedEventArgs e)
    {
        try
        {
            var close =
                GetClosePreview();

            PrintFiscalZReport(
                close
            );

            StatusText.Text =
                "Fiskal Z-hisobot chiqarildi";
        }
        catch (Exception ex)
        {
            StatusText.Text =
                "Fiskal xizmat xatosi: " +
                ex.Message;
        }
    }
}
