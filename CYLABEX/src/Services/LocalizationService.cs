using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace CYLABEX.Services;

/// <summary>
/// Dastur tili. Har bir matn o'zbek lotinida (uz-Latn) yozilgan; uz-Cyrl imlo qoidalari bilan
/// kirillga o'giriladi, ru-RU esa Assets/ru-RU.json jadvalidan olinadi (jadvalda yo'q matn o'zicha qoladi).
/// </summary>
public static class LocalizationService
{
    public const string Latin = "uz-Latn", Cyrillic = "uz-Cyrl", Russian = "ru-RU";

    public static string CurrentLanguage { get; private set; } = Latin;

    private static readonly Lazy<Dictionary<string, string>> RussianTable = new(LoadRussianTable);

    /// <summary>Unknown or empty values fall back to the source language.</summary>
    public static void SetLanguage(string? language) =>
        CurrentLanguage = language is Cyrillic or Russian ? language : Latin;

    /// <summary>Culture for dates and weekday names in the current language.</summary>
    public static CultureInfo DisplayCulture() => CultureInfo.GetCultureInfo(CurrentLanguage switch
    {
        Cyrillic => "uz-Cyrl-UZ",
        Russian => "ru-RU",
        _ => "uz-Latn-UZ"
    });

    public static string T(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return CurrentLanguage switch
        {
            Cyrillic => ToCyrillic(text),
            Russian => RussianTable.Value.TryGetValue(Key(text), out var ru) ? ru : text,
            _ => text
        };
    }

    /// <summary>
    /// Puts every text of a window into the current language. The Uzbek Latin original of each
    /// text is kept, so switching languages again starts from the source.
    /// </summary>
    public static void TranslateWindow(DependencyObject root) => WindowTexts.Translate(root);

    // Texts write the oʻ/gʻ mark in several ways ('‘’ʻ`); the table keys use the plain apostrophe.
    private static string Key(string text) =>
        text.Replace('‘', '\'').Replace('’', '\'').Replace('ʻ', '\'').Replace('`', '\'').Replace('ʼ', '\'');

    private static Dictionary<string, string> LoadRussianTable()
    {
        using var stream = typeof(LocalizationService).Assembly.GetManifestResourceStream("CYLABEX.ru-RU.json");
        var table = stream is null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
        if (table is null) AppLog.Warn("ru-RU tarjima jadvali topilmadi", null);
        var byKey = new Dictionary<string, string>();
        foreach (var (uz, ru) in table ?? new()) byKey[Key(uz)] = ru;
        return byKey;
    }

    private static bool IsMark(char c) => c is '\'' or '‘' or '’' or 'ʻ' or 'ʼ' or '`';
    private static bool IsVowel(char c) => "aeiouAEIOU".Contains(c);

