/*
 * Builds the HTML text and keyboard payloads a Telegram bot sends for browsing a menu, filling a
 * cart and checking out. Buttons are nested dictionaries shaped like Telegram's reply_markup JSON.
 * Btn, Key and WebAppKey make single buttons, and Inline and Reply wrap rows of them, dropping
 * empty rows. The screen methods read cart lines and totals from OrderBotCatalog for the given
 * AppData and BotSession. Inline buttons carry short callback codes (c:, i:, q:, a:, b:, cd:, cx:,
 * ci:, cart, co and others) that the handler must parse back. Reply buttons send their own text,
 * so the public string constants double as the values incoming messages are matched against.
 */
using System.Globalization;
using System.Text;
using CYLABEX.Models;

namespace CYLABEX.Services;

/// <summary>
/// Telegram bot ekranlari (matn, klaviaturalar) — butun yakka buyurtma ko'rinishi shu yerda.
/// </summary>
public static class OrderBotUi
{
    public const int MaxQtyPerItem = 50;
    /// <summary>
    /// Page size for CategoryItems, which splits a category into pages of this many item buttons.
    /// </summary>
    public const int ItemsPerPage = 8;

    // Tugma matnlari (pastki klaviatura) — handler bilan bir xil bo'lishi kerak.
    public const string MenuBtn = "🍽 Menyu";
    public const string CartBtn = "🛒 Savat";
    public const string OrdersBtn = "📦 Buyurtmalarim";
    public const string InfoBtn = "ℹ️ Biz haqimizda";
    public const string CancelBtn = "❌ Bekor qilish";
    public const string BackBtn = "⬅️ Orqaga";
    public const string SkipBtn = "⏭ O'tkazib yuborish";
    public const string CashBtn = "💵 Naqd";
    public const string CardBtn = "💳 Karta";
    public const string SendPhoneBtn = "📱 Raqamni yuborish";
    public const string SendLocationBtn = "📍 Joylashuvni yuborish";
    /// <summary>
    /// Plain payment values compared with BotSession.Payment; Summary and Accepted show anything
    /// other than Card as cash.
    /// </summary>
    public const string Cash = "Naqd";
    public const string Card = "Karta";
    public const string OpenAppHint = "👇 Buyurtma berish uchun menyuni oching — taom tanlash, manzil va to'lov hammasi shu yerda:";

    /// <summary>Summa formati: «12 000 so'm».</summary>
    private static readonly NumberFormatInfo Som = new() { NumberGroupSeparator = " ", NumberDecimalDigits = 0 };

    /// <summary>Summa matni: «12 000 so'm».</summary>
    public static string Money(decimal v) => v.ToString("#,0", Som) + " so'm";

    /// <summary>
    /// Every catalog name and user-typed value goes through this before it is placed inside the
    /// HTML-formatted messages.
    /// </summary>
    private static string E(string? s) => TelegramMessages.Escape(s);

    /// <summary>
    /// Inline button: pressing it does not send text but returns data to the bot as callback_data.
    /// </summary>
    private static Dictionary<string, object?> Btn(string text, string data) =>
        new()
        {
            ["text"] = text,
            ["callback_data"] = data
        };

    /// <summary>
    /// Reply-keyboard button with text only; pressing it sends exactly this text as a normal
    /// message.
    /// </summary>
    private static Dictionary<string, object?> Key(string text) => new() { ["text"] = text };

    /// <summary>
    /// Reply-keyboard button that opens url as a Telegram Web App instead of sending text.
    /// </summary>
    private static Dictionary<string, object?> WebAppKey(string text, string url) => new()
    {
        ["text"] = text,
        ["web_app"] = new Dictionary<string, string> { ["url"] = url }
    };

