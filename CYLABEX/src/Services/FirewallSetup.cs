/*
 * Opens inbound Windows Firewall rules for three ports, each rule tied to the running executable.
 * CmdArguments builds one cmd.exe command line that first deletes any rules with the three names
 * and then adds them again. Apply runs that line elevated through the runas verb and waits up to
 * 30 seconds. It returns null on success or a message for the user in each failure case.
 */
using System.Diagnostics;

namespace CYLABEX.Services;

/// <summary>
/// Windows Firewall'da LAN API (TCP), qidiruv (UDP) va ofitsiant ilovasi (TCP)
/// portlari uchun kiruvchi ruxsat qoidalarini netsh orqali qo'yadi.
/// </summary>
public static class FirewallSetup
{
    /// <summary>
    /// These names are used for both the delete and the add commands, so re-running replaces the
    /// rules instead of duplicating them.
    /// </summary>
    public const string RuleApi = "CYLABEX LAN API";
    public const string RuleDiscovery = "CYLABEX LAN Discovery";
    public const string RuleWaiter = "CYLABEX Ofitsiant ilovasi";

    // Avval eski qoidalar o'chiriladi, keyin yangilari qo'shiladi.
    internal static string CmdArguments(string exePath, int apiPort, int discoveryPort, int waiterPort)
    {
        // Port raqamlari madaniyatdan qat'i nazar ajratkichsiz yoziladi.
        string Add(string name, string protocol, int port)
            => string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "netsh advfirewall firewall add rule name=\"{0}\" dir=in action=allow protocol={1} localport={2} profile=any program=\"{3}\"",
                name, protocol, port, exePath);
        // Output is discarded, so a rule that does not exist yet produces no visible error.
        string Delete(string name) => $"netsh advfirewall firewall delete rule name=\"{name}\" >nul 2>&1";
        // The deletes are joined with a single &, so each one runs even if the one before it
        // fails.
        string drop = string.Join(" & ", Delete(RuleApi), Delete(RuleDiscovery), Delete(RuleWaiter));
        // The adds are joined with &&, so a failing add stops the rest. Its nonzero exit code
        // becomes cmd's exit code, which Apply reports.
        string add = string.Join(" && ", Add(RuleApi, "TCP", apiPort), Add(RuleDiscovery, "UDP", discoveryPort), Add(RuleWaiter, "TCP", waiterPort));
        // With /s, cmd strips only the outer pair of quotes, so the quotes inside, around rule
        // names and the path, stay intact.
        return $"/s /c \"{drop} & {add}\"";
    }

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private const int ErrorCancelled = 1223; // ERROR_CANCELLED — UAC so'rovi bekor qilinganda

    /// <returns>Muvaffaqiyatli bo'lsa <c>null</c>, aks holda foydalanuvchiga ko'rinadigan muammo.</returns>
    public static string? Apply(int apiPort, int discoveryPort, int waiterPort)
    {
        string? exePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath)) return "Dastur joylashuvi aniqlanmadi.";

        var psi = new ProcessStartInfo("cmd.exe", CmdArguments(exePath, apiPort, discoveryPort, waiterPort))
        {
            UseShellExecute = true, // runas uchun shart
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };
        try
        {
            using var process = Process.Start(psi);
            if (process == null) return "Firewall sozlamasi ishga tushmadi.";
            // On timeout, the method returns without killing the elevated process.
            if (!process.WaitForExit((int)Timeout.TotalMilliseconds)) return "Firewall sozlamasi javob bermadi.";
            // The exit code is that of the last command cmd ran, so any failed add is caught here.
            if (process.ExitCode != 0) return $"Firewall qoidasi qo'shilmadi (kod {process.ExitCode}).";
            AppLog.Info($"Firewall qoidalari qo'yildi: TCP {apiPort}, UDP {discoveryPort}, TCP {waiterPort}.");
            return null;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            // This is reached when the user declines the UAC prompt; no log entry is written in
            // this case.
            return "Windows ruxsati berilmadi (UAC oynasida «Ha» ni bosing).";
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Any other start failure is logged and its message is shown to the user.
            AppLog.Error("Firewall sozlanmadi", ex);
            return "Firewall sozlanmadi: " + ex.Message;
        }
    }
}
