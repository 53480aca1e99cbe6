/*
 * Keeps a fixed list of colour schemes and swaps the app's accent brushes at run time. ApplyScheme
 * finds a scheme by key and turns its two hex colours into frozen brushes. It writes them under
 * three resource keys, first into the application resources and then into each open window's own
 * resources. A call made while no Application exists does nothing.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace IxraLix.App;

public class MetroColorDefinition
{
    public string Key { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PrimaryHex { get; set; } = "";
    public string AccentHex { get; set; } = "";
    /// <summary>
    /// ApplyScheme reads only PrimaryHex and AccentHex, so this default is not used there.
    /// </summary>
    public string BackgroundHex { get; set; } = "#1E1E1E";
}

public static class MetroThemeManager
{
    /// <summary>
    /// One converter is shared by every call; it parses strings such as "#0078D7" into brushes.
    /// </summary>
    private static readonly BrushConverter Converter = new BrushConverter();

    /// <summary>
    /// Order matters: index 0, Cobalt, is the fallback whenever a key is not found.
    /// </summary>
    public static readonly List<MetroColorDefinition> Schemes = new()
    {
        new MetroColorDefinition { Key = "Cobalt", DisplayName = "Cobalt Blue (Varsayılan)", PrimaryHex = "#0078D7", AccentHex = "#00A4EF" },
        new MetroColorDefinition { Key = "Teal", DisplayName = "Teal (Turkuaz)", PrimaryHex = "#008299", AccentHex = "#00ABA9" },
        new MetroColorDefinition { Key = "Green", DisplayName = "Emerald (Yeşil)", PrimaryHex = "#107C41", AccentHex = "#30D158" },
        new MetroColorDefinition { Key = "Lime", DisplayName = "Lime (Limon Yeşili)", PrimaryHex = "#60A917", AccentHex = "#8CD600" },
        new MetroColorDefinition { Key = "Golden", DisplayName = "Golden (Amber)", PrimaryHex = "#FA6800", AccentHex = "#FF8C00" },
        new MetroColorDefinition { Key = "Orange", DisplayName = "Orange (Turuncu)", PrimaryHex = "#E05100", AccentHex = "#FF7700" },
        new MetroColorDefinition { Key = "Red", DisplayName = "Crimson (Kırmızı)", PrimaryHex = "#E81123", AccentHex = "#FF3B30" },
        new MetroColorDefinition { Key = "VioletRed", DisplayName = "Magenta (Viyole)", PrimaryHex = "#C30052", AccentHex = "#E3008C" },
        new MetroColorDefinition { Key = "Purple", DisplayName = "Royal Purple (Mor)", PrimaryHex = "#603CBA", AccentHex = "#7E38B7" },
        new MetroColorDefinition { Key = "Monochrome", DisplayName = "Monochrome (Çelik)", PrimaryHex = "#555555", AccentHex = "#888888" }
    };

    public static void ApplyScheme(string schemeKey)
    {
        // The match ignores case, so "teal" picks Teal, while an unknown or null key such as
        // "Blue" falls back to Cobalt.
        var selected = Schemes.Find(s => s.Key.Equals(schemeKey, StringComparison.OrdinalIgnoreCase)) ?? Schemes[0];

        if (Application.Current == null) return;

        // Any failure in this block is swallowed, so a bad hex string leaves all resources
        // unchanged.
        try
        {
            var primaryBrush = (SolidColorBrush)Converter.ConvertFromString(selected.PrimaryHex)!;
            var accentBrush = (SolidColorBrush)Converter.ConvertFromString(selected.AccentHex)!;

            // Freezing makes the brush unchangeable, so one instance can be shared by many
            // dictionaries.
            if (primaryBrush.CanFreeze) primaryBrush.Freeze();
            if (accentBrush.CanFreeze) accentBrush.Freeze();

            Application.Current.Resources["AccentMetroBlue"] = primaryBrush;
            Application.Current.Resources["AccentCyan"] = accentBrush;
            Application.Current.Resources["BorderFocus"] = primaryBrush;

            // Window-level entries would shadow the app-level ones, so open windows are updated
            // too; windows opened later see only the app-level entries.
            foreach (Window win in Application.Current.Windows)
            {
                win.Resources["AccentMetroBlue"] = primaryBrush;
                win.Resources["AccentCyan"] = accentBrush;
                win.Resources["BorderFocus"] = primaryBrush;
            }
        }
        catch
        {
        }
    }
}