    /// <summary>
    /// Each row is materialised and empty rows are removed, so an empty suggestion list or empty
    /// page never yields an empty array row.
    /// </summary>
    private static Dictionary<string, object?> Inline(IEnumerable<IEnumerable<Dictionary<string, object?>>> rows) =>
        new()
        {
            ["inline_keyboard"] = rows.Select(r => r.ToArray()).Where(r => r.Length > 0).ToArray()
        };

    private static Dictionary<string, object?> Reply(
        IEnumerable<IEnumerable<Dictionary<string, object?>>> rows, string? placeholder = null)
    {
        // resize_keyboard lets Telegram shrink the keyboard to its buttons, and is_persistent
        // keeps it shown.
        var k = new Dictionary<string, object?>
        {
            ["keyboard"] = rows.Select(r => r.ToArray()).Where(r => r.Length > 0).ToArray(),
            ["resize_keyboard"] = true,
            ["is_persistent"] = true
        };
        // The placeholder key is added only when one is given, so it is otherwise absent from the
        // payload.
        if (placeholder is not null) k["input_field_placeholder"] = placeholder;
        return k;
    }

    // ---------------------------------------------------------------- klaviaturalar

    /// <summary>
    /// Asosiy pastki klaviatura. <paramref name="miniAppUrl"/> berilsa,
    /// «🍽 Menyu» tugmasi web_app bo'ladi — Telegram ichida to'liq menyu ochiladi.
    /// </summary>
    public static object MainKeyboard(string? miniAppUrl = null)
    {
        // With a mini app URL the menu button opens the web app and the layout has no cart button;
        // without one, Menu and Cart are plain text buttons.
        if (miniAppUrl is not null)
            return Reply(new[]
            {
                new[] { WebAppKey(MenuBtn, miniAppUrl) },
                new[] { Key(OrdersBtn), Key(InfoBtn) }
            }, placeholder: "🍽 Menyu tugmasini bosing");

        return Reply(new[]
        {
            new[] { Key(MenuBtn), Key(CartBtn) },
            new[] { Key(OrdersBtn), Key(InfoBtn) }
        }, placeholder: "Menyudan tanlang 👇");
    }

    /// <summary>«Mening buyurtmalarim» xabariga biriktiriladigan inline web_app tugmasi.</summary>
    public static object OpenAppInline(string miniAppUrl) => new Dictionary<string, object?>
    {
        ["inline_keyboard"] = new[]
        {
            new Dictionary<string, object?>[]
            {
                new()
                {
                    // Inline web_app buttons open the same mini app URL from inside a message
                    // rather than from the bottom keyboard.
                    ["text"] = "🍽 Menyuni ochish va buyurtma berish",
                    ["web_app"] = new Dictionary<string, string> { ["url"] = miniAppUrl }
                }
            }
        }
    };

    /// <summary>
    /// Back plus Cancel by default; with back false only Cancel is shown, as on the name step that
    /// opens checkout.
    /// </summary>
    private static Dictionary<string, object?>[] NavRow(bool back = true) =>
        back ? new[] { Key(BackBtn), Key(CancelBtn) } : new[] { Key(CancelBtn) };

    /// <summary>
    /// Blank suggestions are dropped, duplicates removed and at most two kept, one per row. For
    /// example, ["Ali","Ali"," ","Vali","Sardor"] gives rows Ali and Vali, then the Cancel row.
    /// </summary>
    public static object NameKeyboard(IEnumerable<string> suggestions) => Reply(
        suggestions.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().Take(2)
            .Select(s => new[] { Key(s) })
            .Append(NavRow(back: false)),
        placeholder: "Ismingiz");

    public static object PhoneKeyboard(string? savedPhone)
    {
        // request_contact makes Telegram ask the user to share their own phone contact when
        // pressed.
        var rows = new List<Dictionary<string, object?>[]>
        {
            new[] { new Dictionary<string, object?> { ["text"] = SendPhoneBtn, ["request_contact"] = true } }
        };
        // A saved phone becomes a plain button, so tapping it sends the number as ordinary text.
        if (!string.IsNullOrWhiteSpace(savedPhone))
            rows.Add(new[] { Key(savedPhone!) });
        rows.Add(NavRow());
        return Reply(rows, placeholder: "+998 90 123 45 67");
    }

