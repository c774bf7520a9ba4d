using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CYLABEX.Services;

/// <summary>
/// Rich (styled) receipt content carried as a plain string. A receipt whose text starts with
/// <see cref="Signature"/> is markup that <see cref="Parse"/> reads back into styled lines; any other
/// text stays a plain string.
///
/// Content is pure data: built by <see cref="ReceiptFormatter"/> / <see cref="Builder"/>,
/// parsed back by <see cref="Parse"/>. Nothing here touches a printer.
/// </summary>
public static class ReceiptMarkup
{
    /// <summary>Marks a receipt body as rich.</summary>
    public const string Signature = "#NORLERIA2";

    /// <summary>
    /// Leading whitespace is ignored before the signature check, matching Parse, which also trims
    /// the start.
    /// </summary>
    public static bool IsMarkup(string text) => text != null && text.TrimStart().StartsWith(Signature, StringComparison.Ordinal);

    public enum Kind
    {
        Title,      // title                                 — restaurant name, ticket heading
        Center,     // centred                               — address, phone, section titles
        Small,      // small, centred                        — footer, receipt number, date/time
        Bold,       // bold, left                            — inline emphasis
        Text,       // plain left text                       — free text (e.g. a comment)
        Row,        // left label / right value              — Subtotal, Service, To'lov
        Total,      // Row, bold                             — the grand total
        Big,        // centred, large                        — HISOB, kitchen source ("Stol 4")
        Divider,    // single rule
        ThickDivider,
        Space,
        Item,       // name, quantity and sum columns, with an optional detail line
        ItemHeader, // the matching column header
        Number,     // oversize centred — the order number
        CenterBold  // bold centred — "Buyurtma №"
    }

    public sealed record Line(Kind Kind, string Left, string Right = "", string Mid = "", string Sub = "");

    // ---- Parse ------------------------------------------------------------------------------------

