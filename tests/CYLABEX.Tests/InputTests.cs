using CYLABEX.Services;
using Xunit;

namespace CYLABEX.Tests;

public class InputTests
{
    [Theory]
    [InlineData("12,5", true, 12.5)]
    [InlineData("5.000", true, 5)] // no thousands separators in a plain number
    [InlineData("5.000.1", false, 0)]
    [InlineData("abc", false, 0)]
    [InlineData("", false, 0)]
    public void DecimalIsReadAsTyped(string text, bool ok, decimal value)
    {
        Assert.Equal((ok, value), (NumberParser.TryParseDecimal(text, out var v), v));
        Assert.Equal((ok, (double)value), (NumberParser.TryParseDouble(text, out var d), d));
    }

    [Theory]
    [InlineData("5.000", 5000)]
    [InlineData("10.5", 10.5)]
    [InlineData("0,125", 0.125)] // no thousands group starts with 0
    public void MoneyAcceptsThousandsGroups(string text, decimal value)
    {
        Assert.True(NumberParser.TryParseMoney(text, out var v));
        Assert.Equal(value, v);
    }

    [Theory]
    [InlineData("450g", 450)]
    [InlineData("0.5", 500)]
    [InlineData("0,5kg", 500)]
    [InlineData("2", 2000)] // a bare number under 50 is kilograms
    [InlineData("50", 50)]
    [InlineData("1.0005", 1001)]
    [InlineData("0", -1)]
    [InlineData("0.0004", -1)]
    [InlineData("101kg", -1)]
    [InlineData("2 litr", -1)]
    public void WeightIsReadInGrams(string text, int grams)
    {
        Assert.Equal(grams >= 0, WeightInput.TryParseGrams(text, out var g));
        Assert.Equal(Math.Max(0, grams), g);
    }

    [Theory]
    [InlineData(1250, "1,25 kg")]
    public void WeightIsShownInKilograms(int grams, string text) => Assert.Equal(text, WeightInput.FormatKg(grams));
}