    public static object LocationKeyboard(IEnumerable<string> savedAddresses)
    {
        var rows = new List<Dictionary<string, object?>[]>
        {
            new[]
            {
                new Dictionary<string, object?>
                {
                    // request_location makes Telegram send the device's current location when
                    // pressed.
                    ["text"] = SendLocationBtn,
                    ["request_location"] = true
                }
            }
        };
        // Up to three saved addresses, in the order given, each as its own button sending that
        // text.
        rows.AddRange(savedAddresses.Take(3).Select(a => new[] { Key(a) }));
        rows.Add(NavRow());
        return Reply(rows, placeholder: "Manzilni yozing yoki lokatsiya yuboring");
    }

    public static object LandmarkKeyboard() => Reply(new[] { new[] { Key(SkipBtn) }, NavRow() },
        placeholder: "Uy, podyezd, xonadon, mo'ljal");

    public static object PaymentKeyboard() => Reply(new[] { new[] { Key(CashBtn), Key(CardBtn) }, NavRow() },
        placeholder: "To'lov turi");

    // ---------------------------------------------------------------- menyu ekranlari (inline)

    /// <summary>Kategoriyalar — inline tugmalar; pastida «🛒 Savat (3) · 120 000 so'm» tugmasi bilan.</summary>
    public static (string text, object markup) Categories(AppData data, BotSession s)
    {
        var cats = OrderBotCatalog.Categories(data);
        var text = "🍽 <b>Menyu</b>\n\n" +
                   (cats.Count == 0 ? "Hozircha menyu bo'sh. Keyinroq urinib ko'ring 🙏" : "Kategoriyani tanlang 👇");

        // Each button shows the category name and item count and sends c:{id}:0 to open page 0.
        // Chunk(2) puts two per row, so an odd count leaves one button on the last row.
        var rows = cats
            .Select(c => Btn($"{c.Name} · {c.Items.Count}", $"c:{c.Id}:0"))
            .Chunk(2)
            .Select(r => (IEnumerable<Dictionary<string, object?>>)r)
            .ToList();
        // Appends the cart summary button only when the cart holds something.
        AddCartRow(rows, data, s);
        return (text, Inline(rows));
    }

    /// <summary>Bitta kategoriya taomlari — sahifalab (<see cref="ItemsPerPage"/> ta/sahifa).</summary>
    public static (string text, object markup) CategoryItems(AppData data, BotSession s, OrderBotCatalog.Category cat, int page)
    {
        // Ceiling division with a floor of one page: 17 items give (17+7)/8 = 3 pages, while 0
        // items give Max(1, 0) = 1.
        var totalPages = Math.Max(1, (cat.Items.Count + ItemsPerPage - 1) / ItemsPerPage);
        // Out-of-range pages, for example from an older message, are pulled into range: page 5
        // with 3 pages becomes 2, and -1 becomes 0.
        page = Math.Clamp(page, 0, totalPages - 1);

        var text = $"🍽 <b>{E(cat.Name)}</b>\n\nTaomni tanlang 👇";
        var rows = new List<IEnumerable<Dictionary<string, object?>>>();
        foreach (var item in cat.Items.Skip(page * ItemsPerPage).Take(ItemsPerPage))
        {
            // Marks items already in the cart with their quantity, for example " ✅2"; a zero or
            // missing entry shows nothing.
            var inCart = s.Cart.TryGetValue(item.Id, out var q) && q > 0 ? $" ✅{q}" : "";
            // Out-of-stock items get callback "na" instead of i:{id}, so they cannot be opened.
            rows.Add(OrderBotCatalog.IsOutOfStock(data, item)
                ? new[] { Btn($"⛔ {item.Name} — tugagan", "na") }
                : new[] { Btn($"{item.Name} — {Money(item.Price)}{inCart}", $"i:{item.Id}") });
        }

        // The pager row appears only with more than one page. A missing direction shows "·" with
        // "noop", and the middle button only displays the position.
        if (totalPages > 1)
            rows.Add(new[]
            {
                Btn(page > 0 ? "◀️" : "·", page > 0 ? $"c:{cat.Id}:{page - 1}" : "noop"),
                Btn($"{page + 1} / {totalPages}", "noop"),
                Btn(page < totalPages - 1 ? "▶️" : "·", page < totalPages - 1 ? $"c:{cat.Id}:{page + 1}" : "noop")
            });

        // "m" returns to the category list.
        rows.Add(new[] { Btn("⬅️ Kategoriyalar", "m") });
        AddCartRow(rows, data, s);
        return (text, Inline(rows));
    }

