namespace CYLABEX.Services;

/// <summary>
/// What the running program may do under its licence. Starts with nothing allowed and no extra
/// computers; only a verified licence (LicenseService) or the server's /api/license answer on a
/// client changes it, through <see cref="Update"/>.
/// </summary>
public static class LicenseGate
{
    public static string Plan { get; private set; } = "";

    public static int MaxClients { get; private set; }

    public static LicensePlanInfo Info => LicensePlans.Get(Plan);

    public static bool Allows(PlanFeature feature) => Info.Features.Contains(feature);

    public static void Update(string? plan, int maxClients, bool valid)
    {
        Plan = valid ? (plan ?? "").Trim().ToUpperInvariant() : "";
        MaxClients = valid ? LicensePlans.MaxClients(Plan, maxClients) : 0;
    }
}

public sealed record LicensePlanInfo(string Code, string Name, int DefaultClients, IReadOnlySet<PlanFeature> Features);

/// <summary>
/// The plan table: the free trial and the Pro plan. An unknown or empty plan allows nothing.
/// </summary>
public static class LicensePlans
{
    private static readonly PlanFeature[] All = Enum.GetValues<PlanFeature>();

    private static readonly LicensePlanInfo None = new("", "Tarifsiz", 0, new HashSet<PlanFeature>());

    private static readonly Dictionary<string, LicensePlanInfo> Plans = new(StringComparer.OrdinalIgnoreCase)
    {
        [LicenseService.TrialPlan] = new(LicenseService.TrialPlan, "Bepul sinov", 1, All.ToHashSet()),
        ["PRO"] = new("PRO", "Pro", 3, All.ToHashSet()),
    };

    public static LicensePlanInfo Get(string? plan) =>
        Plans.TryGetValue((plan ?? "").Trim(), out var info) ? info : None;

    /// <summary>Extra computers (besides the server) a plan admits: the licensed number, else the plan's own.</summary>
    public static int MaxClients(string? plan, int licensed)
    {
        var info = Get(plan);
        if (info == None) return 0;
        return licensed > 0 ? licensed : info.DefaultClients;
    }

    public static string UpgradeMessage(PlanFeature feature, string plan) =>
        $"\"{feature}\" imkoniyati joriy tarifda ({Get(plan).Name}) yo'q. Pro tarifiga o'ting.";
}