    /// <summary>O'zbek lotin imlosidan kirillga, so'zma-so'z.</summary>
    internal static string ToCyrillic(string text)
    {
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            if (char.IsWhiteSpace(text[i])) { sb.Append(text[i++]); continue; }
            int end = i;
            while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
            var token = text[i..end];
            sb.Append(IsForeignToken(token) ? token : ConvertToken(token));
            i = end;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Kept as written: @names, addresses, file names, codes (letters touching digits, 3FA9B2) and
    /// tokens with letters the Uzbek alphabet lacks (c outside ch, w), e.g. CYLABEX, Ctrl+V.
    /// </summary>
    private static bool IsForeignToken(string token)
    {
        var lower = token.ToLowerInvariant();
        if (lower.IndexOfAny(['@', '\\', '_', 'w']) >= 0 || lower.Contains("://") || lower.Replace("ch", "").Contains('c')) return true;
        for (int k = 1; k < token.Length; k++)
        {
            char a = token[k - 1], b = token[k];
            if (char.IsAsciiLetter(a) && char.IsDigit(b) || char.IsDigit(a) && char.IsAsciiLetter(b)) return true;
            if (a == '.' && char.IsAsciiLetter(b) && k > 1 && char.IsAsciiLetter(token[k - 2])) return true;
        }
        return false;
    }

    private static string ConvertToken(string token)
    {
        var sb = new StringBuilder(token.Length);
        int i = 0;
        while (i < token.Length)
        {
            if (!char.IsAsciiLetter(token[i])) { sb.Append(token[i++]); continue; }
            // A word is a run of Latin letters with the marks standing between them (so'm, ma'lum).
            int end = i;
            while (end < token.Length && (char.IsAsciiLetter(token[end])
                   || IsMark(token[end]) && end + 1 < token.Length && char.IsAsciiLetter(token[end + 1]) && end > i))
                end++;
            sb.Append(ConvertWord(token[i..end]));
            i = end;
        }
        return sb.ToString();
    }

    private static string ConvertWord(string w)
    {
        var sb = new StringBuilder(w.Length);
        bool allUpper = w.Length > 1 && w.All(c => !char.IsLetter(c) || char.IsUpper(c));
        for (int j = 0; j < w.Length;)
        {
            char c = w[j], l = char.ToLowerInvariant(c);
            char n = j + 1 < w.Length ? char.ToLowerInvariant(w[j + 1]) : '\0';
            bool markNext = j + 1 < w.Length && IsMark(w[j + 1]);
            (string cyr, int used) = l switch
            {
                'o' when markNext => ("ў", 2),
                'g' when markNext => ("ғ", 2),
                's' when n == 'h' => ("ш", 2),
                'c' when n == 'h' => ("ч", 2),
                'y' when n == 'o' && j + 2 < w.Length && IsMark(w[j + 2]) => ("й", 1),
                'y' when n == 'o' => ("ё", 2),
                'y' when n == 'u' => ("ю", 2),
                'y' when n == 'a' => ("я", 2),
                'y' when n == 'e' => ("е", 2),
                't' when n == 's' && IsTse(w, j) => ("ц", 2),
                'e' when j == 0 || "aouAOU".Contains(w[j - 1]) => ("э", 1),
                _ when IsMark(c) => (j > 0 && char.ToLowerInvariant(w[j - 1]) == 's' && n == 'h' ? "" : "ъ", 1),
                _ => (Single(l), 1)
            };
            sb.Append(char.IsUpper(c) || allUpper ? cyr.ToUpperInvariant() : cyr);
            j += used;
        }
        return sb.ToString();
    }

    /// <summary>
    /// ts is ц in borrowed words (litsenziya, ofitsiant, tsex), but stays тс where a suffix meets a
    /// stem ending in t: ruxsatsiz, ketsa, ketsin.
    /// </summary>
    private static bool IsTse(string w, int j)
    {
        if (j == 0) return true;
        if (!IsVowel(w[j - 1]) || j + 2 >= w.Length) return false;
        var rest = w[(j + 2)..].ToLowerInvariant();
        return rest[0] is 'e' or 'i' && !rest.StartsWith("iz") && rest != "in";
    }

    private static string Single(char l) => l switch
    {
        'a' => "а", 'b' => "б", 'd' => "д", 'e' => "е", 'f' => "ф", 'g' => "г", 'h' => "ҳ", 'i' => "и",
        'j' => "ж", 'k' => "к", 'l' => "л", 'm' => "м", 'n' => "н", 'o' => "о", 'p' => "п", 'q' => "қ",
        'r' => "р", 's' => "с", 't' => "т", 'u' => "у", 'v' => "в", 'x' => "х", 'y' => "й", 'z' => "з",
        _ => l.ToString()
    };

    /// <summary>WPF side: walks the logical tree and sets each text; kept apart from the text rules.</summary>
    private static class WindowTexts
    {
        // (element, property) -> (Uzbek Latin source, text last put there)
        private static readonly ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, (string Source, string Shown)>> Seen = new();

        public static void Translate(DependencyObject root)
        {
            var visited = new HashSet<DependencyObject>();
            var stack = new Stack<DependencyObject>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var d = stack.Pop();
                if (!visited.Add(d)) continue;
                Visit(d);
                foreach (var child in LogicalTreeHelper.GetChildren(d))
                    if (child is DependencyObject o) stack.Push(o);
                if (d is TextBlock tb && tb.ReadLocalValue(TextBlock.TextProperty) == DependencyProperty.UnsetValue)
                    foreach (var inline in tb.Inlines) stack.Push(inline);
                if (d is ListView { View: GridView grid })
                    foreach (var column in grid.Columns) Set(column, GridViewColumn.HeaderProperty);
                if (d is FrameworkElement { ContextMenu: { } menu }) stack.Push(menu);
            }
        }

        private static void Visit(DependencyObject d)
        {
            switch (d)
            {
                case Window: Set(d, Window.TitleProperty); break;
                case TextBlock tb when tb.ReadLocalValue(TextBlock.TextProperty) != DependencyProperty.UnsetValue:
                    Set(d, TextBlock.TextProperty); break;
                case Run: Set(d, Run.TextProperty); break;
                case HeaderedContentControl: Set(d, HeaderedContentControl.HeaderProperty); break;
                case HeaderedItemsControl: Set(d, HeaderedItemsControl.HeaderProperty); break;
            }
            if (d is ContentControl and not Window) Set(d, ContentControl.ContentProperty);
            if (d is FrameworkElement) Set(d, FrameworkElement.ToolTipProperty);
        }

        /// <summary>
        /// Only plain strings set on the element itself are touched; bound values, templates' parts
        /// and user input stay. A text the program changed since the last pass is a new source.
        /// </summary>
        private static void Set(DependencyObject d, DependencyProperty p)
        {
            if (d.ReadLocalValue(p) is not string current || current.Length == 0 || BindingOperations.IsDataBound(d, p))
                return;
            var texts = Seen.GetOrCreateValue(d);
            var source = texts.TryGetValue(p, out var known) && known.Shown == current ? known.Source : current;
            var shown = T(source);
            texts[p] = (source, shown);
            if (shown != current) d.SetValue(p, shown);
        }
    }
}
