// Stand-in for TextMeshPro (namespace TMPro): text components that keep what the menu sets, and
// font assets that know which characters they (and their fallbacks) can draw.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public enum TextAlignmentOptions
{
    TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, MidlineLeft, Midline, MidlineRight,
}

public enum TextOverflowModes
{
    Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked,
}

public class TMP_FontAsset : Object
{
    private readonly HashSet<char> characters;

    // Host side: a font whose atlas holds exactly these characters.
    public TMP_FontAsset(string name, string characters)
    {
        this.name = name;
        this.characters = new(characters);
    }

    public List<TMP_FontAsset>? fallbackFontAssetTable { get; set; } = new();

    public bool HasCharacters(string text) => HasCharacters(text, out _, false, false);

    // True only when every character is in this font or, when asked, in a fallback (searched in
    // table order, each font once). The missing ones are returned; this font never adds glyphs.
    public bool HasCharacters(string text, out List<char> missingCharacters, bool searchFallbacks = false, bool tryAddCharacter = false)
    {
        var fonts = new List<TMP_FontAsset>();
        Collect(this, searchFallbacks, fonts);
        missingCharacters = text.Distinct().Where(character => !fonts.Any(font => font.characters.Contains(character))).ToList();
        return missingCharacters.Count == 0;
    }

    private static void Collect(TMP_FontAsset font, bool deep, List<TMP_FontAsset> fonts)
    {
        if (font == null || fonts.Contains(font)) return;
        fonts.Add(font);
        if (deep && font.fallbackFontAssetTable != null)
            foreach (var fallback in font.fallbackFontAssetTable) Collect(fallback, true, fonts);
    }
}

public static class TMP_Settings
{
    private static TMP_FontAsset? font;

    // Printable ASCII, as a default Latin font covers; made again if a host reset destroyed it.
    // The host may set another font.
    public static TMP_FontAsset defaultFontAsset
    {
        get => font ? font! : font = new("LiberationSans SDF", new string(Enumerable.Range(0x20, 0x5F).Select(code => (char)code).ToArray()));
        set => font = value;
    }
}

public abstract class TMP_Text : MaskableGraphic
{
    private string content = "";

    public string text { get => content; set => content = value ?? ""; }

    public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;

    public float fontSize { get; set; } = 36;

    public float fontSizeMin { get; set; }

    public float fontSizeMax { get; set; }

    public bool enableAutoSizing { get; set; }

    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

    public bool enableWordWrapping { get; set; } = true;

    public bool richText { get; set; } = true;

    public TextOverflowModes overflowMode { get; set; }
}

public class TextMeshProUGUI : TMP_Text
{
}
