/*
 * Lists installed Windows printers and prints receipt and kitchen text through the printer driver
 * by rendering it as a WPF visual. Every print entry point funnels into DriverPrint. DriverPrint
 * validates its input, runs the real work on a dedicated STA thread and waits for it, then
 * rethrows any failure on the caller's thread. On that thread the named queue is found and its
 * status checked. A page is built at the driver's printable width, and the page size is written
 * into the print ticket before PrintVisual. PrintForRole picks receipt styling and a logo for the
 * cashier role, and kitchen styling for any other role.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Printing;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CYLABEX.Models;

namespace CYLABEX.Services;

public static class WindowsPrinterService
{
    private const uint PRINTER_ENUM_LOCAL = 0x00000002;
    private const uint PRINTER_ENUM_CONNECTIONS = 0x00000004;
    /// <summary>
    /// This is 72 mm in WPF units: 72 / 25.4 × 96 ≈ 272.126. It serves both as the fallback and as
    /// the upper limit for the printable width.
    /// </summary>
    internal const double Printable80mm = 272.12598425196853; // WPF unit = 1/96 inch

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_4
    {
        public string pPrinterName;
        public string pServerName;
        public uint Attributes;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(
        uint Flags,
        string? Name,
        uint Level,
        nint pPrinterEnum,
        uint cbBuf,
        out uint pcbNeeded,
        out uint pcReturned
    );

    public static IReadOnlyList<string> GetInstalledPrinters()
    {
        var flags = PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS;

        // This is a sizing call: with no buffer, the API reports the byte count it needs through
        // needed, so its return value is not checked here.
        EnumPrinters(flags, null, 4, IntPtr.Zero, 0, out uint needed, out uint _);
        if (needed == 0)
            return Array.Empty<string>();

        nint buffer = Marshal.AllocHGlobal((int)needed);

        try
        {
            // The second call fills the buffer of the reported size. A failure here raises a
            // Win32Exception carrying the system error code.
            if (!EnumPrinters(flags, null, 4, buffer, needed, out needed, out uint returned))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            var result = new List<string>();
            int itemSize = Marshal.SizeOf<PRINTER_INFO_4>();
            nint ptr = buffer;

            // Records lie end to end from the start of the buffer, so the pointer steps by the
            // struct size. PtrToStructure copies each name into a managed string before the buffer
            // is freed in finally.
            for (int i = 0; i < returned; i++)
            {
                var info = Marshal.PtrToStructure<PRINTER_INFO_4>(ptr);

                if (!string.IsNullOrWhiteSpace(info.pPrinterName))
                    result.Add(info.pPrinterName);

                ptr += itemSize;
            }

            // A name reported both as local and as a connection appears only once, since
            // duplicates are compared ignoring case. The list is then sorted.
            return result
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(x => x)
                .ToList();
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public static void PrintTestReceipt(
        string printerName,
        string restaurantName,
        string printerRole,
        string paperWidth = "80mm",
        string fontFamily = "Consolas",
        double fontSize = 10,
        bool bold = false,
        string textAlignment = "Left",
        string lineSpacing = "Normal",
        string background = "White",
        string logoSize = "Medium")
    {
        if (string.IsNullOrWhiteSpace(printerName))
            throw new InvalidOperationException("Printer tanlanmagan.");

        // The sample receipt is composed with the markup builder and sent through the same
        // DriverPrint path as real receipts, but without a logo.
        var markup = new ReceiptMarkup.Builder()
            .Title(restaurantName)
            .Small("CYLABEX")
            .ThickDivider()
            .Big("TEST CHEK")
            .Row("Printer turi", printerRole)
            .Row("Printer", printerName)
            .Row("Vaqt", DateTime.Now.ToString("dd.MM.yyyy HH:mm"))
            .Divider()
            .Row("2 x Manti", "40 000 so'm")
            .Row("1 x Choy", "5 000 so'm")
            .Total("JAMI", "45 000 so'm")
            .ThickDivider()
            .Center("Printer to'g'ri ishlayapti")
            .ToString();

        DriverPrint(printerName, markup, null, "CYLABEX Test", paperWidth, fontFamily, fontSize,
            bold, textAlignment, lineSpacing, background, logoSize);
    }

    public static void RawPrintReceipt(string printerName, string text, string? logoPath = null,
        string paperWidth = "80mm", string fontFamily = "Consolas", double fontSize = 10,
        bool bold = false, string textAlignment = "Left", string lineSpacing = "Normal",
        string background = "White", string logoSize = "Medium")
    {
        DriverPrint(printerName, text, logoPath, "CYLABEX Receipt", paperWidth,
            fontFamily, fontSize, bold, textAlignment, lineSpacing, background, logoSize);
    }

    public static void RawPrint(
        string printerName,
        string text,
        string paperWidth = "80mm",
        string fontFamily = "Consolas",
        double fontSize = 10,
        bool bold = false,
        string textAlignment = "Left",
        string lineSpacing = "Normal",
        string background = "White")
    {
        DriverPrint(printerName, text, null, "CYLABEX Print", paperWidth,
            fontFamily, fontSize, bold, textAlignment, lineSpacing, background);
    }

    public static void PrintForRole(string printerName, string role, string text, AppSettings s)
    {
        // Only the role "Cashier", matched ignoring case, gets receipt styling and a logo. Every
        // other role string is printed with kitchen styling.
        if (role.Equals("Cashier", StringComparison.OrdinalIgnoreCase))
        {
            // A configured logo path wins; otherwise the bundled asset next to the executable is
            // used. BuildReceiptPage skips the logo if that file does not exist.
            var logoPath = !string.IsNullOrWhiteSpace(s.LogoPath)
                ? s.LogoPath
                : Path.Combine(AppContext.BaseDirectory, "Assets", "CYLABEX_logo.png");

            RawPrintReceipt(printerName, text, logoPath, s.ReceiptPaperWidth, s.ReceiptFontFamily,
                s.ReceiptFontSize, s.ReceiptBold, s.ReceiptTextAlignment, s.ReceiptLineSpacing,
                s.ReceiptBackground, s.ReceiptLogoSize);
            return;
        }

        var kitchen = KitchenStyle.Of(s);
        // Kitchen slips are always left-aligned on the default white background, whatever the
        // receipt alignment setting says.
        RawPrint(printerName, text, kitchen.PaperWidth, kitchen.FontFamily, kitchen.FontSize,
            kitchen.Bold, "Left", kitchen.LineSpacing);
    }

    public sealed record KitchenStyle(string PaperWidth, string FontFamily, double FontSize, bool Bold, string LineSpacing)
    {
        /// <summary>Oshxona sozlamalari; ko'rsatilmagan (bo'sh) maydon kassirnikini oladi.</summary>
        public static KitchenStyle Of(AppSettings s)
        {
            var paper = string.IsNullOrWhiteSpace(s.KitchenPaperWidth) ? s.ReceiptPaperWidth : s.KitchenPaperWidth;
            var font = string.IsNullOrWhiteSpace(s.KitchenFontFamily) ? s.ReceiptFontFamily : s.KitchenFontFamily;
            // The nullable size and bold settings fall back through ??, while the string settings
            // fall back when empty or whitespace. For example, KitchenFontFamily " " with
            // ReceiptFontFamily "Consolas" yields Consolas.
            var size = s.KitchenFontSize ?? s.ReceiptFontSize;
            var bold = s.KitchenBold ?? s.ReceiptBold;
            var spacing = string.IsNullOrWhiteSpace(s.KitchenLineSpacing) ? s.ReceiptLineSpacing : s.KitchenLineSpacing;
            return new KitchenStyle(paper, font, size, bold, spacing);
        }
    }

    public static void DriverPrint(
        string printerName,
        string text,
        string? logoPath = null,
        string documentName = "CYLABEX",
        string paperWidth = "80mm",
        string fontFamily = "Consolas",
        double fontSize = 10,
        bool bold = false,
        string textAlignment = "Left",
        string lineSpacing = "Normal",
        string background = "White",
        string logoSize = "Medium")
    {
        // Both checks run on the caller's thread, so bad input fails before any thread is started.
        if (string.IsNullOrWhiteSpace(printerName))
            throw new InvalidOperationException("Printer tanlanmagan.");

        if (string.IsNullOrWhiteSpace(text))
            throw new InvalidOperationException("Print matni bo'sh.");

        Exception? failure = null;

        var thread = new Thread(() =>
        {
            try { DriverPrintSta(printerName, text, logoPath, documentName, paperWidth, fontFamily, fontSize, bold, textAlignment, lineSpacing, background, logoSize); }
            catch (Exception ex) { failure = ex; }
        });

        // WPF printing objects need a single-threaded apartment, so the work runs on a fresh STA
        // thread whatever thread the caller is on.
        thread.SetApartmentState(ApartmentState.STA);
        // The caller blocks on Join, so DriverPrint is synchronous and returns only after the
        // worker has finished printing or failed.
        thread.IsBackground = false;
        thread.Start();
        thread.Join();

        if (failure is not null)
            ExceptionDispatchInfo.Capture(failure).Throw();
    }

    private static void DriverPrintSta(
        string printerName,
        string text,
        string? logoPath,
        string documentName,
        string paperWidth,
        string fontFamily,
        double fontSize,
        bool bold,
        string textAlignment,
        string lineSpacing,
        string background,
        string logoSize)
    {
        using var server = new LocalPrintServer();
        PrintQueue? queue = null;
        Exception? queueError = null;

        try
        {
            // The printer name may match either the full name or the short queue name, ignoring
            // case. The queues not chosen are released here, the chosen one after printing.
            using var queues = server
                .GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
            queue = queues.FirstOrDefault(q =>
                    string.Equals(q.FullName, printerName, StringComparison.CurrentCultureIgnoreCase) ||
                    string.Equals(q.Name, printerName, StringComparison.CurrentCultureIgnoreCase));
            foreach (var other in queues)
                if (!ReferenceEquals(other, queue)) other.Dispose();
        }
        catch (Exception ex)
        {
            queueError = ex;
            AppLog.Error("Windows printerlar ro'yxatini o'qib bo'lmadi", ex);
        }

        // A lookup exception is logged and attached as the inner exception, so the caller sees
        // both the printer name and the underlying cause.
        if (queue is null)
            throw new InvalidOperationException(
                queueError is not null
                    ? $"Windows printer topilmadi: {printerName} ({queueError.Message})"
                    : $"Windows printer topilmadi: {printerName}",
                queueError);

        using var printerQueue = queue;
        // Refresh reloads the queue status, so the offline, error and out-of-paper checks below
        // reflect the current state rather than the state at enumeration.
        printerQueue.Refresh();

        if (printerQueue.IsOffline)
            throw new InvalidOperationException($"Printer OFFLINE holatda: {printerName}");

        if (printerQueue.IsInError)
            throw new InvalidOperationException($"Printer xato holatida: {printerName}");

        if (printerQueue.IsOutOfPaper)
            throw new InvalidOperationException($"Printerda qog'oz yo'q: {printerName}");

        var dialog = new System.Windows.Controls.PrintDialog
        {
            PrintQueue = printerQueue,
            PrintTicket = printerQueue.DefaultPrintTicket ?? new PrintTicket()
        };

        // The page is laid out before the ticket is changed, because the ticket's page height
        // comes from the measured content height.
        var (page, pageHeight, pageWidth, pageNarrow) = BuildReceiptPage(
            text, logoPath, paperWidth, fontFamily, fontSize, bold, textAlignment,
            lineSpacing, background, logoSize, PrintableWidth(printerQueue, dialog.PrintTicket, Printable80mm));

        try
        {
            var ticket = dialog.PrintTicket ?? new PrintTicket();
            // Adds a small bottom margin and rounds up. A 412.3-unit layout gets a 423-unit page
            // on 80 mm paper and a 419-unit page on 58 mm paper.
            double fixedPageHeight = Math.Ceiling(pageHeight + (pageNarrow ? 6 : 10));
            // The media width is the nominal paper width (302.4 or 219.2), not the printable
            // width.
            ticket.PageMediaSize = new PageMediaSize(pageWidth, fixedPageHeight);
            ticket.PageOrientation = PageOrientation.Portrait;
            dialog.PrintTicket = ticket;
        }
        catch
        {
            // Driver custom page mediani qo'llamasa ham o'z page size bilan chop etamiz.
        }

        dialog.PrintVisual(page, documentName);
    }

    internal static (FrameworkElement Page, double Height, double Width, bool Narrow) BuildReceiptPage(
        string text, string? logoPath, string paperWidth, string fontFamily, double fontSize,
        bool bold, string textAlignment, string lineSpacing, string background,
        string logoSize, double printableWidth)
    {
        // Only "58mm", matched ignoring case, selects the narrow layout. Any other paper width
        // string, known or not, uses the 80 mm layout.
        bool narrow = string.Equals(paperWidth, "58mm", StringComparison.OrdinalIgnoreCase);
        double pageWidth = narrow ? 219.2 : 302.4;
        // Narrow paper ignores the driver's width and uses a fixed 170-unit column. Wide paper
        // keeps 10 units of margin in total, so a 272.13 printable width leaves 252.13 for
        // content.
        double usableWidth = narrow ? pageWidth : printableWidth;
        double contentWidth = narrow ? 170.0 : usableWidth - 20.0;
        var stack = new StackPanel
        {
            Width = contentWidth,
            Background = string.Equals(background, "LightGray", StringComparison.OrdinalIgnoreCase)
                ? new SolidColorBrush(Color.FromRgb(245, 245, 245))
                : Brushes.White,
            Margin = narrow ? new Thickness(0, 2, 0, 2) : new Thickness(3, 2, 3, 2)
        };

        // A missing or unreadable logo never blocks printing: a nonexistent path is skipped, and
        // load errors are swallowed by the catch.
        if (!string.IsNullOrWhiteSpace(logoPath) && File.Exists(logoPath))
        {
            try
            {
                var logo = new System.Windows.Controls.Image
                {
                    Source = LoadBitmap(logoPath),
                    Width = Math.Min(
                        string.Equals(logoSize, "Small", StringComparison.OrdinalIgnoreCase) ? (narrow ? 85 : 120) :
                        string.Equals(logoSize, "Large", StringComparison.OrdinalIgnoreCase) ? (narrow ? 145 : 210) :
                        (narrow ? 115 : 170), contentWidth * 0.82),
                    Height = 70,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 4)
                };

                stack.Children.Add(logo);
            }
            catch
            {
                // Logo yuklanmasa ham chek chiqariladi.
            }
        }

        // Text recognized as receipt markup is laid out by ReceiptVisual; anything else is printed
        // as one wrapped text block.
        if (ReceiptMarkup.IsMarkup(text))
        {
            // Strukturali matn chek maketida chiqariladi.
            stack.Children.Add(ReceiptVisual.Build(text, fontFamily, fontSize, bold, lineSpacing, contentWidth));
        }
        else
        {
            stack.Children.Add(new TextBlock
            {
            Text = text.Replace("\r\n", "\n"),
            FontFamily = new FontFamily(string.IsNullOrWhiteSpace(fontFamily) ? "Consolas" : fontFamily),
            FontSize = Math.Clamp(fontSize, ReceiptVisual.MinFontSize, ReceiptVisual.MaxFontSize),
            Foreground = Brushes.Black,
            Background = string.Equals(background, "LightGray", StringComparison.OrdinalIgnoreCase)
                ? new SolidColorBrush(Color.FromRgb(245, 245, 245))
                : Brushes.White,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = Math.Clamp(fontSize, ReceiptVisual.MinFontSize, ReceiptVisual.MaxFontSize) *
                (string.Equals(lineSpacing, "Compact", StringComparison.OrdinalIgnoreCase) ? 1.05 :
                 string.Equals(lineSpacing, "Wide", StringComparison.OrdinalIgnoreCase) ? 1.55 : 1.28),
            Width = contentWidth,
            TextAlignment = string.Equals(textAlignment, "Center", StringComparison.OrdinalIgnoreCase)
                ? System.Windows.TextAlignment.Center
                : System.Windows.TextAlignment.Left,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Thickness(0)
            });
        }

        // Measuring with unlimited height gives the natural content height, which sets the page
        // Grid height and, later, the ticket page height.
        stack.Measure(new Size(contentWidth, double.PositiveInfinity));
        // Adds padding and enforces an 80-unit minimum, so even a one-line slip gets a page at
        // least 80 units tall.
        double estimatedHeight = Math.Max(stack.DesiredSize.Height + (narrow ? 14 : 12), 80);
        var pageView = new Grid
        {
            Width = usableWidth,
            Height = estimatedHeight,
            Background = string.Equals(background, "LightGray", StringComparison.OrdinalIgnoreCase)
                ? new SolidColorBrush(Color.FromRgb(245, 245, 245))
                : Brushes.White
        };

        stack.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        stack.VerticalAlignment = VerticalAlignment.Top;
        pageView.Children.Add(stack);

        // The Grid is never shown in a window, so Measure, Arrange and UpdateLayout must run here
        // to give the visual a layout before it is printed.
        pageView.Measure(new Size(usableWidth, estimatedHeight));
        pageView.Arrange(new Rect(new Point(0, 0), new Size(usableWidth, estimatedHeight)));
        pageView.UpdateLayout();

        return (pageView, estimatedHeight, pageWidth, narrow);
    }

    /// <summary>Drayver bosiladigan maydon enini so'raydi; o'qib bo'lmasa yoki qiymat chegaradan
    /// tashqarida bo'lsa, zaxira kenglik qaytariladi.</summary>
    internal static double PrintableWidth(PrintQueue queue, PrintTicket? ticket, double fallback)
    {
        try
        {
            var capabilities = queue.GetPrintCapabilities(ticket);
            return ClampPrintableWidth(capabilities.PageImageableArea?.ExtentWidth, fallback);
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Printer bosiladigan kengligini o'qib bo'lmadi ({queue.Name}), 72 mm ishlatiladi", ex);
            return fallback;
        }
    }

    internal static double ClampPrintableWidth(double? reported, double fallback)
    {
        // A driver width is kept only if it lies between 150 and the fallback. A width of 200 is
        // kept, while null, 120 or 283.5 each yield the fallback.
        if (reported is double w && w >= 150 && w <= fallback)
            return w;
        return fallback;
    }

    private static BitmapSource LoadBitmap(string path)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not held open. Freeze then
        // makes the bitmap read-only and shareable across threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
