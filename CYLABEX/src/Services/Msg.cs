/*
 * Thin wrappers over WPF MessageBox.Show that pass the text, and any given caption, through
 * LocalizationService.T before display.
 */
using System.Windows;

namespace CYLABEX.Services;

/// <summary>
/// MessageBox ning mahalliylashgan o'rami: matn va sarlavha <see cref="LocalizationService.T"/> orqali tarjima qilinadi.
/// </summary>
public static class Msg
{
    private static string T(string s) => LocalizationService.T(s);

    /// <summary>
    /// Unlike the overloads that take a caption, this one uses "CYLABEX" untranslated.
    /// </summary>
    public static MessageBoxResult Show(string text) => MessageBox.Show(T(text), "CYLABEX");
    public static MessageBoxResult Show(string text, string caption) => MessageBox.Show(T(text), T(caption));
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button) => MessageBox.Show(T(text), T(caption), button);
    /// <summary>
    /// With C# overload resolution, calls matching the overloads without optional parameters pick
    /// those. This one is reached when an icon is passed or named arguments are used, and its
    /// default caption does go through T.
    /// </summary>
    public static MessageBoxResult Show(string text, string caption = "CYLABEX", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None) => MessageBox.Show(T(text), T(caption), button, icon);
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult) => MessageBox.Show(T(text), T(caption), button, icon, defaultResult);
}