    private static void AddCartRow(List<IEnumerable<Dictionary<string, object?>>> rows, AppData data, BotSession s)
    {
        // Counts total quantity, not distinct lines: 2 soups and 1 tea show "Savat (3)".
        var count = OrderBotCatalog.CartLines(data, s).Sum(l => l.Qty);
        if (count > 0)
            rows.Add(new[] { Btn($"🛒 Savat ({count}) · {Money(OrderBotCatalog.CartTotal(data, s))}", "cart") });
    }

    /// <summary>Taom kartasi matni (narxi + kerak bo'lsa jami sum).</summary>
    public static string ItemCaption(MenuItem item, int qty)
    {
        var sb = new StringBuilder();
        sb.Append("🍲 <b>").Append(E(item.Name)).Append("</b>\n\n");
        sb.Append("💰 Narxi: <b>").Append(Money(item.Price)).Append("</b>\n");
        // The multiplication line appears only for quantities above one. For example, qty 3 at
        // 12000 shows "3 × 12 000 so'm = 36 000 so'm".
        if (qty > 1) sb.Append("🧮 ").Append(qty).Append(" × ").Append(Money(item.Price)).Append(" = <b>")
            .Append(Money(item.Price * qty)).Append("</b>\n");
        sb.Append("\nMiqdorni tanlang va savatga qo'shing 👇");
        return sb.ToString();
    }

    /// <summary>
    /// Taom ekrani — miqdor tanlagich (➖/➕) + «Savatga qo'shish».
    /// callback'lar: <c>q:{id}:{qty}</c> (miqdor), <c>a:{id}:{qty}</c> (qo'shish), orqaga <c>b:{catId}</c>, <c>cart</c>.
    /// </summary>
    public static object ItemKeyboard(MenuItem item, int qty, int categoryId) => Inline(new[]
    {
        new[]
        {
            Btn("➖", $"q:{item.Id}:{qty - 1}"),
            Btn($"{qty} ta", "noop"),
            Btn("➕", $"q:{item.Id}:{qty + 1}")
        },
        new[] { Btn($"🛒 Savatga qo'shish · {Money(item.Price * qty)}", $"a:{item.Id}:{qty}") },
        new[] { Btn(BackBtn, $"b:{categoryId}"), Btn(CartBtn, "cart") }
    });

    /// <summary>Savatga qo'shilgandan keyin: «Savatga o'tish» yoki «Yana tanlash».</summary>
    public static object AddedKeyboard(int categoryId) => Inline(new[]
    {
        new[] { Btn("🛒 Savatga o'tish", "cart") },
        new[] { Btn("🍽 Yana tanlash", $"b:{categoryId}") }
    });

