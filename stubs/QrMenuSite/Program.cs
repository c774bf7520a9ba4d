// Stand-in for the QR-menu / Telegram mini-app site (see SiteApp.cs).
// dotnet run --project stubs/QrMenuSite -- --urls http://127.0.0.1:5095
var i = Array.IndexOf(args, "--urls");
var url = i >= 0 && i + 1 < args.Length ? args[i + 1] : "http://127.0.0.1:5095";
if (!url.StartsWith("http://127.0.0.1:", StringComparison.Ordinal)) throw new ArgumentException("Faqat http://127.0.0.1:PORT");
QrMenuSite.SiteApp.Build(url).Run();
