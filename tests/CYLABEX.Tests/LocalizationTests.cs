using CYLABEX.Services;
using Xunit;

namespace CYLABEX.Tests;

public class LocalizationTests : IDisposable
{
    public void Dispose() => LocalizationService.SetLanguage(null);

    /// <summary>
    /// The Cyrillic rows cover oʻ/gʻ, apostrophes and all-caps words. They also check that the
    /// handle and the Latin code stay as written. In ru-RU only known phrases are translated, and
    /// an unknown language leaves the text as is.
    /// </summary>
    [Theory]
    [InlineData("uz-Latn", "Yetkazma: ofitsiant oʻn choy olib keldi.", "Yetkazma: ofitsiant oʻn choy olib keldi.")]
    [InlineData("uz-Cyrl", "Yetkazma: ofitsiant oʻn choy va gʻoʻsht shashligini olib keldi, litsenziya esa yoʻq.",
        "Етказма: официант ўн чой ва ғўшт шашлигини олиб келди, лицензия эса йўқ.")]
    [InlineData("uz-Cyrl", "SHO'RVA ruxsatsiz ketsa, ma'lumot yozing", "ШЎРВА рухсатсиз кетса, маълумот ёзинг")]
    [InlineData("uz-Cyrl", "Telegram: @PosSupportDemo, CYLABEX 3FA9B2", "Телеграм: @PosSupportDemo, CYLABEX 3FA9B2")]
    [InlineData("ru-RU", "Sozlamalar", "Настройки")]
    [InlineData("ru-RU", "PIN noto‘g‘ri", "Неверный PIN")]
    [InlineData("ru-RU", "Stol 7", "Stol 7")]
    [InlineData("xx", "Sozlamalar", "Sozlamalar")]
    public void TextsFollowTheLanguage(string language, string text, string expected)
    {
        LocalizationService.SetLanguage(language);
        Assert.Equal(expected, LocalizationService.T(text));
    }

    [Theory]
    [InlineData("uz-Cyrl", "uz-Cyrl-UZ")]
    [InlineData("ru-RU", "ru-RU")]
    [InlineData(null, "uz-Latn-UZ")]
    public void DatesUseTheLanguagesCulture(string? language, string culture)
    {
        LocalizationService.SetLanguage(language);
        Assert.Equal(culture, LocalizationService.DisplayCulture().Name);
    }
}