    /// <summary>Savat ekrani — har qator: «➖ Nomi ❌ ➕», pastda «🧹 Tozalash» va «✅ Buyurtma berish».</summary>
    public static (string text, object markup) Cart(AppData data, BotSession s)
    {
        // An empty cart gets a separate screen with only a menu button, and neither totals nor
        // checkout are offered.
        var lines = OrderBotCatalog.CartLines(data, s);
        if (lines.Count == 0)
            return ("🛒 <b>Savatingiz bo'sh</b>\n\nMenyudan mazali taomlarni tanlang 😋",
                Inline(new[] { new[] { Btn("🍽 Menyuni ochish", "m") } }));

        var sb = new StringBuilder("🛒 <b>Savatingiz</b>\n\n");
        int n = 0;
        // Lines are numbered from 1, each showing quantity × unit price = line sum.
        foreach (var l in lines)
            sb.Append(++n).Append(". <b>").Append(E(l.Item.Name)).Append("</b>\n     ")
                .Append(l.Qty).Append(" × ").Append(Money(l.Item.Price)).Append(" = ").Append(Money(l.Sum))
                .Append('\n');

        AppendTotals(sb, data, lines.Sum(l => l.Sum));

        var rows = new List<IEnumerable<Dictionary<string, object?>>>();
        // Per line, cd:{id}, cx:{id} and ci:{id} decrease, remove and increase that item. The
        // middle label is shortened so the row stays narrow.
        foreach (var l in lines)
            rows.Add(new[] { Btn("➖", $"cd:{l.Item.Id}"), Btn($"❌ {Short(l.Item.Name)}", $"cx:{l.Item.Id}"), Btn("➕", $"ci:{l.Item.Id}") });
        // "clr" empties the cart, "m" goes back to the menu, and "co" on the next row starts
        // checkout; Summary reuses "co" for editing.
        rows.Add(new[] { Btn("🧹 Tozalash", "clr"), Btn("🍽 Davom etish", "m") });
        rows.Add(new[] { Btn("✅ Buyurtma berish", "co") });
        return (sb.ToString(), Inline(rows));
    }

    private static void AppendTotals(StringBuilder sb, AppData data, decimal itemsTotal)
    {
        // A negative configured fee is treated as 0 and shown as "bepul". For example, items
        // 120000 with fee 10000 give a Jami of 130 000 so'm.
        var fee = Math.Max(0m, data.Settings.DefaultDeliveryFee);
        sb.Append("\n━━━━━━━━━━━━━━\n");
        sb.Append("🧾 Taomlar: ").Append(Money(itemsTotal)).Append('\n');
        sb.Append("🚚 Yetkazish: ").Append(fee > 0 ? Money(fee) : "bepul").Append('\n');
        sb.Append("💰 <b>Jami: ").Append(Money(itemsTotal + fee)).Append("</b>");
    }

    /// <summary>
    /// Names longer than 18 characters are cut to 17 plus "…", so the label never exceeds 18
    /// characters.
    /// </summary>
    private static string Short(string name) => name.Length <= 18 ? name : name[..17] + "…";

    // ---------------------------------------------------------------- checkout ekranlari (matn)

    /// <summary>«Buyurtmani rasmiylashtirish» — qadam sarlavhasi.</summary>
    private const string CheckoutTitle = "📝 <b>Buyurtmani rasmiylashtirish</b>\n\n";

    /// <summary>
    /// Checkout prompts are numbered 1/4 to 4/4 in the order name, phone, location, payment.
    /// </summary>
    public static string AskName => CheckoutTitle + "<b>1/4</b> · 👤 Ismingizni kiriting:";

    public static string AskPhone => CheckoutTitle +
        "<b>2/4</b> · 📱 Telefon raqamingizni yuboring\n\n" +
        "Pastdagi «📱 Raqamni yuborish» tugmasini bosing yoki raqamni yozing:\n<i>+998 90 123 45 67</i>";

    /// <summary>
    /// 3-qadam matni — manzil joylashuv orqali yoki matn bilan beriladi.
    /// </summary>
    public static string AskLocation => CheckoutTitle +
        "<b>3/4</b> · 📍 Yetkazish manzili\n\n" +
        "• «📍 Joylashuvni yuborish» — hozir turgan joyingiz yuboriladi\n" +
        "• Boshqa joyga kerak bo'lsa: 📎 → <b>Joylashuv</b> → xaritada nuqtani tanlang\n" +
        "• Yoki manzilni matn bilan yozing";

