using System.Text.Json;
using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// Raised when a change that arrived over the network holds something the caller's role may
/// not do. The role is taken from the server's stored copy, so a body can not grant itself
/// permissions, and the whole change is rejected — all-or-nothing.
/// </summary>
public sealed class UnauthorizedChangeException : Exception
{
    public UnauthorizedChangeException(string message) : base(message) { }
}

public static class ChangeAuthorizer
{
    /// <summary>
    /// When the audit log is at or above this size, records may drop from its head, as long as at
    /// least as many new records are appended.
    /// </summary>
    public const int AuditLogLimit = 2000;
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
    };
    // Nothing is ever trimmed from these ledgers (they are accounting records),
    // so "the limit was pushed out of reach" is impossible and any set-membership check is exact.
    private const int NeverTrim = int.MaxValue;

    /// <summary>
    /// Output is compact because the strings are only compared, never shown to anyone.
    /// </summary>
    private static string ToJson<T>(T value) => System.Text.Json.JsonSerializer.Serialize(value, Json);

    /// <summary>Roles matter: it is the SERVER's copy of the role that counts, never the body's.</summary>
    public static RoleProfile RoleOf(PosUser actor, AppData stored)
        => stored.Roles.FirstOrDefault(r => r.Name.Equals(actor.RoleName, StringComparison.OrdinalIgnoreCase))
           ?? LegacyRole(actor);

    /// <summary>
    /// Pre-roles installs (or a role that was deleted) still map to the old hard-coded profiles.
    /// Admin keeps full control, so nothing that worked yesterday stops working today.
    /// </summary>
    private static RoleProfile LegacyRole(PosUser actor) => actor.Role switch
    {
        UserRole.Admin => new RoleProfile
        {
            Name = "Admin",
            CanAdmin = true,
            CanOrder = true,
            CanCashier = true,
            CanShift = true,
            CanSettings = true,
            CanStock = true,
            CanKitchen = true,
        },
        UserRole.Cashier => new RoleProfile
        {
            Name = "Kassir", CanOrder = true, CanCashier = true, CanShift = true, CanKitchen = true,
        },
        _ => new RoleProfile { Name = "Ofitsiant", CanOrder = true, CanKitchen = true },
    };

    /// <summary>Throws <see cref="UnauthorizedChangeException"/> to block the call; does nothing
    /// when the device version is entirely within the caller's rights.</summary>
    public static void Authorize(AppData? stored, AppData incoming, PosUser actor)
    {
        // With no stored copy there is nothing to compare against, and the change passes without
        // any role check.
        if (stored == null)
        {
            return;
        }

        var violation = Check(stored, incoming, actor);
        if (violation != null)
        {
            throw new UnauthorizedChangeException(violation);
        }
    }

    public static string? Check(AppData stored, AppData incoming, PosUser actor)
    {
        // The role is looked up by the actor's role name in the stored roles. If no stored role
        // has that name, the actor's enum role is mapped to a built-in profile.
        var r = RoleOf(actor, stored);

        // The logs are append-only even for an administrator:
        // they must never be secretly rewritten, and the audit log must always answer
        // "who changed this and who allowed it".
        if (r.CanAdmin)
        {
            return LogsAreAppendOnly(stored, incoming);
        }

        // Every check below returns the first violation it finds, so only one message is reported
        // even when several areas changed.
        string? Require(bool allowed, string what) =>
            allowed ? null : $"\"{actor.Name}\" ({r.Name}) uchun ruxsat yo'q: {what}.";

        // Users and roles are fully locked for non-admins. Only the fields in UserView are
        // compared, so other user fields may change freely.
        if (!Same(stored.Users.Select(UserView), incoming.Users.Select(UserView)))
        {
            return Require(false, "xodimlarni o'zgartirish");
        }

        if (!Same(stored.Roles, incoming.Roles))
        {
            return Require(false, "rollarni o'zgartirish");
        }

        if (!Same(stored.Menu.Select(MenuView), incoming.Menu.Select(MenuView)))
        {
            return Require(false, "taom nomi / narxi / kategoriyasini o'zgartirish");
        }

        // This view holds only Id and Active, so stopping or enabling a dish needs CanStock. Name,
        // price and other fields were already locked for every non-admin role.
        if (!Same(stored.Menu.Select(m => new { m.Id, m.Active }),
                  incoming.Menu.Select(m => new { m.Id, m.Active })) && !r.CanStock)
        {
            return Require(r.CanStock, "taomni STOP qilish / yoqish");
        }

        if (!Same(stored.Categories, incoming.Categories))
        {
            return Require(false, "kategoriyalarni o'zgartirish");
        }

        if (!Same(stored.IngredientCategories, incoming.IngredientCategories) ||
            !Same(stored.Units, incoming.Units) ||
            !Same(stored.Recipes, incoming.Recipes) ||
            !Same(stored.Ingredients.Select(IngredientView), incoming.Ingredients.Select(IngredientView)))
        {
            return Require(false, "ombor ma'lumotnomalarini (ingredient, birlik, retsept) o'zgartirish");
        }

        if (!Same(stored.PaymentTypes, incoming.PaymentTypes))
        {
            return Require(false, "to'lov turlarini o'zgartirish");
        }

        if (!Same(stored.Halls, incoming.Halls) ||
            !Same(stored.TableDefinitions, incoming.TableDefinitions))
        {
            return Require(false, "zal va stollarni o'zgartirish");
        }

        if (!Same(stored.Couriers.Select(CourierView), incoming.Couriers.Select(CourierView)))
        {
            return Require(false, "kuryerlarni o'zgartirish");
        }

        if (!Same(stored.Customers, incoming.Customers) && !(r.CanOrder || r.CanCashier))
        {
            return Require(r.CanOrder || r.CanCashier, "mijozlar bazasini o'zgartirish");
        }

        if (!CustomerDiscountsUnchanged(stored, incoming))
        {
            return Require(false, "mijoz kartasi chegirmasini belgilash");
        }

        if (!Same(stored.Reservations, incoming.Reservations) && !(r.CanOrder || r.CanCashier))
        {
            return Require(r.CanOrder || r.CanCashier, "stol bron qilish");
        }

        // Append-only money and stock histories: a push may ADD entries (cashier recording a
        // repayment / opening books), but may not quietly change or delete one.
        if (!IsAppendOnly(stored.DebtPayments, incoming.DebtPayments, NeverTrim))
        {
            return Require(false, "nasiya to'lovlarini o'zgartirish yoki o'chirish");
        }

        // Append-only was checked above, so a changed count here can only mean appended
        // repayments.
        if (incoming.DebtPayments.Count != stored.DebtPayments.Count && !r.CanCashier)
        {
            return Require(r.CanCashier, "nasiya qarzini qabul qilish");
        }

        if (!IsAppendOnly(stored.Purchases, incoming.Purchases, NeverTrim))
        {
            return Require(false, "kirim hujjatlarini o'zgartirish yoki o'chirish");
        }

        if (incoming.Purchases.Count != stored.Purchases.Count && !r.CanStock)
        {
            return Require(r.CanStock, "omborga kirim");
        }

        // QR calls: the calls themselves may not be changed; hall staff may only mark them as handled.
        if (!Same(stored.QrCalls.Select(QrCallView), incoming.QrCalls.Select(QrCallView)))
        {
            return Require(false, "QR menyu chaqiruvlarini o'zgartirish");
        }

        // At this point the call content is known to be unchanged, so any remaining difference is
        // in fields outside QrCallView, such as the handled state.
        if (!Same(stored.QrCalls, incoming.QrCalls) && !(r.CanOrder || r.CanCashier || r.CanKitchen))
        {
            return Require(r.CanOrder || r.CanCashier || r.CanKitchen, "QR chaqiruvni bajarildi deb belgilash");
        }

        if (stored.QrLastEventId != incoming.QrLastEventId)
        {
            return Require(false, "QR menyu holatini o'zgartirish");
        }

        if (!Same(stored.Settings, incoming.Settings) && !r.CanSettings)
        {
            return Require(r.CanSettings, "sozlamalarni o'zgartirish");
        }

        if (!Same(stored.Shift, incoming.Shift) && !r.CanShift)
        {
            return Require(r.CanShift, "smenani ochish / yopish");
        }

        var paymentProblem = CheckPayments(stored, incoming, r, Require);
        if (paymentProblem != null)
        {
            return paymentProblem;
        }

        if (!IsAppendOnly(stored.CashMovements, incoming.CashMovements, NeverTrim))
        {
            return Require(false, "kassa harakatlarini o'zgartirish yoki o'chirish");
        }

        if (incoming.CashMovements.Count != stored.CashMovements.Count && !r.CanShift)
        {
            return Require(r.CanShift, "kassaga kirim / chiqim");
        }

        // Any change to an order's discount needs the discount right.
        if (!DiscountsUnchanged(stored, incoming) && !r.CanDiscount)
        {
            return Require(r.CanDiscount, "chegirma berish");
        }

        if ((!Same(stored.Tables, incoming.Tables) ||
             !Same(stored.Deliveries, incoming.Deliveries) ||
             !Same(stored.CancelledOrders, incoming.CancelledOrders)) &&
            !(r.CanOrder || r.CanCashier || r.CanKitchen))
        {
            return Require(r.CanOrder || r.CanCashier || r.CanKitchen, "buyurtmalarni o'zgartirish");
        }

        return LogsAreAppendOnly(stored, incoming);
    }

    private static bool CustomerDiscountsUnchanged(AppData stored, AppData incoming)
    {
        var oldByPhone = stored.Customers
            .GroupBy(c => c.Phone)
            .ToDictionary(g => g.Key, g => g.First().DiscountPercent);
        // A customer who is not found by phone in the stored copy must carry a zero discount. A
        // new customer therefore can not arrive with a preset discount. When phones repeat, only
        // the first stored entry for each phone is compared.
        return incoming.Customers.All(c => (oldByPhone.TryGetValue(c.Phone, out var old) ? old : 0m) == c.DiscountPercent);
    }

    private static bool DiscountsUnchanged(AppData stored, AppData incoming)
    {
        var oldTables = stored.Tables
            .GroupBy(t => (t.TableNo, t.OpenedAt))
            .ToDictionary(g => g.Key, g => g.First().DiscountAmount);
        var oldDeliveries = stored.Deliveries
            .GroupBy(d => d.Id)
            .ToDictionary(g => g.Key, g => g.First().DiscountAmount);

        // Tables are matched by table number plus opening time, and deliveries by Id. A table or
        // delivery that is new in the incoming copy must have a zero discount. An existing one
        // must keep the exact stored amount.
        return incoming.Tables.All(t => oldTables.TryGetValue((t.TableNo, t.OpenedAt), out var old)
                                            ? old == t.DiscountAmount
                                            : t.DiscountAmount == 0m)
               && incoming.Deliveries.All(d => oldDeliveries.TryGetValue(d.Id, out var old)
                                               ? old == d.DiscountAmount
                                               : d.DiscountAmount == 0m);
    }

    private static string? CheckPayments(AppData stored, AppData incoming, RoleProfile r,
        Func<bool, string, string?> require)
    {
        // Payments are grouped by receipt number plus the exact tick count of their time. Each
        // group is compared as one serialized list, so adding, removing or editing any row under a
        // key changes the payload.
        static Dictionary<string, string> ByKey(IEnumerable<PaymentRecord> payments) =>
            payments
                .GroupBy(p => p.ReceiptNo + "|" + p.Time.Ticks)
                .ToDictionary(g => g.Key, g => ToJson(g.ToList()));

        var storedByKey = ByKey(stored.Payments);
        var incomingByKey = ByKey(incoming.Payments);

        foreach (var (key, payload) in storedByKey)
        {
            if (!incomingByKey.TryGetValue(key, out var incomingPayload))
            {
                return require(false, "to'lovni o'chirish");
            }

            if (payload != incomingPayload)
            {
                return require(false, "to'lovni o'zgartirish yoki bekor qilish");
            }
        }

        // Only keys that did not exist before count as new payments. Changes and deletions were
        // already rejected above, whatever the role.
        if (incomingByKey.Keys.Count(k => !storedByKey.ContainsKey(k)) > 0)
        {
            return require(r.CanCashier, "to'lov qabul qilish");
        }

        return null;
    }

    private static string? LogsAreAppendOnly(AppData stored, AppData incoming)
    {
        if (!IsAppendOnly(stored.AuditLog, incoming.AuditLog, AuditLogLimit))
        {
            return "Audit jurnalidagi yozuvlarni o'zgartirib yoki o'chirib bo'lmaydi.";
        }

        // The stock histories use their own caps, each with the same head-trim rule as the audit
        // log.
        if (!IsAppendOnly(stored.StockMovements, incoming.StockMovements, StockOps.MenuMovesLimit))
        {
            return "Ombor harakatlari tarixini o'zgartirib bo'lmaydi.";
        }

        if (!IsAppendOnly(stored.IngredientStockMovements, incoming.IngredientStockMovements,
                StockOps.IngredientMovesLimit))
        {
            return "Ingredient harakatlari tarixini o'zgartirib bo'lmaydi.";
        }

        return null;
    }

    /// <summary>
    /// The incoming copy must still contain every stored record unchanged. Only records at the
    /// start may be missing (trimmed by the cap), and only when the incoming copy holds at least
    /// <paramref name="keepAtLeast"/> records and as many new ones as were dropped. Records are
    /// compared by their serialized content.
    /// </summary>
    internal static bool IsAppendOnly<T>(IReadOnlyCollection<T> stored, IReadOnlyCollection<T> incoming, int keepAtLeast)
    {
        // Each record is reduced to its serialized JSON, so two records count as equal only when
        // every serialized field matches. Identical records collapse into one entry of the
        // incoming set.
        var storedJson = stored.Select(v => ToJson(v)).ToList();
        var incomingJson = new HashSet<string>(incoming.Select(v => ToJson(v)));

        var droppedFromHead = 0;
        // The scan assumes a trimmed prefix until the first stored record is found in the incoming
        // copy. After that, any missing stored record means a change or a deletion in the middle
        // or the tail.
        var inTrimmedHead = true;
        foreach (var json in storedJson)
        {
            if (incomingJson.Contains(json))
            {
                inTrimmedHead = false;
                continue;
            }

            if (!inTrimmedHead)
            {
                return false; // something after the untouched run was altered or removed
            }

            // This counts the leading stored records that are absent from the incoming copy.
            droppedFromHead++; // a record trimmed from the head (cap)
        }

        if (droppedFromHead == 0)
        {
            return true;
        }

        // Records that are new in the incoming copy are its count minus the stored records it
        // kept. For example, 10 stored, 3 dropped from the head and 12 incoming gives 12 - 7 = 5
        // appended.
        var appended = incoming.Count - (storedJson.Count - droppedFromHead);
        // A trimmed head is accepted only when the incoming copy has reached the cap and brings at
        // least as many new records as were dropped. With NeverTrim as the cap, incoming.Count can
        // never reach int.MaxValue, so any missing head record fails.
        return incoming.Count >= keepAtLeast
            ? droppedFromHead <= appended
            : false; // the log was shorter even though the kept limit was not reached
    }

    /// <summary>
    /// Equality here is equality of serialized JSON. Property order and the serializer options
    /// affect the result, and two nulls compare equal.
    /// </summary>
    private static bool Same<T>(T? a, T? b) => ToJson(a) == ToJson(b);

    /// <summary>
    /// The sequences are compared in order, so reordering the same items counts as a change.
    /// </summary>
    private static bool Same<T>(IEnumerable<T> a, IEnumerable<T> b) => ToJson(a.ToList()) == ToJson(b.ToList());

    /// <summary>
    /// Fields left out of these views are not protected by the related Same checks.
    /// </summary>
    private static object UserView(PosUser u) => new { u.Id, u.Name, u.Role, u.RoleName, u.Active };
    private static object MenuView(MenuItem m) => new
    {
        m.Id, m.Name, m.Category, m.Price, m.PrinterGroup, m.ImageBase64, m.SoldByWeight,
        m.MxikCode, m.PackageCode, m.NameRu,
    };
    private static object QrCallView(QrCall c) => new { c.Id, c.TableNo, c.Type, c.Time, c.Text };
    private static object CourierView(CourierProfile c) => new { c.Id, c.Name, c.Phone, c.Active };
    private static object IngredientView(Ingredient i) => new
    {
        i.Id, i.Name, i.CategoryId, i.UnitId, i.Type, i.Active,
    };
}
