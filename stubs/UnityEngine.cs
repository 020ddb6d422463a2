// Stand-in for the parts of the Unity engine (UnityEngine, UnityEngine.UI) that the plugin and its
// host call. It is no rebuild of the engine: objects live in one list, components start as Unity
// starts them, and a host call steps coroutines in place of the player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave }
    public enum TextureFormat { Alpha8 }
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Clamp }

    public class Object
    {
        private static readonly List<Object> s_live = new List<Object>();
        private static int s_nextInstanceId;
        private readonly int m_instanceId;

        public Object()
        {
            m_instanceId = ++s_nextInstanceId;
            s_live.Add(this);
        }

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        /// <summary>
        /// Removes the object and runs OnDestroy at once, where Unity destroys at the end of the
        /// frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Forgetting a behaviour also drops its coroutines, which live on it.
            if (s_live.Remove(obj) && obj is MonoBehaviour behaviour)
            {
                behaviour.Invoke("OnDestroy");
            }
        }

        internal static T[] FindAll<T>() where T : Object
        {
            return s_live.OfType<T>().ToArray();
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.FindAll<T>();
        }
    }

    public class GameObject : Object
    {
        /// <summary>
        /// Runs only Awake, at once, and leaves the component unattached to this object; Unity also
        /// calls OnEnable, and Start before the component's first update.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.Invoke("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        internal void Invoke(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Component
    {
        private readonly List<IEnumerator> m_routines = new List<IEnumerator>();

        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                m_routines.Add(routine);
            }
        }

        /// <summary>
        /// Host side: one frame, in which every routine whose wait has passed runs to its next yield.
        /// </summary>
        public static void StepFrame()
        {
            foreach (MonoBehaviour behaviour in FindAll<MonoBehaviour>())
            {
                behaviour.m_routines.RemoveAll(routine =>
                    !(routine.Current is WaitForSecondsRealtime wait && wait.keepWaiting) && !routine.MoveNext());
            }
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        private readonly DateTime m_until;

        public WaitForSecondsRealtime(float time)
        {
            m_until = DateTime.UtcNow.AddSeconds(time);
        }

        public bool keepWaiting => DateTime.UtcNow < m_until;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }

    public class TextAsset : Object
    {
        private readonly string m_text;

        public TextAsset(string text)
        {
            m_text = text;
        }

        public string text
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_text; }
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_propertyIds = new Dictionary<string, int>();

        /// <summary>
        /// Always gives a new shader of that name; Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            return new Shader { name = name };
        }

        public static int PropertyToID(string name)
        {
            if (!s_propertyIds.TryGetValue(name, out int id))
            {
                id = s_propertyIds.Count + 1;
                s_propertyIds.Add(name, id);
            }
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> m_properties;

        public Material(Shader shader)
        {
            this.shader = shader;
            m_properties = new Dictionary<int, object>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            m_properties = new Dictionary<int, object>(source.m_properties);
        }

        public Shader shader { get; set; }

        /// <summary>
        /// True once a value has been set on this material; Unity instead asks whether the
        /// material's shader declares the property.
        /// </summary>
        public bool HasProperty(int nameID)
        {
            return m_properties.ContainsKey(nameID);
        }

        public void SetFloat(int nameID, float value)
        {
            m_properties[nameID] = value;
        }

        public float GetFloat(int nameID)
        {
            return m_properties.TryGetValue(nameID, out object value) ? (float)value : 0f;
        }

        public void SetTexture(int nameID, Texture value)
        {
            m_properties[nameID] = value;
        }

        public Texture GetTexture(int nameID)
        {
            return m_properties.TryGetValue(nameID, out object value) ? value as Texture : null;
        }
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>
    /// No pixels are kept or uploaded: nothing here renders.
    /// </summary>
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
        }

        public void LoadRawTextureData(byte[] data)
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public virtual void SetAllDirty()
        {
        }
    }
}