    /// <summary>
    /// Shown after a location arrives and, unlike the numbered steps, carries no checkout title.
    /// </summary>
    public static string AskLandmark => "📍 Lokatsiya qabul qilindi ✅\n\n" +
        "🏠 Uy, podyezd, qavat, xonadon raqami yoki mo'ljalni yozing:\n" +
        "<i>Masalan: 12-uy, 3-podyezd, 45-xonadon, Korzinka yonida</i>";

    /// <summary>
    /// Final numbered step; its answer is matched against CashBtn and CardBtn from PaymentKeyboard.
    /// </summary>
    public static string AskPayment => CheckoutTitle + "<b>4/4</b> · 💳 To'lov turini tanlang:";

    /// <summary>Google Maps nuqta havolasi («\u2026?q=41.29789,69.20488»).</summary>
    public static string MapLink(double lat, double lon) =>
        string.Create(CultureInfo.InvariantCulture, $"https://maps.google.com/?q={lat:0.######},{lon:0.######}");

    /// <summary>Tasdiqlash ekrani — xulosa + «✅ Tasdiqlash» / «✏️ O'zgartirish»+«❌ Bekor qilish».</summary>
    public static (string text, object markup) Summary(AppData data, BotSession s)
    {
        // Recomputes cart lines from the session at display time, so the summary reflects the cart
        // as it is now.
        var lines = OrderBotCatalog.CartLines(data, s);
        var sb = new StringBuilder("🧾 <b>Buyurtmangizni tekshiring</b>\n\n");
        sb.Append("👤 ").Append(E(s.Name)).Append('\n');
        sb.Append("📱 ").Append(E(s.Phone)).Append('\n');
        // When both coordinates are set, an invariant-culture map link is shown, followed by the
        // landmark if non-empty. Otherwise the typed Address text is used.
        if (s.Latitude is { } lat && s.Longitude is { } lon)
        {
            sb.Append("📍 <a href=\"").Append(MapLink(lat, lon)).Append("\">Xaritadagi joy</a>");
            if (s.Landmark.Length > 0) sb.Append(" · ").Append(E(s.Landmark));
            sb.Append('\n');
        }
        else
            sb.Append("📍 ").Append(E(s.Address)).Append('\n');
        // Only the exact Card value shows card; any other Payment value, including an empty one,
        // shows cash.
        sb.Append(s.Payment == Card ? "💳 To'lov: Karta" : "💵 To'lov: Naqd").Append("\n\n");
        foreach (var l in lines)
            sb.Append("• ").Append(l.Qty).Append(" × ").Append(E(l.Item.Name)).Append(" — ").Append(Money(l.Sum)).Append('\n');
        // Totals use the same delivery-fee rule as the cart screen, so both screens show the same
        // Jami.
        AppendTotals(sb, data, lines.Sum(l => l.Sum));
        return (sb.ToString(), Inline(new[]
        {
            new[] { Btn("✅ Tasdiqlash", "ok") },
            new[] { Btn("✏️ O'zgartirish", "co"), Btn(CancelBtn, "no") }
        }));
    }

    /// <summary>Qabul qilingan buyurtma xabari (#id va to'lov summasi).</summary>
    public static string Accepted(int orderId, decimal total, string payment) =>
        "🎉 <b>Buyurtmangiz qabul qilindi!</b>\n\n" +
        $"🧾 Buyurtma raqami: <b>#{orderId}</b>\n" +
        $"💰 To'lov: <b>{Money(total)}</b> ({(payment == Card ? "karta" : "naqd")})\n\n" +
        "⏱ Operator tez orada bog'lanadi. Buyurtma holati o'zgarganda shu yerga xabar beramiz 🛵";

