using CYLABEX.Models;

namespace CYLABEX;

/// <summary>
/// A printer group choice of the menu dialogs. Value goes to MenuItem/MenuCategory.PrinterGroup;
/// the ticket code sends "Bar" to the bar printer and every other group to the kitchen.
/// </summary>
public sealed class PrinterGroupOption
{
    public static readonly PrinterGroupOption Kitchen = new() { Title = "Oshxona", Value = "Kitchen" };
    public static readonly PrinterGroupOption Bar = new() { Title = "Bar", Value = "Bar" };

    public static IReadOnlyList<PrinterGroupOption> All { get; } = [Kitchen, Bar];

    public string Title { get; init; } = "";
    public string Value { get; init; } = "";

    /// <summary>The option a stored group prints as.</summary>
    public static PrinterGroupOption Of(string? printerGroup) =>
        string.Equals(printerGroup?.Trim(), Bar.Value, StringComparison.OrdinalIgnoreCase) ? Bar : Kitchen;
}

/// <summary>What a new recipe is for: a dish (Menu) or a semi-finished ingredient (Semi).</summary>
public sealed record RecipeTarget(string Title, MenuItem? Menu, Ingredient? Semi);