    public static IReadOnlyList<Line> Parse(string text)
    {
        var lines = new List<Line>();
        // Skip(1) drops the signature line; CRLF is normalised so a pasted or stored body parses
        // the same.
        foreach (var raw in text.TrimStart().Replace("\r\n", "\n").Split('\n').Skip(1))
        {
            // Lines that are too short or lack a leading '#' are free text; Builder.Text shifts
            // text starting with '#' one space right so it lands here.
            if (raw.Length < 2 || raw[0] != '#') { lines.Add(new Line(Kind.Text, raw)); continue; }
            // A record is '#', a code char and a space, so the body starts at index 3; "#-" with
            // no space still gives an empty body.
            var body = raw.Length > 3 ? raw[3..] : "";
            // Split into at most two parts so a right value keeps any later '|' characters.
            var parts = body.Split('|', 2);
            var right = parts.Length > 1 ? parts[1] : "";
            switch (raw[1])
            {
                case 'I':
                case 'J':
                    // Item fields are stored as name|qty|sum|detail, but Line takes (Left, Right,
                    // Mid, Sub), so qty goes to Mid and sum to Right.
                    var f = body.Split('|', 4);
                    lines.Add(new Line(raw[1] == 'I' ? Kind.Item : Kind.ItemHeader, f[0],
                        f.Length > 2 ? f[2] : "", f.Length > 1 ? f[1] : "", f.Length > 3 ? f[3] : ""));
                    continue;
            }
            lines.Add(raw[1] switch
            {
                'H' => new Line(Kind.Title, body),
                'C' => new Line(Kind.Center, body),
                'S' => new Line(Kind.Small, body),
                'B' => new Line(Kind.Bold, body),
                'G' => new Line(Kind.Big, body),
                'N' => new Line(Kind.Number, body),
                'Q' => new Line(Kind.CenterBold, body),
                'R' => new Line(Kind.Row, parts[0], right),
                'T' => new Line(Kind.Total, parts[0], right),
                '-' => new Line(Kind.Divider, ""),
                '=' => new Line(Kind.ThickDivider, ""),
                '_' => new Line(Kind.Space, ""),
                _ => new Line(Kind.Text, raw)
            });
        }
        // Drop trailing empty Text lines left by the final separator so no extra blanks are produced.
        while (lines.Count > 0 && lines[^1] is { Kind: Kind.Text, Left: "" }) lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    /// <summary>Plain rendering of rich content, ~<paramref name="width"/> chars/line.</summary>
    public static string ToPlainText(string text, int width = 42)
    {
        if (!IsMarkup(text)) return text;
        var sb = new StringBuilder();
        foreach (var L in Parse(text))
            switch (L.Kind)
            {
                case Kind.Divider: sb.AppendLine(new string('-', width)); break;
                case Kind.ThickDivider: sb.AppendLine(new string('=', width)); break;
                case Kind.Space: sb.AppendLine(); break;
                case Kind.Row or Kind.Total:
                    // At least one space always separates label and value; an overlong row just
                    // runs past the width.
                    sb.AppendLine(L.Left + new string(' ', Math.Max(1, width - L.Left.Length - L.Right.Length)) + L.Right);
                    break;
                case Kind.Item or Kind.ItemHeader:
                    // fixed widths for quantity (5) and sum (11) so rows line up under the header; the name gets the rest
                    var tail = L.Mid.PadLeft(5) + L.Right.PadLeft(11);
                    // The name column never drops below 8 chars, so on narrow widths the line can
                    // exceed width.
                    var nameW = Math.Max(8, width - tail.Length);
                    // Long names are cut to fit, not wrapped.
                    var name = L.Left.Length > nameW ? L.Left[..nameW] : L.Left.PadRight(nameW);
                    sb.AppendLine(name + tail);
                    if (L.Sub.Length > 0) sb.AppendLine("  " + L.Sub);
                    break;
                case Kind.Title or Kind.Center or Kind.Small or Kind.Big or Kind.Number or Kind.CenterBold:
                    // Centring uses integer division; text wider than the line is printed with no
                    // indent.
                    sb.AppendLine(new string(' ', Math.Max(0, (width - L.Left.Length) / 2)) + L.Left);
                    break;
                default: sb.AppendLine(L.Left); break;
            }
        return sb.ToString();
    }

    // ---- Build ------------------------------------------------------------------------------------

    /// <summary>Fluent writer for rich receipts. Separators inside values would corrupt the codec, so
    /// every value is sanitised on the way in.</summary>
    public sealed class Builder
    {
        /// <summary>
        /// Every body starts with the signature line, so IsMarkup is true for all Builder output.
        /// </summary>
        private readonly StringBuilder _sb = new(Signature + "\n");

        /// <summary>
        /// Null becomes empty, '|' becomes '/' and line breaks become spaces, since '|' splits
        /// fields and '\n' ends a record.
        /// </summary>
        private static string Clean(string s) => (s ?? "").Replace("|", "/").Replace("\r", " ").Replace("\n", " ").Trim();

        public Builder Title(string s) => Add('H', Clean(s));
        public Builder Center(string s) => Add('C', Clean(s));
        public Builder Small(string s) => Add('S', Clean(s));
        public Builder Bold(string s) => Add('B', Clean(s));
        public Builder Big(string s) => Add('G', Clean(s));
        public Builder Row(string left, string right) => Add('R', Clean(left) + '|' + Clean(right));
        public Builder Total(string left, string right) => Add('T', Clean(left) + '|' + Clean(right));
        public Builder Item(string name, string qty, string sum, string sub = "") =>
            Add('I', Clean(name) + '|' + Clean(qty) + '|' + Clean(sum) + (string.IsNullOrWhiteSpace(sub) ? "" : '|' + Clean(sub)));
        public Builder Number(string s) => Add('N', Clean(s));
        public Builder CenterBold(string s) => Add('Q', Clean(s));
        public Builder ItemHeader(string name, string qty, string sum) => Add('J', Clean(name) + '|' + Clean(qty) + '|' + Clean(sum));
        public Builder Divider() => Add('-', "");
        public Builder ThickDivider() => Add('=', "");
        public Builder Space() => Add('_', "");
        /// <summary>
        /// Free text. A leading '#' would read back as a record for the parser, so it is indented to stay text.
        /// </summary>
        public Builder Text(string s)
        {
            var t = Clean(s);
            _sb.Append(t.StartsWith('#') ? " " + t : t).Append('\n');
            return this;
        }

        private Builder Add(char code, string body)
        {
            _sb.Append('#').Append(code).Append(' ').Append(body).Append('\n');
            return this;
        }

        public override string ToString() => _sb.ToString();
    }
}