    // ---------------------------------------------------------------- ma'lumot / holat ekranlari (matn)

    public static string Welcome(string? firstName, string restaurant, bool miniApp = false) =>
        $"Assalomu alaykum{(string.IsNullOrWhiteSpace(firstName) ? "" : ", " + E(firstName))}! 👋\n\n" +
        $"🏪 <b>{E(restaurant)}</b> ga xush kelibsiz.\n" +
        "Mazali taomlarni tez va issiq holda uyingizgacha yetkazib beramiz 🛵\n\n" +
        (miniApp
            ? "Menyuni oching: taomlarni tanlang, manzil va to'lov turini kiriting — buyurtma tayyor! Holati shu chatga keladi 🛵"
            : "Buyurtma berish uchun «🍽 Menyu» tugmasini bosing 👇");

    /// <summary>
    /// Address and phone lines appear only when configured. The delivery line shows the fee when
    /// positive and "bepul" otherwise.
    /// </summary>
    public static string Info(AppSettings s)
    {
        var sb = new StringBuilder("ℹ️ <b>").Append(E(s.RestaurantName)).Append("</b>\n\n");
        if (!string.IsNullOrWhiteSpace(s.ReceiptAddress)) sb.Append("📍 ").Append(E(s.ReceiptAddress)).Append('\n');
        if (!string.IsNullOrWhiteSpace(s.ReceiptPhone)) sb.Append("📞 ").Append(E(s.ReceiptPhone)).Append('\n');
        sb.Append("🚚 Yetkazish: ").Append(s.DefaultDeliveryFee > 0 ? Money(s.DefaultDeliveryFee) : "bepul").Append('\n');
        sb.Append("💳 To'lov: naqd yoki karta orqali (kuryerga)");
        return sb.ToString();
    }

    /// <summary>
    /// Appends the contact phone only when one is configured.
    /// </summary>
    public static string Closed(AppSettings s) =>
        "😔 <b>Hozir buyurtma qabul qilinmayapti</b>\n\nIsh vaqti tugagan yoki hali boshlanmagan. Keyinroq urinib ko'ring."
        + (string.IsNullOrWhiteSpace(s.ReceiptPhone) ? "" : "\n📞 " + E(s.ReceiptPhone));

    /// <summary>Buyurtma holati matni mijoz uchun (bot-tracking).</summary>
    public static string StatusLabel(DeliveryOrder d) => OrderBotStatus.Stage(d) switch
    {
        OrderBotStatus.Cancelled => "❌ Bekor qilindi",
        OrderBotStatus.Delivered => "✅ Yetkazildi",
        OrderBotStatus.OnTheWay => "🛵 Yo'lda",
        OrderBotStatus.CourierAssigned or OrderBotStatus.CourierAccepted => "👨‍🍳 Tayyorlanmoqda",
        _ => "🕐 Qabul qilindi"
    };

    public static string MyOrders(IReadOnlyList<DeliveryOrder> orders)
    {
        // With no orders, a fixed prompt is returned instead of an empty list header.
        if (orders.Count == 0)
            return "📦 Sizda hali buyurtmalar yo'q.\n\nBirinchi buyurtmangizni bering 😋";
        var sb = new StringBuilder("📦 <b>Oxirgi buyurtmalaringiz</b>\n");
        foreach (var o in orders)
        {
            // Each entry shows id, creation time as day.month hour:minute ("—" when missing), the
            // amount from OrderMath.Payable and the stage label from StatusLabel.
            sb.Append("\n<b>#").Append(o.Id).Append("</b> · ")
                .Append(o.CreatedAt?.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture) ?? "—")
                .Append(" · ").Append(Money(OrderMath.Payable(o))).Append('\n')
                .Append("   ").Append(StatusLabel(o)).Append('\n');
        }
        return sb.ToString();
    }
}
