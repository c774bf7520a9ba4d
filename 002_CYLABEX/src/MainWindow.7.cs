using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Net.Sockets;

namespace CYLABEX;

public partial class MainWindow
{
    private ImageSource? _restaurantLogoSource;

    private void ConfigureInputBot()
    {
        // The bot config is loaded from disk only once per window. Later changes have to go
        // through SyncBotConfigFromSettings.
        if (!_botConfigLoaded)
        {
            BotConfig = BotService.Load(SettingsPath);
            _botConfigLoaded = true;
        }
    }

    private void LoadBotSettingsIntoUi()
    {
        ConfigureInputBot();
        PopulateSettingsInputsFromConfig();
        FillMenuCategoryFilter();
    }

    private void SyncBotConfigFromSettings()
    {
        var root = SettingsJsonOrDefault();
        // Each value keeps the current config value when the key is absent.
        BotConfig.Enabled = SettingCore.Bool(root, SettingKeys.Bot, BotConfig.Enabled, true);
        BotConfig.BotToken = SettingCore.String(root, SettingKeys.BotToken, BotConfig.BotToken);
        BotConfig.AdminId = SettingCore.Int(root, SettingKeys.BotAdminId, BotConfig.AdminId);
        BotConfig.Host = SettingCore.String(root, SettingKeys.BotHost, BotConfig.Host);
        BotConfig.Port = SettingCore.Int(root, SettingKeys.BotPort, BotConfig.Port);
        BotConfig.ReceiveDeliveryByDefault = SettingCore.Bool(root, SettingKeys.BotDeliveryDefault, BotConfig.ReceiveDeliveryByDefault, true);
        BotConfig.ReceiveTableByDefault = SettingCore.Bool(root, SettingKeys.BotTableDefault, BotConfig.ReceiveTableByDefault, false);
        BotConfig.ReceiveTakeawayByDefault = SettingCore.Bool(root, SettingKeys.BotTakeawayDefault, BotConfig.ReceiveTakeawayByDefault, false);
        BotConfig.AutoAcceptOrders = SettingCore.Bool(root, SettingKeys.BotAutoAccept, BotConfig.AutoAcceptOrders, false);
        BotConfig.ShowPostsLatestFirst = SettingCore.Bool(root, SettingKeys.BotNewest, BotConfig.ShowPostsLatestFirst, true);
        BotConfig.PostsRows = SettingCore.Int(root, SettingKeys.BotPostsRows, BotConfig.PostsRows, true);
        BotConfig.LogsRows = SettingCore.Int(root, SettingKeys.BotLogsRows, BotConfig.LogsRows, true);
        BotConfig.MenuRows = SettingCore.Int(root, SettingKeys.BotMenuRows, BotConfig.MenuRows, true);
        BotConfig.MenuColumns = SettingCore.Int(root, SettingKeys.BotMenuColumns, BotConfig.MenuColumns, true);
        BotConfig.ProductImageWidth = SettingCore.Int(root, SettingKeys.BotImageWidth, BotConfig.ProductImageWidth, true);
        BotConfig.ProductImageHeight = SettingCore.Int(root, SettingKeys.BotImageHeight, BotConfig.ProductImageHeight, true);
        BotConfig.ResizeProductImages = SettingCore.Bool(root, SettingKeys.BotResize, BotConfig.ResizeProductImages, true);
        BotConfig.ShowProductDescription = SettingCore.Bool(root, SettingKeys.BotShowDescription, BotConfig.ShowProductDescription, true);
        BotConfig.AutoBackupBeforeMenuChange = SettingCore.Bool(root, SettingKeys.BotBackup, BotConfig.AutoBackupBeforeMenuChange, true);
    }

    private string InputBotUrl()
    {
        var root = SettingsJsonOrDefault();
        // "ServerUrl" is checked before "BackendUrl". After that comes the first detected LAN
        // address, then the local default on port 5160.
        var url = TryGetSettingsString(root, "ServerUrl") ?? TryGetSettingsString(root, "BackendUrl") ?? "";
        if (string.IsNullOrWhiteSpace(url))
        {
            var detected = DetectSettingsLanCandidates().Select(c => c.Url).FirstOrDefault();
            url = string.IsNullOrWhiteSpace(detected) ? "http://127.0.0.1:5160" : detected;
        }
        return url.TrimEnd('/');
    }

    private string InputBotToken()
    {
        var root = SettingsJsonOrDefault();
        // The first present key wins, in this order: "ApiKey", "ApiSecret", "ClientApiKey".
        return TryGetSettingsString(root, "ApiKey")
            ?? TryGetSettingsString(root, "ApiSecret")
            ?? TryGetSettingsString(root, "ClientApiKey")
            ?? "";
    }

