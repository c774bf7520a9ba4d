using System.Runtime.CompilerServices;
using CYLABEX.Services;
using Xunit;

namespace CYLABEX.Tests;

/// <summary>Tests that move the process-wide LicenseGate run one at a time, apart from the others.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class LicenseGateCollection
{
    public const string Name = "LicenseGate";
}

[Collection(LicenseGateCollection.Name)]
public class LicenseGateTests
{
    // The gate as the program starts, seen before any test can move it.
    private static (string Plan, int MaxClients, bool AllowsAny) _atStart;

    /// <summary>
    /// A module initializer runs once when the test assembly loads, before any test, so this
    /// records the gate before any Update has touched it.
    /// </summary>
    [ModuleInitializer]
    internal static void SeeGateAtStart()
        => _atStart = (LicenseGate.Plan, LicenseGate.MaxClients, Enum.GetValues<PlanFeature>().Any(LicenseGate.Allows));

    [Fact]
    public void GateStartsAllowingNothing() => Assert.Equal(("", 0, false), _atStart);

    /// <summary>
    /// Rows show that the plan is upper-cased and a trial gets one client. They also show that an
    /// unknown plan, an invalid licence or a null plan allows nothing.
    /// </summary>
    [Theory]
    [InlineData("trial", 0, true, "TRIAL", 1, true)]
    [InlineData("PRO", 5, true, "PRO", 5, true)]
    [InlineData("GOLD", 5, true, "GOLD", 0, false)]
    [InlineData("PRO", 5, false, "", 0, false)]
    [InlineData(null, 0, true, "", 0, false)]
    public void PlanDecidesFeaturesAndClients(string? plan, int licensed, bool valid, string gatePlan, int clients, bool allows)
    {
        try
        {
            LicenseGate.Update(plan, licensed, valid);
            Assert.Equal((gatePlan, clients), (LicenseGate.Plan, LicenseGate.MaxClients));
            Assert.All(Enum.GetValues<PlanFeature>(), f => Assert.Equal(allows, LicenseGate.Allows(f)));
        }
        finally
        {
            // Closes the gate again so the next test in the collection starts from the
            // allow-nothing state.
            LicenseGate.Update(null, 0, false);
        }
    }
}
