// The host's part, through the stand-ins in stubs/: the game sets up its fonts, text and strings,
// the loader adds the plugin and steps frames, then destroys it at shutdown.
using System;
using System.Linq;
using AltFrequenciesZH;
using TMPro;
using UnityEngine;

// The game, before the plugin loads.
TMP_FontAsset font = GameFont("Game SDF");
var label = new GameObject().AddComponent<TextMeshProUGUI>();
label.font = font;
label.text = "开始";
// The game font holds only the glyphs of "StarBckQuit ", so with no fallback yet both characters
// of the label come out missing here.
string missingBefore = label.missingCharacters;
TextAsset[] assets =
{
    new TextAsset("Welcome to the late show.") { name = "Intro" },
    new TextAsset("The signal is gone.") { name = "Ending" },
    new TextAsset("Station list") { name = "Stations" },
};
string[] keys = { "menu.start", "menu.back", "menu.quit" };
LocalizationManager.Strings["menu.start"] = "Start";
LocalizationManager.Strings["menu.back"] = "Back";
LocalizationManager.Strings["menu.quit"] = "Quit";

// The loader.
var plugin = new GameObject().AddComponent<AltFrequenciesZHPlugin>();
// Each step runs every coroutine whose real-time wait has passed to its next yield, so this gives
// the plugin's coroutines up to three more steps.
for (int frame = 0; frame < 3; frame++)
{
    MonoBehaviour.StepFrame();
}

foreach (TextAsset asset in assets)
{
    Console.WriteLine($"TextAsset {asset.name}: {asset.text}");
}
foreach (string key in keys)
{
    Console.WriteLine($"GetText({key}): {LocalizationManager.GetText(key)}");
}
Console.WriteLine($"Label missing characters before the load: '{missingBefore}', after: '{label.missingCharacters}'");

TMP_FontAsset later = GameFont("Later SDF");
var world = new GameObject().AddComponent<TextMeshPro>();
world.font = later;
world.text = "信号消失了。";
// Throws when nothing has added a fallback to the game font, since the list starts empty.
TMP_FontAsset fallback = font.fallbackFontAssets[0];
Console.WriteLine(
    $"Font loaded after the plugin has the Chinese fallback: {later.fallbackFontAssets.Contains(fallback)}; " +
    $"its text misses: '{world.missingCharacters}'");
// The stub's GetFallbackMaterial alone copies the base ratio unchanged, so two different printed
// values show the result was altered by a hook.
Material derived = TMP_MaterialManager.GetFallbackMaterial(font.material, fallback.material);
Console.WriteLine(
    $"Scale ratio of the derived fallback material: {derived.GetFloat(ShaderUtilities.ID_ScaleRatio_A)} " +
    $"(base material: {font.material.GetFloat(ShaderUtilities.ID_ScaleRatio_A)})");

// The loader at shutdown.
UnityEngine.Object.Destroy(plugin);
// The stub runs OnDestroy inside Destroy, so these reads already see the state after unload.
Console.WriteLine($"After unload, TextAsset Intro: {assets[0].text}");
Console.WriteLine($"After unload, GetText(menu.start): {LocalizationManager.GetText("menu.start")}");

static TMP_FontAsset GameFont(string name)
{
    var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
    font.name = name;
    font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material" };
    font.material.SetFloat(ShaderUtilities.ID_GradientScale, 5f);
    font.material.SetFloat(ShaderUtilities.ID_FaceDilate, 0.2f);
    font.material.SetFloat(ShaderUtilities.ID_OutlineWidth, 0.1f);
    // Gradient scale 5 and growth 0.2 + 0.1 + 0 give a ratio of 4 / (5 × 1.3) ≈ 0.615.
    ShaderUtilities.UpdateShaderRatios(font.material);
    font.AddGlyphInfo("StarBckQuit ".Select(c => new TMP_Glyph { id = c }).ToArray());
    // Needed after AddGlyphInfo: lookups use characterDictionary, which is built only here.
    font.ReadFontDefinition();
    return font;
}
