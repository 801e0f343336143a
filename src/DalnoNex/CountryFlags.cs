using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalnoNex;

/// <summary>
/// Country of a server from its name: a regional-indicator flag, an ISO prefix such as "RU " or a
/// Russian country name. No flag art is shipped: a tile shows the code.
/// </summary>
public static class CountryFlags
{
    /// <summary>
    /// Matches only two uppercase letters followed by whitespace at the very start, so "ru " or a
    /// bare "RU" is not taken as a code.
    /// </summary>
    private static readonly Regex IsoPrefix = new("^([A-Z]{2})\\s+", RegexOptions.Compiled);
    private static readonly (string Name, string Code)[] Countries =
    [
        ("Россия", "RU"), ("Эстония", "EE"), ("Нидерланды", "NL"), ("Германия", "DE"), ("США", "US"),
        ("Латвия", "LV"), ("Литва", "LT"), ("Финляндия", "FI"), ("Франция", "FR"), ("Польша", "PL"),
        ("Швеция", "SE"), ("Великобритания", "GB"), ("Казахстан", "KZ"), ("Турция", "TR"), ("Япония", "JP"),
        ("Сингапур", "SG"), ("Канада", "CA"), ("Швейцария", "CH"), ("Австрия", "AT"), ("Италия", "IT"),
        ("Испания", "ES"), ("Чехия", "CZ"), ("Норвегия", "NO"), ("Армения", "AM"), ("Грузия", "GE"),
    ];

    /// <summary>
    /// Tries the sources in a fixed order: a leading flag, then a leading ISO code, then a country
    /// name anywhere in the text.
    /// </summary>
    public static string? Code(string name)
    {
        // A regional-indicator flag is two code points from U+1F1E6 to U+1F1FF, each standing for
        // one letter. U+1F1F7 U+1F1FA gives 'A'+0x11 = 'R' and 'A'+0x14 = 'U', so "RU".
        var runes = name.TrimStart().EnumerateRunes().Take(2).ToArray();
        if (runes.Length == 2 && runes.All(IsIndicator))
            return string.Concat(runes.Select(r => (char)('A' + r.Value - 0x1F1E6)));
        if (IsoPrefix.Match(name.TrimStart()) is { Success: true } prefix) return prefix.Groups[1].Value;
        // The first match in table order wins. With no match, FirstOrDefault yields a default
        // tuple whose Code is null, which means the country is unknown.
        return Countries.FirstOrDefault(c => name.Contains(c.Name, StringComparison.OrdinalIgnoreCase)).Code;
    }

    // The name without its flag or ISO prefix.
    public static string Name(string name)
    {
        var text = name.TrimStart();
        var runes = text.EnumerateRunes().Take(2).ToArray();
        // Indicators lie outside the BMP, so each takes two UTF-16 chars. The slice therefore
        // skips four chars, not two.
        if (runes.Length == 2 && runes.All(IsIndicator)) return text[(runes[0].Utf16SequenceLength + runes[1].Utf16SequenceLength)..].TrimStart();
        // The pattern is anchored, so only a leading code is removed. A Russian country name stays
        // in the text.
        return IsoPrefix.Replace(text, "", 1);
    }

    // A plain placeholder tile with the country code, neutral when the country is unknown.
    public static FrameworkElement Create(string name, double size)
    {
        // A null code gives the neutral background and a dot in place of letters. With size 38 the
        // tile is 38×28.5, with corner radius 4.75 and font size about 12.7.
        var code = Code(name);
        return new Border
        {
            Width = size, Height = size * 0.75, CornerRadius = new CornerRadius(size / 8),
            Background = new SolidColorBrush(code is null ? Color.FromRgb(44, 56, 81) : Color.FromRgb(48, 45, 77)),
            ToolTip = code,
            Child = new TextBlock
            {
                Text = code ?? "•", FontSize = size / 3, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(229, 228, 255)),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }

    private static bool IsIndicator(Rune rune) => rune.Value is >= 0x1F1E6 and <= 0x1F1FF;
}
