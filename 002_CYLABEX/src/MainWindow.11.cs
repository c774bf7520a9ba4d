using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CYLABEX;

public partial class MainWindow
{
    private ReportsPageData CurrentReport = new();

    /// <summary>
    /// Terminal payments use the stored total when present. All other payments are converted from
    /// the entered amount to the stored amount.
    /// </summary>
    private decimal ReportPaidTotal =>
        PaymentPayload.Sum(payment =>
            payment.Type == "terminal"
                ? (payment.Total ?? payment.Amount)
                : EnteredToStoredAmount(payment.Amount));

    private decimal ReportSecondaryAmount =>
        NORLERIA.Core.OrderMath.SecondaryAmount(new PayAmounts(
            ReportPaidTotal,
            OrderDue,
            ServiceAmount,
            ConfiguredServiceIncluded,
            ConfiguredRoundOperation,
            BasketDiscount,
            ConfiguredDepositPolicy,
            ActiveOrderDepositAmount(),
            OrderType));
}
