/*
 * Runs the admin page of the main window. RefreshAdmin turns the shared store.Data collections
 * into display-only anonymous rows for each admin list and counter. Handlers find the chosen
 * record by reading the Id property of the selected row and looking it up again in store.Data.
 * Each handler that changes data saves through store.Save and then rebuilds the views that depend
 * on it. Stock-system switching keeps two checkboxes, a label and a status text in step with one
 * setting. Menu photos are shrunk to at most 420 px, stored as base64 JPEG text and decoded back
 * into frozen images.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CYLABEX.Models;
using CYLABEX.Services;
using System.Runtime.CompilerServices;

namespace CYLABEX
{
    public partial class MainWindow
    {
        // ===== ADMIN BOSHQARUVI =====
        private void RefreshAdmin()
        {
            // Each row is an anonymous object that carries Id so handlers can read it back by
            // reflection; the PIN column never shows the PIN, only whether the user must change
            // it.
            AdminUsersList.ItemsSource = store.Data.Users.Select(u => new { u.Id, u.Name, Pin = u.MustChangePin ? LocalizationService.T("PIN: almashtirilishi kerak") : "PIN: ••••", Role = UserRoleName(u) }).ToList();
            AdminUsersCount.Text = $"{store.Data.Users.Count} ta";
            // Items sold by weight show their price per kg; the status column reads ACTIVE or STOP
            // from the Active flag.
            AdminMenuList.ItemsSource = store.Data.Menu.Select(m => new { m.Id, m.Name, Category = m.Category + " • " + m.PrinterGroup, Price = m.SoldByWeight ? Money(m.Price) + " / kg" : Money(m.Price), Status = m.Active ? "ACTIVE" : "STOP" }).ToList();
            AdminMenuCount.Text = $"{store.Data.Menu.Count} ta taom";
            AdminOpenTables.Text = store.Data.Tables.Count(t => t.IsOpen).ToString();
            // Only payments dated today by local clock and not cancelled are summed.
            AdminPaymentsToday.Text = Money(store.Data.Payments.Where(x => x.Time.Date == DateTime.Today && !x.Cancelled).Sum(x => x.Amount));
            // Only the 20 newest audit entries are listed here, and the cancelled list below shows
            // only the 10 newest orders.
            AdminAuditList.ItemsSource = store.Data.AuditLog.OrderByDescending(x => x.Time).Take(20).Select(x => new { Vaqt = x.Time.ToString("HH:mm"), Xodim = x.User, Amal = x.Action, Tafsilot = x.Detail }).ToList();
            AdminCancelledList.ItemsSource = store.Data.CancelledOrders.OrderByDescending(x => x.Time).Take(10).Select(x => new { Vaqt = x.Time.ToString("dd.MM HH:mm"), Stol = $"Stol {x.TableNo}", Sabab = x.Reason, Summa = Money(x.Amount) }).ToList();
            AdminHallsList.ItemsSource = store.Data.Halls.OrderBy(x => x.Id).Select(x => new { x.Id, Text = $"{x.Name}   •   xizmat {x.ServicePercent:0.##}%" }).ToList();
            // Tables are ordered by hall, then by number. A table whose HallId matches no hall is
            // labelled "Zal", and a blank table name falls back to its number, so number 5 shows
            // as "Stol 5".
            AdminTablesList.ItemsSource = store.Data.TableDefinitions.OrderBy(x => x.HallId).ThenBy(x => x.Number).Select(t => new { t.Id, Text = (store.Data.Halls.FirstOrDefault(h => h.Id == t.HallId)?.Name ?? "Zal") + " • " + (string.IsNullOrWhiteSpace(t.Name) ? $"Stol {t.Number}" : t.Name), t.Number }).ToList();
            // Without this the list would show each anonymous row's ToString rather than its Text
            // field.
            AdminTablesList.DisplayMemberPath = "Text";
            AdminRolesList.ItemsSource = store.Data.Roles.OrderBy(x => x.Id).ToList();
            AdminCategoriesList.ItemsSource = store.Data.Categories.OrderBy(x => x.Priority).ThenBy(x => x.Name).Select(x => new { x.Id, Text = $"{x.Name}   •   tartib {x.Priority}   •   {x.ItemsPerRow} ta/qator   •   {x.PrinterGroup}   •   {(x.Active ? "SOTUVDA" : "YASHIRIN")}" }).ToList();
            // Stock is shown with up to three decimals; if UnitId matches no unit, the symbol is
            // null and the text simply ends after the quantity.
            AdminIngredientsList.ItemsSource = store.Data.Ingredients.OrderBy(x => x.Name).Select(x => new { x.Id, Text = $"{x.Name}   •   {x.Type}   •   {x.StockQty:0.###} {store.Data.Units.FirstOrDefault(u => u.Id == x.UnitId)?.Symbol}" }).ToList();
            AdminRecipesList.ItemsSource = store.Data.Recipes.OrderBy(x => x.Name).Select(x => new { x.Id, Text = $"{x.Name}   •   {x.Lines.Count} ta ingredient" }).ToList();
            AdminPaymentsList.ItemsSource = store.Data.PaymentTypes.OrderBy(x => x.Id).Select(x => new { x.Id, Text = $"{x.Name}   •   {x.Method}   •   {x.Account}   •   {LocalizationService.T(x.Active ? "FAOL" : "NOFAOL")}" }).ToList();
            // The same texts are set in SetStockSystemEnabled, so the page looks the same after a
            // reload as after a toggle.
            StockSystemEnabledInput.IsChecked = store.Data.Settings.StockSystemEnabled;
            AdminSidebarStockToggle.IsChecked = store.Data.Settings.StockSystemEnabled;
            AdminSidebarStockToggle.Content = store.Data.Settings.StockSystemEnabled ? "Stok tizimi YOQILGAN" : "Stok tizimi O'CHIRILGAN";
            StockSystemStatusText.Text = store.Data.Settings.StockSystemEnabled ? "YOQILGAN - qoldiq va retsept chiqimi ishlaydi" : "O'CHIRILGAN - qoldiq hisoblanmaydi";
        }
        private void AdminRefresh_Click(object s, RoutedEventArgs e) => RefreshAdmin();

        /// <summary>
        /// A non-blank RoleName wins, otherwise the Role value's name is used; the last-admin check
        /// relies on this, so a user counts as Admin through either field.
        /// </summary>
        private string UserRoleName(PosUser u) => string.IsNullOrWhiteSpace(u.RoleName) ? u.Role.ToString() : u.RoleName;
        private void DeleteEmployee_Click(object s, RoutedEventArgs e)
        {
            if (AdminUsersList.SelectedItem == null) { Msg.Show("Avval xodimni tanlang."); return; }
            // The selected row is an anonymous type, so Id can only be read through reflection.
            int id = (int)AdminUsersList.SelectedItem.GetType().GetProperty("Id").GetValue(AdminUsersList.SelectedItem);
            var u = store.Data.Users.FirstOrDefault(x => x.Id == id);
            if (u == null) return;
            // The user who is signed in now cannot delete their own record.
            if (store.CurrentUser?.Id == u.Id) { Msg.Show("Hozir tizimga kirgan xodimni o'chirib bo'lmaydi."); return; }
            // Admin is matched ignoring case. With two admins one may be removed, but the only
            // remaining one may not.
            if (UserRoleName(u).Equals("Admin", StringComparison.OrdinalIgnoreCase) && store.Data.Users.Count(x => UserRoleName(x).Equals("Admin", StringComparison.OrdinalIgnoreCase)) <= 1)
            { Msg.Show("Oxirgi Admin xodimini o'chirib bo'lmaydi."); return; }
            if (Msg.Show(u.Name + " xodimi o'chirilsinmi?", "CYLABEX", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // The audit entry is written before removal, while u still holds the name to record.
            Audit("USER_DELETE", "USER", u.Name);
            store.Data.Users.Remove(u);
            store.Save();
            RefreshAdmin();
        }

        /// <summary>
        /// Both toggle handlers come through here with their own checkbox state, and this method
        /// copies it to the other control so the two never disagree. After saving, permissions and
        /// stock views are rebuilt because they depend on this flag.
        /// </summary>
        private void SetStockSystemEnabled(bool enabled)
        {
            store.Data.Settings.StockSystemEnabled = enabled;
            StockSystemEnabledInput.IsChecked = enabled;
            AdminSidebarStockToggle.IsChecked = enabled;
            AdminSidebarStockToggle.Content = enabled ? "Stok tizimi YOQILGAN" : "Stok tizimi O'CHIRILGAN";
            StockSystemStatusText.Text = enabled ? "YOQILGAN - qoldiq va retsept chiqimi ishlaydi" : "O'CHIRILGAN - qoldiq hisoblanmaydi";
            Audit("STOCK_SYSTEM", "SETTINGS", enabled ? "YOQILDI" : "O'CHIRILDI");
            store.Save();
            ApplyPermissions();
            RefreshStock();
        }

        private void StockSystemEnabledInput_Click(object s, RoutedEventArgs e)
            => SetStockSystemEnabled(StockSystemEnabledInput.IsChecked == true);

        private void AdminSidebarStockToggle_Click(object s, RoutedEventArgs e)
            => SetStockSystemEnabled(AdminSidebarStockToggle.IsChecked == true);

        private static ImageSource ImageFromBase64(string value)
        {
            // A blank value, bad base64 or undecodable data all return null, so callers must
            // accept a missing image.
            if (string.IsNullOrWhiteSpace(value)) return null;
            try
            {
                var data = Convert.FromBase64String(value);
                using var ms = new System.IO.MemoryStream(data);
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                // OnLoad reads every pixel during EndInit, so the stream can be disposed on
                // return. Freeze then makes the image read-only and usable from other threads.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                // Decode width matches the 420 px limit used when photos are stored, so larger
                // stored images are not kept in memory at full size; a narrower one keeps its own
                // width rather than being enlarged.
                var width = System.Windows.Media.Imaging.BitmapDecoder.Create(ms, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.None).Frames[0].PixelWidth;
                // The probing decoder moved the stream, so it is rewound for BitmapImage to read
                // from the start.
                ms.Position = 0;
                if (width > 420) image.DecodePixelWidth = 420;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch { return null; }
        }
        private static string ImageFileToBase64(string file)
        {
            var source = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(file), System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            // The scale comes from the longer side. A 1000×500 image gives 0.42 and becomes
            // 420×210, while a smaller image gets 1 and is never enlarged.
            double scale = Math.Min(1d, 420d / Math.Max(source.PixelWidth, source.PixelHeight));
            System.Windows.Media.Imaging.BitmapSource output = source;
            if (scale < 1) output = new System.Windows.Media.Imaging.TransformedBitmap(source, new ScaleTransform(scale, scale));
            // Every source format is re-encoded as JPEG at quality 82, so transparency is not
            // kept.
            var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 82 };
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(output));
            using var ms = new System.IO.MemoryStream();
            encoder.Save(ms);
            return Convert.ToBase64String(ms.ToArray());
        }
        private void ChooseMenuItemImage_Click(object s, RoutedEventArgs e)
        {
            if (AdminMenuList.SelectedItem == null) { Msg.Show(LocalizationService.T("Avval taomni tanlang.")); return; }
            int id = (int)AdminMenuList.SelectedItem.GetType().GetProperty("Id").GetValue(AdminMenuList.SelectedItem);
            var item = store.Data.Menu.FirstOrDefault(x => x.Id == id);
            if (item == null) return;
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = LocalizationService.T("Mahsulot rasmini tanlang"), Filter = "Rasm fayllari|*.png;*.jpg;*.jpeg;*.webp;*.bmp|Barcha fayllar|*.*" };
            if (dialog.ShowDialog() != true) return;
            try
            {
                // The item changes only if conversion succeeds. An unreadable or unsupported file
                // throws, the handler below shows the error, and nothing is saved.
                item.ImageBase64 = ImageFileToBase64(dialog.FileName);
                store.Save();
                Audit("MENU_IMAGE", "MENU", item.Name);
                RefreshAdmin();
                RenderMenu();
            }
            catch (Exception ex) { Msg.Show(LocalizationService.T("Rasmni yuklab bo'lmadi") + ": " + ex.Message); }
        }
        private void ToggleMenuItem_Click(object s, RoutedEventArgs e)
        {
            if (AdminMenuList.SelectedItem == null) return;
            int id = (int)AdminMenuList.SelectedItem.GetType().GetProperty("Id").GetValue(AdminMenuList.SelectedItem);
            var item = store.Data.Menu.FirstOrDefault(x => x.Id == id);
            if (item == null) return;
            // The flip is saved, then the category and menu screens, the admin lists and the stock
            // view are rebuilt so every view shows the new status.
            item.Active = !item.Active;
            Audit("MENU_STATUS", "MENU", item.Name + ": " + (item.Active ? "FAOL" : "STOP"));
            store.Save(); RenderCategories(); RenderMenu(); RefreshAdmin(); RefreshStock();
        }

    }
}
