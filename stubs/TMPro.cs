// Stand-in for the parts of TextMeshPro that the plugin and its host call. Nothing is rendered:
// a text's redraw looks its characters up through its font's fallback chain and keeps those that
// no font holds in missingCharacters.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class FaceInfo
    {
        public string Name;
        public float PointSize;
        public float Scale;
        public int CharacterCount;
        public float LineHeight;
        public float Baseline;
        public float Ascender;
        public float CapHeight;
        public float Descender;
        public float CenterLine;
        public float SuperscriptOffset;
        public float SubscriptOffset;
        public float SubSize;
        public float Underline;
        public float UnderlineThickness;
        public float strikethrough;
        public float strikethroughThickness;
        public float TabWidth;
        public float Padding;
        public float AtlasWidth;
        public float AtlasHeight;
    }

    public class TMP_Glyph
    {
        public int id;
        public float x;
        public float y;
        public float width;
        public float height;
        public float xOffset;
        public float yOffset;
        public float xAdvance;
        public float scale;
    }

    public class KerningTable
    {
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public enum FontAssetTypes { SDF }

        public int hashCode;
        public Material material;
        public int materialHashCode;
        public Texture2D atlas;
        public FontAssetTypes fontAssetType;
        public List<TMP_FontAsset> fallbackFontAssets = new List<TMP_FontAsset>();
        public Dictionary<int, TMP_Glyph> characterDictionary = new Dictionary<int, TMP_Glyph>();
        private TMP_Glyph[] m_glyphs = new TMP_Glyph[0];

        /// <summary>
        /// Empty here: TextMeshPro's own AddFaceInfo stores the face info on the asset.
        /// </summary>
        public void AddFaceInfo(FaceInfo faceInfo)
        {
        }

        public void AddGlyphInfo(TMP_Glyph[] glyphInfo)
        {
            m_glyphs = glyphInfo;
        }

        /// <summary>
        /// Empty here: TextMeshPro's own AddKerningInfo stores the kerning table on the asset.
        /// </summary>
        public void AddKerningInfo(KerningTable kerningTable)
        {
        }

        public void ReadFontDefinition()
        {
            characterDictionary = new Dictionary<int, TMP_Glyph>();
            foreach (TMP_Glyph glyph in m_glyphs)
            {
                characterDictionary[glyph.id] = glyph;
            }
        }
    }

    public class TMP_Settings : ScriptableObject
    {
        private static TMP_Settings s_instance;
        private List<TMP_FontAsset> m_fallbackFontAssets = new List<TMP_FontAsset>();

        public static TMP_Settings instance => s_instance ?? (s_instance = CreateInstance<TMP_Settings>());

        public static List<TMP_FontAsset> fallbackFontAssets => instance.m_fallbackFontAssets;
    }

    public static class TMP_TextUtilities
    {
        /// <summary>
        /// Multiplies by 31 from a seed of 17; TextMeshPro's own GetSimpleHashCode starts at zero
        /// and shifts and XORs, so hashes from this stub differ from the library's.
        /// </summary>
        public static int GetSimpleHashCode(string s)
        {
            int hash = 17;
            foreach (char c in s)
            {
                hash = hash * 31 + c;
            }
            return hash;
        }
    }

    public static class ShaderUtilities
    {
        public static readonly int ID_MainTex = Shader.PropertyToID("_MainTex");
        public static readonly int ID_GradientScale = Shader.PropertyToID("_GradientScale");
        public static readonly int ID_TextureWidth = Shader.PropertyToID("_TextureWidth");
        public static readonly int ID_TextureHeight = Shader.PropertyToID("_TextureHeight");
        public static readonly int ID_FaceDilate = Shader.PropertyToID("_FaceDilate");
        public static readonly int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        public static readonly int ID_OutlineSoftness = Shader.PropertyToID("_OutlineSoftness");
        public static readonly int ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
        public static readonly int ID_ScaleRatio_A = Shader.PropertyToID("_ScaleRatioA");

        /// <summary>
        /// A plain stand-in formula: the ratio shrinks as the gradient scale falls and as the face
        /// grows by dilation, outline and softness.
        /// </summary>
        public static void UpdateShaderRatios(Material mat)
        {
            float gradientScale = mat.GetFloat(ID_GradientScale);
            float grow = mat.GetFloat(ID_FaceDilate) + mat.GetFloat(ID_OutlineWidth) + mat.GetFloat(ID_OutlineSoftness);
            mat.SetFloat(ID_ScaleRatio_A, (gradientScale - 1f) / (gradientScale * (1f + grow)));
        }
    }

    public static class TMP_MaterialManager
    {
        /// <summary>
        /// A copy of the base material drawing from the fallback's atlas; the base's ratios stay.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Material GetFallbackMaterial(Material sourceMaterial, Material targetMaterial)
        {
            // Makes a new material on every call, where TextMeshPro keeps one fallback material
            // per pair of base and target and hands it back on later calls.
            var material = new Material(sourceMaterial);
            material.SetTexture(ShaderUtilities.ID_MainTex, targetMaterial.GetTexture(ShaderUtilities.ID_MainTex));
            material.SetFloat(ShaderUtilities.ID_GradientScale, targetMaterial.GetFloat(ShaderUtilities.ID_GradientScale));
            return material;
        }
    }

    public class TMP_Text : Graphic
    {
        private TMP_FontAsset m_fontAsset;
        private string m_text = string.Empty;

        public TMP_FontAsset font
        {
            get { return m_fontAsset; }
            set
            {
                m_fontAsset = value;
                LoadFontAsset();
                SetAllDirty();
            }
        }

        public string text
        {
            get { return m_text; }
            set
            {
                m_text = value;
                SetAllDirty();
            }
        }

        /// <summary>
        /// The characters of the last redraw that neither the font nor any fallback holds.
        /// </summary>
        public string missingCharacters { get; private set; } = string.Empty;

        protected virtual void LoadFontAsset()
        {
        }

        public override void SetAllDirty()
        {
            var missing = new StringBuilder();
            foreach (char c in m_text ?? string.Empty)
            {
                if (m_fontAsset != null && m_fontAsset.characterDictionary.ContainsKey(c))
                {
                    continue;
                }
                TMP_FontAsset fallback = m_fontAsset?.fallbackFontAssets
                    .Concat(TMP_Settings.fallbackFontAssets)
                    .FirstOrDefault(f => f.characterDictionary.ContainsKey(c));
                if (fallback == null)
                {
                    missing.Append(c);
                }
                else
                {
                    TMP_MaterialManager.GetFallbackMaterial(m_fontAsset.material, fallback.material);
                }
            }
            missingCharacters = missing.ToString();
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        /// <summary>
        /// Empty here; TextMeshPro's own LoadFontAsset loads the default font from its settings
        /// when none is set and sets up the shared material.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void LoadFontAsset()
        {
        }
    }

    public class TextMeshPro : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void LoadFontAsset()
        {
        }
    }
}