    private string ProductImagePath(int menuItemId)
    {
        var owner = CurrentEmployee?.FullName ?? CurrentEmployee?.Name ?? "unknown";
        // Characters invalid in file names become underscores between the parts, and spaces are
        // replaced too, so "Ali Valiyev" becomes "Ali_Valiyev".
        var fileName = string.Join("_", owner.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries))
            .Replace(" ", "_");
        return ProductImageFilePaths.ForMenuItem(
            KassaAppPaths.OrdersImagesDir,
            menuItemId,
            owner,
            fileName);
    }


    private void ApplyPostCard(object sender, RoutedEventArgs e)
    {
        // The post is taken from the Tag first, then from the binding. The result is written back
        // to the Tag so that later lookups find it directly.
        CommunityPost? post =
            (sender as FrameworkElement)?.Tag as CommunityPost ??
            GetBoundCommunityPost(sender);

        if (post == null) return;

        if (sender is TextBox txt)
            txt.Tag = post;

        if (sender is TextBlock txtBlock)
            txtBlock.Tag = post;
    }

    private async Task CreateShopifyOrderFromCommunityPostAsync(CommunityPost post)
    {
        await ApplyInputOrderAsync(
            post,
            forceInputNotification: false,
            requestCourier: post.Type.Equals("delivery", StringComparison.OrdinalIgnoreCase)
        );
    }

    private void ApplyInputSettings(string json, bool reconnect) =>
        ApplyOrderBotSettings(json, reconnect);

    private async Task ApplyOrderBotSettingAsync()
    {
        if (BotService.IsRunning)
            await BotService.SendMessageAsync(BotConfig.AdminId, "POS sozlamasi yangilandi.");
    }

    private void CreateCategory_Click(object sender, RoutedEventArgs e)
    {
        var categoryInput = new TextInputDialog(
            "Kategoriya",
            "Kategoriya nomi"
        )
        {
            Owner = this
        };

        if (categoryInput.ShowDialog() != true ||
           string.IsNullOrWhiteSpace(categoryInput.InputText))
        {
            return;
        }

        // sort_order becomes the current maximum plus one, so a new category goes last. The first
        // one gets 1.
        var categoryId = Db.ExecuteScalar(
            @"
            INSERT INTO
                product_categories
            (
                name,
                active,
                sort_order
            )
            VALUES
            (
                @name,
                1,
                (
                    SELECT
                        COALESCE(
                            MAX(sort_order),
                            0
                        ) + 1
                    FROM
                        product_categories
                )
            );

            SELECT last_insert_rowid();
            ",
            new()
            {
                ["@name"] =
                    categoryInput.InputText.Trim()
            }
        );
    }


    private void QueueOrderForBot(
        PosOrder order,
        List<OrderLine> newLines,
        bool forceInputNotification,
        bool requestCourier)
    {
        return;
    }


    /// <summary>
    /// Sends a placeholder with Id 0, which SendOrderToInputAsync rejects at once, so this call
    /// never posts anything. Errors are swallowed.
    /// </summary>
    private async Task SendQueuedOrdersOnceAsync()
    {
        try
        {
            var order =
                new PosOrder
                {
                    Id = 0,
                    Table = 0,
                    Type = "takeaway",
                    Status = "new",
                    GuestName = ""
                };

            await SendOrderToInputAsync(
                order,
                forceInputNotification: false
            );
        }
        catch
        {
        }
    }


    private async Task SendOrderToInputAsync(
        PosOrder order,
        bool forceInputNotification)
    {
        // Only a node currently acting as server posts orders, and only for orders with a positive
        // id.
        if (!PosNodeRole.IsServerNow() ||
            order.Id <= 0)
        {
            return;
        }

        // The full product list is sent along with every order.
        var products =
            Db.Query(
                @"
                SELECT
                    category_id
                           AS categoryId,

                    name
                           AS name,

                    amount
                           AS amount,

                    image_path
                           AS imagePath,

                    active

                FROM
                    product_list
                ",
                OpenSqlite
            )
            .Select(row => new
            {
                menu_item_id = ShoppyMenuProductId(row),
                category_id = DbValue.Int(
                    row,
                    "categoryId",
                    row["category_id"]
                ),
                name = DbValue.String(
                    row,
                    "name"
                ),
                price = DbValue.Decimal(
                    row,
                    "amount",
                    row["amount"]
                ),
                image_path = DbValue.String(
                    row,
                    "imagePath",
                    row["image_path"]
                ),
                active = DbValue.Bool(
                    row,
                    "active"
                )
            })
            .ToList();

        await ShoppyApiClient.PostJsonAsync(
            "/api/client/orders",
            new
            {
                id = order.Id,
                number = order.Number,
                table = order.Table,
                type = order.Type,
                guest_name = order.GuestName,
                guest_phone = order.GuestPhone,
                guest_address = order.GuestAddress,
                guest_note = order.GuestNote,
                status = order.Status,
                products
            }
        );
    }

    private Grid CreatePostRow(CommunityPost item)
    {
        string shortLine = item.Title
            .Replace("\r", " \u00b7 ")
            .Replace("\n", " \u00b7 ");

        // Titles longer than 64 characters are cut to 61 plus "...", giving exactly 64.
        if (shortLine.Length > 64)
            shortLine = shortLine[..61] + "...";

        return new Grid()
        {
            Height = 66,
            ColumnDefinitions =
            {
                new ColumnDefinition(),
                new ColumnDefinition { Width = GridLength.Auto }
            },
            Children =
            {
                new TextBlock
                {
                    // Any status code other than the three known ones is shown as ERROR.
                    Text = $"{(item.StatusCode == "moved" ? "MOVED" : item.StatusCode == "unprocessed" ? "UNPROCESSED" : item.StatusCode == "new" ? "NEW" : "ERROR")}\n{shortLine}",
                    FontSize = 12.2,
                    Foreground = new SolidColorBrush(Color.FromRgb(28,28,28)),
                    Padding = new Thickness(10),
                    VerticalAlignment = VerticalAlignment.Center
                },
                Tablet(new StackPanel(), p =>
                {
                    Grid.SetColumn(p,1);
                    p.VerticalAlignment = VerticalAlignment.Center;

                    // Posts that have already moved get no transfer button.
                    if (item.StatusCode != "moved")
                    {
                        p.Children.Add(Btn("POSGA O'TKAZISH", (_,_) =>
                            _ = ApplyOrderBotActionAsync(item, false, false)));
                    }

                    p.Children.Add(Btn("BEKOR QILISH", (_,_) =>
                        MessageBox.Show(
                            "Bu funksiya hozircha yoniq emas.",
                            "Restoran",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information)));
                })
            }
        };
    }
}
