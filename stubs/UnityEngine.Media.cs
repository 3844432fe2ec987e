// Stand-in for UnityEngine's audio, light, rendering and camera components: plain holders of the
// values the plug-in sets. An AudioSource remembers the pitch and volume it last played at, which
// is what a listener hears.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        public float pitch = 1f;
        public float volume = 1f;
        public int playCount;
        public float lastPlayedPitch, lastPlayedVolume;

        public void Play()
        {
            playCount++;
            lastPlayedPitch = pitch;
            lastPlayedVolume = volume;
        }
    }

    public class Light : Behaviour
    {
        public float range = 10f;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        /// <summary>
        /// Camera.main ignores tags here and gives the first enabled camera, whereas Unity requires
        /// the MainCamera tag.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
    }

    public static class Shader
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name) =>
            ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1;
    }

    public class Material : Object
    {
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public void SetColor(string name, Color value) => colors[Shader.PropertyToID(name)] = value;
        /// <summary>
        /// True here only after SetColor, whereas Unity answers from the shader's declared
        /// properties.
        /// </summary>
        public bool HasProperty(int id) => colors.ContainsKey(id);
        public Color GetColor(int id) => colors.TryGetValue(id, out Color c) ? c : default;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public void Clear() => colors.Clear();
        public void SetColor(int id, Color value) => colors[id] = value;
        public Color GetColor(int id) => colors.TryGetValue(id, out Color c) ? c : default;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        Dictionary<int, Color> block;

        public bool HasPropertyBlock() => block != null;

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (block != null) foreach (var kv in block) dest.colors[kv.Key] = kv.Value;
        }

        // The values are copied; a null block removes them.
        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            block = properties == null ? null : new Dictionary<int, Color>(properties.colors);

        internal override void OnCloned() => block = block == null ? null : new Dictionary<int, Color>(block);
    }

    public class MeshRenderer : Renderer { }
}
