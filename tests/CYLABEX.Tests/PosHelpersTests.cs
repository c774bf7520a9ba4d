/*
 * Pure static checks on PosHelpers over in-memory AppData, with no repository or service.
 */
using CYLABEX.Models;
using CYLABEX.Services;
using Xunit;

namespace CYLABEX.Tests;

/// <summary>The last admin role's rule and the report CSV field.</summary>
public sealed class PosHelpersTests
{
    [Fact]
    public void LastAdminRole_KeepsItsRightAndCannotBeDeleted()
    {
        var admin = new RoleProfile { Name = "Admin", CanAdmin = true };
        var data = new AppData { Roles = [admin, new RoleProfile { Name = "Ofitsiant" }] };
        // LosesLastAdmin compares the stored role with its proposed edit. Dropping CanAdmin from
        // the only admin role is reported; keeping it is not.
        Assert.True(PosHelpers.LosesLastAdmin(data, admin, new RoleProfile { CanAdmin = false }));
        Assert.False(PosHelpers.LosesLastAdmin(data, admin, new RoleProfile { CanAdmin = true }));
        Assert.NotNull(PosHelpers.DeleteRefusal(data, admin));
    }

    /// <summary>
    /// Csv turns null into empty text and leaves plain text as it is. It quotes a field that has a
    /// comma, quote or newline, and it doubles any inner quotes.
    /// </summary>
    [Theory]
    [InlineData(null, "")]
    [InlineData("Osh", "Osh")]
    [InlineData("Stol 5, zal", "\"Stol 5, zal\"")]
    [InlineData("2 \"katta\"", "\"2 \"\"katta\"\"\"")]
    [InlineData("a\nb", "\"a\nb\"")]
    public void Csv_QuotesAFieldOnlyWhenItMust(string? value, string expected) =>
        Assert.Equal(expected, PosHelpers.Csv(value));
}
