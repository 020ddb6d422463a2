/*
 * Drives the plugin through the stubs as the game would meet it. Each test builds the game state
 * it needs, such as text assets, interface strings or a font with only the glyphs of "Start". It
 * then starts the plugin with its log captured and checks log lines, translated texts, the Chinese
 * fallback font and the ratio of a derived fallback material. Dispose destroys any plugin still
 * held, and in the stub OnDestroy runs at once inside Destroy.
 */
using System;
using System.IO;
using System.Linq;
using AltFrequenciesZH;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// The plugin keeps static state and Harmony patches are process-wide, so these tests share one
/// class and never run in parallel. Each starts the plugin as the loader does and destroys it.
/// </summary>
public sealed class PluginTests : IDisposable
{
    private AltFrequenciesZHPlugin _plugin;

    public void Dispose()
    {
        if (_plugin != null)
        {
            UnityEngine.Object.Destroy(_plugin);
        }
    }

    private string StartPlugin()
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        // Log sources write to standard output, so redirecting it captures every line the plugin
        // writes during Awake, which AddComponent runs; finally puts the console back even if
        // Awake throws.
        Console.SetOut(log);
        try
        {
            _plugin = new GameObject().AddComponent<AltFrequenciesZHPlugin>();
        }
        finally
        {
            Console.SetOut(console);
        }
        return log.ToString();
    }

    private static TMP_FontAsset GameFont()
    {
        var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        font.name = "Game SDF";
        font.material = new Material(Shader.Find("TextMeshPro/Distance Field"));
        font.material.SetFloat(ShaderUtilities.ID_GradientScale, 5f);
        font.material.SetFloat(ShaderUtilities.ID_FaceDilate, 0.2f);
        font.material.SetFloat(ShaderUtilities.ID_OutlineWidth, 0.1f);
        // Gradient scale 5 with growth 0.2 + 0.1 + 0 gives a base ratio of 4 / (5 × 1.3) ≈ 0.615.
        ShaderUtilities.UpdateShaderRatios(font.material);
        font.AddGlyphInfo("Start".Select(c => new TMP_Glyph { id = c }).ToArray());
        font.ReadFontDefinition();
        return font;
    }

    [Fact]
    public void LoadReportsTablesAndHooks()
    {
        string log = StartPlugin();

        Assert.Contains("Loaded 2 translated TextAssets", log);
        Assert.Contains("Loaded 3 translated interface strings", log);
        Assert.Contains("Loaded font metrics: 18 glyphs, atlas 128x128", log);
        Assert.Contains(
            "Harmony patches installed (2 LoadFontAsset hooks, 1 fallback-material hooks, 1 interface-text hooks)",
            log);
    }

    [Fact]
    public void TextAssetsNamedInTheTableReadAsChinese()
    {
        var intro = new TextAsset("Welcome to the late show.") { name = "Intro" };
        var other = new TextAsset("Stays English.") { name = "Other" };
        // Both assets exist before the plugin starts; only the one named in the plugin's table is
        // expected to change.
        StartPlugin();

        Assert.Equal("欢迎收听深夜电台。", intro.text);
        Assert.Equal("Stays English.", other.text);
    }

    [Fact]
    public void InterfaceStringsAreTranslatedUnlessUnknownOrEmpty()
    {
        LocalizationManager.Strings["menu.start"] = "Start";
        LocalizationManager.Strings["menu.back"] = "Back";
        LocalizationManager.Strings["menu.quit"] = "Quit";
        StartPlugin();

        Assert.Equal("开始", LocalizationManager.GetText("menu.start"));
        Assert.Equal("Back", LocalizationManager.GetText("menu.back"));
        Assert.Equal("Quit", LocalizationManager.GetText("menu.quit"));
    }

    [Fact]
    public void ChineseFallbackHangsOnFontsBeforeAndAfterLoad()
    {
        TMP_FontAsset font = GameFont();
        var label = new GameObject().AddComponent<TextMeshProUGUI>();
        label.font = font;
        label.text = "开始";
        StartPlugin();

        TMP_FontAsset fallback = Assert.Single(font.fallbackFontAssets);
        Assert.Contains(fallback, TMP_Settings.fallbackFontAssets);
        Assert.Empty(fallback.fallbackFontAssets);
        // The text was set before the plugin started, and missingCharacters changes only on a
        // redraw, so this also checks that something redrew the label after the fallback was
        // added.
        Assert.Equal(string.Empty, label.missingCharacters);
        // In the stub HasProperty is true only for a value that has been set, so this checks that
        // the fallback material carries an explicit zero dilation rather than a missing one.
        Assert.True(fallback.material.HasProperty(ShaderUtilities.ID_FaceDilate));
        Assert.Equal(0f, fallback.material.GetFloat(ShaderUtilities.ID_FaceDilate));
        Assert.Equal(0f, fallback.material.GetFloat(ShaderUtilities.ID_OutlineWidth));

        TMP_FontAsset later = GameFont();
        // Setting font runs LoadFontAsset, so a font first shown after load must pick up the same
        // fallback, once.
        new GameObject().AddComponent<TextMeshPro>().font = later;
        Assert.Same(fallback, Assert.Single(later.fallbackFontAssets));
    }

    [Fact]
    public void FallbackMaterialRatiosAreRecomputedOnlyForThePluginAtlas()
    {
        TMP_FontAsset font = GameFont();
        StartPlugin();
        TMP_FontAsset fallback = Assert.Single(font.fallbackFontAssets);
        float baseRatio = font.material.GetFloat(ShaderUtilities.ID_ScaleRatio_A);

        Material derived = TMP_MaterialManager.GetFallbackMaterial(font.material, fallback.material);
        var recomputed = new Material(derived);
        // The copy keeps the fallback's gradient scale, so applying the stub formula to it gives
        // the ratio the derived material is expected to carry.
        ShaderUtilities.UpdateShaderRatios(recomputed);
        Assert.NotEqual(baseRatio, derived.GetFloat(ShaderUtilities.ID_ScaleRatio_A));
        Assert.Equal(
            recomputed.GetFloat(ShaderUtilities.ID_ScaleRatio_A),
            derived.GetFloat(ShaderUtilities.ID_ScaleRatio_A));

        // A fresh texture and a different gradient scale make a material that is not the plugin's
        // atlas, and the derived copy must keep the base ratio unchanged.
        var otherFont = new Material(font.material);
        otherFont.SetTexture(ShaderUtilities.ID_MainTex, new Texture2D(4, 4, TextureFormat.Alpha8, false));
        otherFont.SetFloat(ShaderUtilities.ID_GradientScale, 9f);
        Material untouched = TMP_MaterialManager.GetFallbackMaterial(font.material, otherFont);
        Assert.Equal(baseRatio, untouched.GetFloat(ShaderUtilities.ID_ScaleRatio_A));
    }

    [Fact]
    public void DestroyGivesBackTheGameStrings()
    {
        var intro = new TextAsset("Welcome to the late show.") { name = "Intro" };
        LocalizationManager.Strings["menu.start"] = "Start";
        StartPlugin();
        Assert.Equal("欢迎收听深夜电台。", intro.text);

        UnityEngine.Object.Destroy(_plugin);
        // Cleared so Dispose does not destroy the plugin a second time.
        _plugin = null;

        Assert.Equal("Welcome to the late show.", intro.text);
        Assert.Equal("Start", LocalizationManager.GetText("menu.start"));
    }
}
