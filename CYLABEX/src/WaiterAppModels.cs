/*
 * Small data classes for the waiter app: an on/off config with a billing flag, a draft of one line
 * tied to a seat, and an input item keyed by a string id with an optional selection group and sort
 * order.
 */
using System.Text.Json;
using System.Net.Http;
using System.Media;
using System.Windows;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace CYLABEX;

public sealed class WaiterAppConfig
{
    public bool Enabled { get; set; }

    public bool CanBill { get; set; }
}

public sealed class WaiterAppSeatDraft
{
    public int Index { get; set; }

    public bool Active { get; set; }

    /// <summary>
    /// Nullable, so a draft can exist without an order line id, unlike MenuItemId.
    /// </summary>
    public int? OrderLineId { get; set; }

    public int MenuItemId { get; set; }

    public string MenuItemName { get; set; } = "";

    public decimal Qty { get; set; }

    public decimal Price { get; set; }

    public string? Note { get; set; }

    public string Course { get; set; } = "";

    public int? StopItem { get; set; }

    public int SeatNo { get; set; }
}

public sealed class WaiterAppInputItem
{
    public string Id { get; set; } = "";

    public int? SelectionGroupId { get; set; }

    public int SortOrder { get; set; }
}
