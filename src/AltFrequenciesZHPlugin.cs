/*
 * Localizes a Unity game into Chinese by swapping text and adding a font fallback for TextMesh
 * Pro. Awake inflates three gzip-compressed embedded resources: a map from asset name to text used
 * for TextAsset.text, a map from interface key to string used for LocalizationManager.GetText, and
 * font metrics. It then installs Harmony postfixes. The atlas resource is read only when a font
 * asset first needs the fallback. EnsureFallbackFont builds one shared TMP_FontAsset at most once,
 * and RegisterFallbackOn appends it to each font's fallback list. Registration comes from the
 * LoadFontAsset postfix and from a ten-tick startup scan, after which the global TMP_Settings list
 * is updated and any text with characters above 0xFF is redrawn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AltFrequenciesZH
{
    /// <summary>
    /// BepInProcess limits loading to the named game executable.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("Alt-Frequencies.exe")]
    public sealed class AltFrequenciesZHPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony ID, so UnpatchSelf in OnDestroy removes only the patches
        /// installed under this ID.
        /// </summary>
        public const string PluginGuid = "community.altfrequencies.zh";
        public const string PluginName = "Alt-Frequencies Simplified Chinese";
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// Manifest resource names of gzip streams. ReadEmbeddedGzip returns null for a missing
        /// name. The first, third and fourth are read in Awake; the atlas is read only inside
        /// BuildFallbackFont.
        /// </summary>
        private const string TranslationsResourceName = "AltFrequenciesZH.translated_assets.json.gz";
        /// <summary>
        /// Raw Alpha8 bytes, one byte per texel, so the inflated length must equal atlasWidth *
        /// atlasHeight from the metrics.
        /// </summary>
        private const string FontAtlasResourceName = "AltFrequenciesZH.font_atlas.a8.gz";
        private const string FontMetricsResourceName = "AltFrequenciesZH.font_metrics.json.gz";
        private const string UiTranslationsResourceName = "AltFrequenciesZH.ui_translations.json.gz";

        /// <summary>
        /// Static copy of the plugin logger so the static patch methods can log. They call it
        /// through ?. so a null value produces no output.
        /// </summary>
        private static ManualLogSource s_log;
        /// <summary>
        /// Keyed by TextAsset.name. Starts empty, so if loading throws, the getter postfix finds
        /// nothing and game text stays unchanged.
        /// </summary>
        private static Dictionary<string, string> s_translations = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by the string argument passed to GetText. If this map is empty, PatchInterfaceText
        /// skips installing its hook.
        /// </summary>
        private static Dictionary<string, string> s_uiTranslations = new Dictionary<string, string>();
        /// <summary>
        /// Stays null when the metrics resource is missing or fails to load. EnsureFallbackFont
        /// then never builds a font.
        /// </summary>
        private static FontPayload s_fontPayload;
        /// <summary>
        /// One font asset shared as the fallback for every registered font. It is built lazily from
        /// the first usable template font.
        /// </summary>
        private static TMP_FontAsset s_fallbackFont;
        /// <summary>
        /// Set before the build runs, so a failed build is never retried. The next flag makes the
        /// warning about that failure appear only once.
        /// </summary>
        private static bool s_fontBuildAttempted;
        private static bool s_fontBuildFailureReported;
        /// <summary>
        /// Instance IDs of font assets that already carry the fallback. IDs are never removed,
        /// which keeps registration and its log line to once per asset.
        /// </summary>
        private static readonly HashSet<int> s_registeredFontAssets = new HashSet<int>();
        /// <summary>
        /// Instance IDs of fallback materials derived by TMP whose SDF ratios have already been
        /// recomputed.
        /// </summary>
        private static readonly HashSet<int> s_ratioFixedMaterials = new HashSet<int>();
        private static bool s_ratioFixLogged;
        private Harmony _harmony;

        private void Awake()
        {
            // Must be set before the loads and patches below, because the static methods log
            // through s_log.
            s_log = Logger;
            // Each load has its own try, so one failing resource leaves the others and the
            // patching step working.
            try
            {
                LoadTranslations();
                Logger.LogInfo($"Loaded {s_translations.Count} translated TextAssets");
            }
            catch (Exception e)
            {
                Logger.LogError($"Failed to load translations: {e}");
            }
            try
            {
                LoadUiTranslations();
                Logger.LogInfo($"Loaded {s_uiTranslations.Count} translated interface strings");
            }
            catch (Exception e)
            {
                Logger.LogError($"Failed to load interface strings: {e}");
            }
            try
            {
                // Only the metrics are parsed here. The atlas bytes wait until a font is actually
                // built.
                LoadFontPayload();
                if (s_fontPayload != null)
                    Logger.LogInfo(
                        $"Loaded font metrics: {s_fontPayload.glyphs.Count} glyphs, atlas " +
                        $"{s_fontPayload.atlasWidth}x{s_fontPayload.atlasHeight}, source " +
                        s_fontPayload.sourceFont);
            }
            catch (Exception e)
            {
                Logger.LogError($"Failed to load font payload: {e}");
            }

            _harmony = new Harmony(PluginGuid);
            try
            {
                // TextAssetPatches is applied through its attributes. The other hooks are patched
                // by hand because their targets are looked up at runtime and may be absent.
                _harmony.PatchAll(typeof(TextAssetPatches));
                int fontHooks = PatchLoadFontAsset();
                int materialHooks = PatchFallbackMaterial();
                // Relies on LoadUiTranslations having run first, since it checks that map's count.
                int uiHooks = PatchInterfaceText();
                Logger.LogInfo(
                    $"Harmony patches installed ({fontHooks} LoadFontAsset hooks, " +
                    $"{materialHooks} fallback-material hooks, {uiHooks} interface-text hooks)");
            }
            catch (Exception e)
            {
                Logger.LogError($"Failed to install Harmony patches: {e}");
            }

            // Covers font assets that were loaded before the LoadFontAsset hooks existed or
            // without going through them.
            StartCoroutine(RegisterFallbackWhenFontsAppear());
        }

        private int PatchLoadFontAsset()
        {
            // The postfix is private and static, so the lookup needs NonPublic and Static. The
            // string must match the method name exactly.
            MethodInfo postfix = typeof(FontFallbackPatches).GetMethod(
                "AfterLoadFontAsset",
                BindingFlags.Static | BindingFlags.NonPublic);
            if (postfix == null)
            {
                Logger.LogError("Could not find FontFallbackPatches.AfterLoadFontAsset");
                return 0;
            }
            var harmonyPostfix = new HarmonyMethod(postfix);

            // DeclaredMethod ignores inherited members, so each component type is checked on its
            // own. A missing method is skipped, giving zero to two hooks.
            Type[] targets = { typeof(TextMeshProUGUI), typeof(TextMeshPro) };
            int hooks = 0;
            foreach (Type target in targets)
            {
                MethodInfo method = AccessTools.DeclaredMethod(target, "LoadFontAsset");
                if (method == null)
                {
                    Logger.LogWarning("No LoadFontAsset found on " + target.FullName);
                    continue;
                }
                _harmony.Patch(method, postfix: harmonyPostfix);
                hooks++;
            }
            return hooks;
        }

        private int PatchFallbackMaterial()
        {
            // Matches only the overload taking two Material arguments. Any other signature leaves
            // the hook uninstalled and returns 0.
            MethodInfo target = AccessTools.DeclaredMethod(
                typeof(TMP_MaterialManager), nameof(TMP_MaterialManager.GetFallbackMaterial),
                new[] { typeof(Material), typeof(Material) });
            if (target == null)
            {
                Logger.LogWarning("No TMP_MaterialManager.GetFallbackMaterial(Material,Material) found");
                return 0;
            }
            MethodInfo postfix = typeof(FontFallbackPatches).GetMethod(
                "AfterGetFallbackMaterial",
                BindingFlags.Static | BindingFlags.NonPublic);
            if (postfix == null)
            {
                Logger.LogError("Could not find FontFallbackPatches.AfterGetFallbackMaterial");
                return 0;
            }
            _harmony.Patch(target, postfix: new HarmonyMethod(postfix));
            return 1;
        }

        private int PatchInterfaceText()
        {
            // Without translations the hook would have nothing to replace, so no patch is
            // installed.
            if (s_uiTranslations == null || s_uiTranslations.Count == 0)
            {
                Logger.LogWarning("No interface strings loaded; skipping GetText patch");
                return 0;
            }
            // Resolves the game's type by its simple name across loaded assemblies. A null result
            // means the interface keeps its original strings.
            Type manager = AccessTools.TypeByName("LocalizationManager");
            if (manager == null)
            {
                Logger.LogWarning("LocalizationManager type not found; interface stays English");
                return 0;
            }
            MethodInfo target = AccessTools.DeclaredMethod(manager, "GetText", new[] { typeof(string) });
            if (target == null)
            {
                Logger.LogWarning("LocalizationManager.GetText(string) not found");
                return 0;
            }
            MethodInfo postfix = typeof(InterfaceTextPatches).GetMethod(
                "AfterGetText",
                BindingFlags.Static | BindingFlags.NonPublic);
            if (postfix == null)
            {
                Logger.LogError("Could not find InterfaceTextPatches.AfterGetText");
                return 0;
            }
            _harmony.Patch(target, postfix: new HarmonyMethod(postfix));
            return 1;
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Makes ten attempts one realtime second apart, so game time scale has no effect. The
        /// first attempt runs immediately and the last about nine seconds later. Fonts loaded after
        /// that rely on the LoadFontAsset hook.
        /// </summary>
        private IEnumerator RegisterFallbackWhenFontsAppear()
        {
            for (int attempt = 0; attempt < 10; attempt++)
            {
                TryRegisterAllLoadedFontAssets();
                yield return new WaitForSecondsRealtime(1f);
            }
        }

        // ------------------------------------------------------------------
        // Embedded resources
        // ------------------------------------------------------------------

        private static byte[] ReadEmbeddedGzip(string resourceName)
        {
            using (System.IO.Stream compressed = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                // A missing resource yields null rather than an exception, so each caller can log
                // its own warning.
                if (compressed == null)
                {
                    return null;
                }
                using (var gzip = new System.IO.Compression.GZipStream(
                    compressed, System.IO.Compression.CompressionMode.Decompress))
                using (var output = new System.IO.MemoryStream())
                {
                    // Copies in 80 KB chunks until Read returns 0. ToArray then returns exactly
                    // the inflated length.
                    byte[] buffer = new byte[81920];
                    int read;
                    while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                    }
                    return output.ToArray();
                }
            }
        }

        private void LoadTranslations()
        {
            byte[] bytes = ReadEmbeddedGzip(TranslationsResourceName);
            if (bytes == null)
            {
                Logger.LogWarning("Translations resource not found: " + TranslationsResourceName);
                s_translations = new Dictionary<string, string>();
                return;
            }
            // The JSON must be a single object of string values. A literal JSON null deserializes
            // to null and is replaced by an empty map.
            string json = System.Text.Encoding.UTF8.GetString(bytes);
            s_translations = JsonConvert.DeserializeObject<Dictionary<string, string>>(json)
                             ?? new Dictionary<string, string>();
        }

        private void LoadUiTranslations()
        {
            byte[] bytes = ReadEmbeddedGzip(UiTranslationsResourceName);
            if (bytes == null)
            {
                Logger.LogWarning("Interface strings resource not found: " + UiTranslationsResourceName);
                s_uiTranslations = new Dictionary<string, string>();
                return;
            }
            string json = System.Text.Encoding.UTF8.GetString(bytes);
            s_uiTranslations = JsonConvert.DeserializeObject<Dictionary<string, string>>(json)
                               ?? new Dictionary<string, string>();
        }

        private void LoadFontPayload()
        {
            byte[] bytes = ReadEmbeddedGzip(FontMetricsResourceName);
            if (bytes == null)
            {
                Logger.LogWarning("Font metrics resource not found: " + FontMetricsResourceName);
                return;
            }
            string json = System.Text.Encoding.UTF8.GetString(bytes);
            // Can be null for a JSON null, and faceInfo can be null if omitted. EnsureFallbackFont
            // checks both before building.
            s_fontPayload = JsonConvert.DeserializeObject<FontPayload>(json);
        }

        /// <summary>
        /// Field names match the JSON keys that Newtonsoft binds during deserialization.
        /// </summary>
        [Serializable]
        private sealed class FontPayload
        {
            public string sourceFont = string.Empty;
            public int atlasWidth;
            public int atlasHeight;
            /// <summary>
            /// Defaults to 6 if the JSON omits it. It is written to the material's gradient-scale
            /// property.
            /// </summary>
            public float gradientScale = 6f;
            public FaceInfoPayload faceInfo;
            public List<GlyphPayload> glyphs = new List<GlyphPayload>();
        }

        [Serializable]
        private sealed class FaceInfoPayload
        {
            /// <summary>
            /// Default used when the JSON omits a name. It becomes the font asset's name, and that
            /// name is hashed into the asset's hashCode.
            /// </summary>
            public string Name = "NotoSansSC-ZH-Fallback";
            public float PointSize;
            public float Scale = 1f;
            public int CharacterCount;
            public float LineHeight;
            public float Baseline;
            public float Ascender;
            public float CapHeight;
            public float Descender;
            public float CenterLine;
            public float SuperscriptOffset;
            public float SubscriptOffset;
            public float SubSize = 0.5f;
            public float Underline;
            public float UnderlineThickness;
            public float strikethrough;
            public float strikethroughThickness;
            public float TabWidth;
            public float Padding;
            public float AtlasWidth;
            public float AtlasHeight;
        }

        [Serializable]
        private sealed class GlyphPayload
        {
            public int id;
            public float x;
            public float y;
            public float width;
            public float height;
            public float xOffset;
            public float yOffset;
            public float xAdvance;
            /// <summary>
            /// A scale of zero or less is replaced by 1 in BuildGlyphs.
            /// </summary>
            public float scale = 1f;
        }

        // ------------------------------------------------------------------
        // Runtime font fallback
        // ------------------------------------------------------------------

        private static TMP_FontAsset EnsureFallbackFont(TMP_FontAsset materialTemplate)
        {
            // Fast path once a build has succeeded.
            if (s_fallbackFont != null)
            {
                return s_fallbackFont;
            }
            // A prior attempt, even a failed one, blocks any rebuild. Missing metrics return null
            // silently, while a failed attempt warns only the first time.
            if (s_fontBuildAttempted || s_fontPayload == null || s_fontPayload.faceInfo == null)
            {
                if (s_fontBuildAttempted && !s_fontBuildFailureReported)
                {
                    s_fontBuildFailureReported = true;
                    s_log?.LogWarning(
                        "Chinese fallback font is unavailable because the earlier build attempt failed; " +
                        "text will render with the original font. See the 'Failed to build Chinese " +
                        "fallback font' error above for the cause.");
                }
                return null;
            }
            // The template's material is cloned, so it must exist. This return does not set
            // s_fontBuildAttempted, so a later call with a usable template can still build.
            if (materialTemplate == null || materialTemplate.material == null)
            {
                return null;
            }

            // Set before the try, so an exception also counts as the one attempt. Later calls then
            // take the warning branch above.
            s_fontBuildAttempted = true;
            try
            {
                s_fallbackFont = BuildFallbackFont(materialTemplate);
                s_log?.LogInfo(
                    "Built Chinese fallback font asset with " +
                    $"{s_fallbackFont.characterDictionary.Count} glyphs " +
                    "(template material: " + materialTemplate.material.shader.name + ")");
            }
            catch (Exception e)
            {
                s_log?.LogError("Failed to build Chinese fallback font: " + e);
                return null;
            }
            return s_fallbackFont;
        }

        private static TMP_FontAsset BuildFallbackFont(TMP_FontAsset materialTemplate)
        {
            byte[] rawAtlas = ReadEmbeddedGzip(FontAtlasResourceName);
            if (rawAtlas == null)
            {
                throw new InvalidOperationException(
                    "Font atlas resource not found: " + FontAtlasResourceName);
            }
            int atlasWidth = s_fontPayload.atlasWidth;
            int atlasHeight = s_fontPayload.atlasHeight;
            // For example, a 1024x1024 atlas needs exactly 1,048,576 bytes. Any other length is
            // rejected before a texture is created.
            int expectedBytes = atlasWidth * atlasHeight;
            if (rawAtlas.Length != expectedBytes)
            {
                throw new InvalidOperationException(
                    $"Font atlas size mismatch: got {rawAtlas.Length} bytes, " +
                    $"expected {expectedBytes} for {atlasWidth}x{atlasHeight}");
            }

            // Created without mipmaps. HideAndDontSave keeps the texture out of the hierarchy and
            // stops it being unloaded with scenes.
            var atlasTexture = new Texture2D(atlasWidth, atlasHeight, TextureFormat.Alpha8, false)
            {
                name = "AltFrequenciesZH SDF Atlas",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            atlasTexture.LoadRawTextureData(rawAtlas);
            // makeNoLongerReadable drops the CPU-side copy after upload, so the pixels cannot be
            // read back from script afterwards.
            atlasTexture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            // Cloning the template keeps the game font's shader. The atlas texture and SDF
            // parameters are then swapped in.
            var material = new Material(materialTemplate.material)
            {
                name = "AltFrequenciesZH SDF Material",
                hideFlags = HideFlags.HideAndDontSave,
            };
            material.SetTexture(ShaderUtilities.ID_MainTex, atlasTexture);
            material.SetFloat(ShaderUtilities.ID_GradientScale, s_fontPayload.gradientScale);
            material.SetFloat(ShaderUtilities.ID_TextureWidth, atlasWidth);
            material.SetFloat(ShaderUtilities.ID_TextureHeight, atlasHeight);
            // Each property is set only if the template shader defines it. Zeroing them removes
            // any dilation, outline or underlay inherited from the game font.
            if (material.HasProperty(ShaderUtilities.ID_FaceDilate))
                material.SetFloat(ShaderUtilities.ID_FaceDilate, 0f);
            if (material.HasProperty(ShaderUtilities.ID_OutlineWidth))
                material.SetFloat(ShaderUtilities.ID_OutlineWidth, 0f);
            if (material.HasProperty(ShaderUtilities.ID_OutlineSoftness))
                material.SetFloat(ShaderUtilities.ID_OutlineSoftness, 0f);
            if (material.HasProperty(ShaderUtilities.ID_UnderlayDilate))
                material.SetFloat(ShaderUtilities.ID_UnderlayDilate, 0f);
            // Derived SDF ratios + shader feature tokens; required for valid screen-pixel range.
            ShaderUtilities.UpdateShaderRatios(material);

            var fallback = ScriptableObject.CreateInstance<TMP_FontAsset>();
            fallback.name = s_fontPayload.faceInfo.Name;
            fallback.hideFlags = HideFlags.HideAndDontSave;
            // TMP looks font assets and materials up by these simple hash codes, so they are
            // derived from the names assigned just above.
            fallback.hashCode = TMP_TextUtilities.GetSimpleHashCode(fallback.name);
            fallback.material = material;
            fallback.materialHashCode = TMP_TextUtilities.GetSimpleHashCode(material.name);
            fallback.atlas = atlasTexture;
            fallback.fontAssetType = TMP_FontAsset.FontAssetTypes.SDF;
            fallback.AddFaceInfo(BuildFaceInfo(s_fontPayload.faceInfo));
            fallback.AddGlyphInfo(BuildGlyphs(s_fontPayload.glyphs));
            // An empty kerning table means no pair adjustments for the fallback glyphs.
            fallback.AddKerningInfo(new KerningTable());
            // Builds characterDictionary from the face and glyph data added above, so it must come
            // after AddFaceInfo and AddGlyphInfo. EnsureFallbackFont logs the resulting glyph
            // count.
            fallback.ReadFontDefinition();
            // Gives the asset an empty fallback list rather than null.
            if (fallback.fallbackFontAssets == null)
            {
                fallback.fallbackFontAssets = new List<TMP_FontAsset>();
            }
            return fallback;
        }

        private static FaceInfo BuildFaceInfo(FaceInfoPayload payload)
        {
            // Field-for-field copy of the payload into TMP's face info.
            return new FaceInfo
            {
                Name = payload.Name,
                PointSize = payload.PointSize,
                Scale = payload.Scale,
                CharacterCount = payload.CharacterCount,
                LineHeight = payload.LineHeight,
                Baseline = payload.Baseline,
                Ascender = payload.Ascender,
                CapHeight = payload.CapHeight,
                Descender = payload.Descender,
                CenterLine = payload.CenterLine,
                SuperscriptOffset = payload.SuperscriptOffset,
                SubscriptOffset = payload.SubscriptOffset,
                SubSize = payload.SubSize,
                Underline = payload.Underline,
                UnderlineThickness = payload.UnderlineThickness,
                strikethrough = payload.strikethrough,
                strikethroughThickness = payload.strikethroughThickness,
                TabWidth = payload.TabWidth,
                Padding = payload.Padding,
                AtlasWidth = payload.AtlasWidth,
                AtlasHeight = payload.AtlasHeight,
            };
        }

        private static TMP_Glyph[] BuildGlyphs(List<GlyphPayload> payloads)
        {
            // An empty payload list yields a zero-length glyph array.
            var glyphs = new TMP_Glyph[payloads.Count];
            for (int i = 0; i < payloads.Count; i++)
            {
                GlyphPayload payload = payloads[i];
                glyphs[i] = new TMP_Glyph
                {
                    id = payload.id,
                    x = payload.x,
                    y = payload.y,
                    width = payload.width,
                    height = payload.height,
                    xOffset = payload.xOffset,
                    yOffset = payload.yOffset,
                    xAdvance = payload.xAdvance,
                    scale = payload.scale <= 0f ? 1f : payload.scale,
                };
            }
            return glyphs;
        }

        private static void TryRegisterAllLoadedFontAssets()
        {
            TMP_FontAsset[] fonts;
            try
            {
                // Includes loaded assets that no scene object references, not only the active
                // ones.
                fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            }
            catch (Exception e)
            {
                s_log?.LogWarning("Could not enumerate TMP font assets: " + e.Message);
                return;
            }
            bool changed = false;
            foreach (TMP_FontAsset font in fonts)
            {
                // Skips the fallback itself so it is never listed as its own fallback.
                if (font == null || ReferenceEquals(font, s_fallbackFont))
                {
                    continue;
                }
                if (RegisterFallbackOn(font))
                {
                    changed = true;
                }
            }
            // The global list and redraw happen only when some font newly received the fallback.
            // Later coroutine ticks with nothing new do no extra work.
            if (changed)
            {
                RegisterGlobalFallback();
                RefreshLiveText();
            }
        }

        private static bool RegisterFallbackOn(TMP_FontAsset font)
        {
            if (font == null || ReferenceEquals(font, s_fallbackFont))
            {
                return false;
            }
            int id = font.GetInstanceID();
            if (s_registeredFontAssets.Contains(id))
            {
                return false;
            }
            // The font being registered doubles as the material template, but only the first
            // successful call actually builds.
            TMP_FontAsset fallback = EnsureFallbackFont(font);
            if (fallback == null)
            {
                return false;
            }
            if (font.fallbackFontAssets == null)
            {
                font.fallbackFontAssets = new List<TMP_FontAsset>();
            }
            // The Contains check avoids adding a duplicate if the list already holds the fallback.
            if (!font.fallbackFontAssets.Contains(fallback))
            {
                font.fallbackFontAssets.Add(fallback);
            }
            // The ID is recorded only after success. A font refused while the fallback is
            // unavailable is checked again on later calls, but EnsureFallbackFont keeps returning
            // null.
            s_registeredFontAssets.Add(id);
            s_log?.LogInfo("Registered Chinese fallback on font asset '" + font.name + "'");
            return true;
        }

        private static void RegisterGlobalFallback()
        {
            if (s_fallbackFont == null)
            {
                return;
            }
            try
            {
                TMP_Settings settings = TMP_Settings.instance;
                if (settings == null)
                {
                    return;
                }
                // Reaches the private list behind TMP_Settings by reflection. If the field is
                // absent, the method returns silently.
                FieldInfo field = typeof(TMP_Settings).GetField(
                    "m_fallbackFontAssets", BindingFlags.Instance | BindingFlags.NonPublic);
                if (field == null)
                {
                    return;
                }
                // A missing list is created and stored back so the fallback can be appended to it.
                var assets = field.GetValue(settings) as List<TMP_FontAsset>;
                if (assets == null)
                {
                    assets = new List<TMP_FontAsset>();
                    field.SetValue(settings, assets);
                }
                if (!assets.Contains(s_fallbackFont))
                {
                    assets.Add(s_fallbackFont);
                    s_log?.LogInfo("Registered Chinese fallback in TMP_Settings");
                }
            }
            catch (Exception e)
            {
                s_log?.LogWarning("Could not register global TMP fallback: " + e.Message);
            }
        }

        private static void RefreshLiveText()
        {
            TMP_Text[] texts;
            try
            {
                texts = Resources.FindObjectsOfTypeAll<TMP_Text>();
            }
            catch
            {
                return;
            }
            foreach (TMP_Text text in texts)
            {
                if (text == null)
                {
                    continue;
                }
                try
                {
                    // Only components whose text has characters above 0xFF are redrawn. For
                    // example, "Hello" is skipped, while "你好" (0x4F60) is redrawn.
                    if (!NeedsFallback(text.text))
                    {
                        continue;
                    }
                    // Marks layout, vertices and material dirty so TMP rebuilds the text and looks
                    // up glyphs again through the new fallback list.
                    text.SetAllDirty();
                }
                catch
                {
                    // Soft-deleted instance — ignore.
                }
            }
        }

        /// <summary>
        /// Tests UTF-16 code units against the Latin-1 range. Any non-Latin-1 character counts, not
        /// just Chinese, so an em dash (0x2014) also returns true.
        /// </summary>
        private static bool NeedsFallback(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] > 0xFF)
                {
                    return true;
                }
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Harmony patches
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(TextAsset), "get_text")]
        private static class TextAssetPatches
        {
            /// <summary>
            /// Runs after the TextAsset.text getter. When the asset's name is a key in the
            /// translation map, the stored translation replaces the returned text; otherwise the
            /// original is kept.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(TextAsset __instance, ref string __result)
            {
                if (__instance == null || s_translations == null)
                {
                    return;
                }
                if (s_translations.TryGetValue(__instance.name, out string translated))
                {
                    __result = translated;
                }
            }
        }

        private static class InterfaceTextPatches
        {
            /// <summary>
            /// Harmony binds key to GetText's argument by parameter name. An empty translation
            /// keeps the original string.
            /// </summary>
            private static void AfterGetText(string key, ref string __result)
            {
                if (string.IsNullOrEmpty(key) || s_uiTranslations == null)
                {
                    return;
                }
                if (s_uiTranslations.TryGetValue(key, out string translated) &&
                    !string.IsNullOrEmpty(translated))
                {
                    __result = translated;
                }
            }
        }

        private static class FontFallbackPatches
        {
            private static void AfterLoadFontAsset(TMP_Text __instance)
            {
                // Runs each time a text component loads its font, catching font assets that appear
                // after the startup scan ends.
                TryRegister(__instance);
            }

            private static void AfterGetFallbackMaterial(Material __result)
            {
                // Does nothing until the fallback font and its atlas exist.
                if (__result == null ||
                    s_fallbackFont == null || s_fallbackFont.atlas == null)
                {
                    return;
                }
                try
                {
                    int id = __result.GetInstanceID();
                    if (s_ratioFixedMaterials.Contains(id))
                    {
                        return;
                    }
                    if (!__result.HasProperty(ShaderUtilities.ID_MainTex))
                    {
                        return;
                    }
                    // A TMP-derived fallback material is recognized by sharing the fallback atlas
                    // texture. Materials for other fonts return here.
                    if (!ReferenceEquals(
                            __result.GetTexture(ShaderUtilities.ID_MainTex), s_fallbackFont.atlas))
                    {
                        return;
                    }
                    // Recomputes the SDF ratios on the derived material, as BuildFallbackFont does
                    // on the original. The recorded ID makes this happen once per material.
                    ShaderUtilities.UpdateShaderRatios(__result);
                    s_ratioFixedMaterials.Add(id);
                    // Logs only the first fix, to keep repeated material creation from filling the
                    // log.
                    if (!s_ratioFixLogged)
                    {
                        s_ratioFixLogged = true;
                        s_log?.LogInfo(
                            "Recomputed SDF scale ratios on TMP-derived Chinese fallback material " +
                            "(gradientScale=" + __result.GetFloat(ShaderUtilities.ID_GradientScale) + ")");
                    }
                }
                catch (Exception e)
                {
                    s_log?.LogWarning("Could not fix fallback material ratios: " + e.Message);
                }
            }

            /// <summary>
            /// component.font may be null, in which case RegisterFallbackOn returns false and
            /// nothing else runs.
            /// </summary>
            private static void TryRegister(TMP_Text component)
            {
                if (component == null)
                {
                    return;
                }
                try
                {
                    // Unlike the startup scan, this path does not redraw live text. It only adds
                    // the fallback to the global settings list.
                    if (RegisterFallbackOn(component.font))
                    {
                        RegisterGlobalFallback();
                    }
                }
                catch (Exception e)
                {
                    s_log?.LogWarning("Fallback registration failed: " + e.Message);
                }
            }
        }
    }
}
