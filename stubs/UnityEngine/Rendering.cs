// Stand-in for the Unity engine (UnityEngine.dll): renderers, materials, textures,
// particles, lines, text, camera and audio. They are plain data holders: nothing is
// drawn or heard.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextAlignment { Left, Center, Right }
    public enum ParticleSystemRenderMode { Billboard }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile }

    public class AnimationCurve
    {
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader named by the argument, even for a name no shader has,
        /// whereas Unity returns null when the shader is not found.
        /// </summary>
        public static Shader Find(string name)
        {
            Shader shader = new Shader();
            shader.name = name;
            return shader;
        }
    }

    public class Texture : Object
    {
        internal int pixelWidth;
        internal int pixelHeight;

        public int width { get { return pixelWidth; } }
        public int height { get { return pixelHeight; } }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            pixelWidth = width;
            pixelHeight = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    Color[] filled = new Color[16];
                    for (int i = 0; i < filled.Length; i++)
                    {
                        filled[i] = Color.white;
                    }
                    white.SetPixels(filled);
                }
                return white;
            }
        }

        /// <summary>
        /// Always true. In Unity a texture applied with makeNoLongerReadable set reports false,
        /// which the empty Apply below never causes.
        /// </summary>
        public bool isReadable { get { return true; } }

        public void SetPixels(Color[] colors)
        {
            Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        }

        // Nearest pixel to the normalised coordinate; enough for sampling a flat sprite.
        public Color GetPixelBilinear(float u, float v)
        {
            // Wraps each coordinate whatever the wrapMode, unlike Unity, where Clamp mode holds
            // coordinates outside 0..1 at the edge.
            int x = Mathf.Clamp((int)(Mathf.Repeat(u, 1f) * pixelWidth), 0, pixelWidth - 1);
            int y = Mathf.Clamp((int)(Mathf.Repeat(v, 1f) * pixelHeight), 0, pixelHeight - 1);
            return pixels[y * pixelWidth + x];
        }

        public void Apply()
        {
        }

        /// <summary>
        /// Does nothing. Unity uploads the pixels and, with makeNoLongerReadable, frees the
        /// readable copy so that later pixel reads throw.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public class Sprite : Object
    {
        private Texture2D spriteTexture;
        private Rect spriteRect;
        private Vector2 spritePivot;

        public Texture2D texture { get { return spriteTexture; } }
        public Rect rect { get { return spriteRect; } }
        public Rect textureRect { get { return spriteRect; } }
        public Vector2 pivot { get { return spritePivot; } }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            Sprite sprite = new Sprite();
            sprite.spriteTexture = texture;
            sprite.spriteRect = rect;
            // Unity gives the pivot in pixels of the rect.
            sprite.spritePivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            return sprite;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            name = shader != null ? shader.name : "";
            color = Color.white;
        }

        /// <summary>
        /// Copies the name, colour and render queue but not textures set through SetTexture, unlike
        /// Unity, which copies every property of the source.
        /// </summary>
        public Material(Material source)
        {
            name = source.name;
            color = source.color;
            renderQueue = source.renderQueue;
        }

        public Color color { get; set; }
        public int renderQueue { get; set; }

        public bool HasProperty(string property)
        {
            // _Color and _MainTex count as present for any shader, whereas in Unity the answer
            // depends on the shader's properties.
            return property == "_Color" || property == "_MainTex" || textures.ContainsKey(property);
        }

        public void SetTexture(string property, Texture texture)
        {
            textures[property] = texture;
        }
    }

    public class Font : Object
    {
        public Material material { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        public bool enabled { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get { return materials.Length > 0 ? materials[0] : null; }
            set { materials = new Material[] { value }; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        public Bounds bounds
        {
            // Only the centre is filled, at the transform position, whereas Unity computes the
            // world-space box around what the renderer draws.
            get
            {
                Bounds result = new Bounds();
                result.center = transform.position;
                return result;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        public AnimationCurve widthCurve { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;

        public int positionCount
        {
            get { return points.Length; }
            set { Array.Resize(ref points, Math.Max(0, value)); }
        }

        public int GetPositions(Vector3[] positions)
        {
            int count = Math.Min(positions.Length, points.Length);
            Array.Copy(points, positions, count);
            return count;
        }

        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    public class Gradient
    {
        private GradientColorKey[] colors = new GradientColorKey[0];
        private GradientAlphaKey[] alphas = new GradientAlphaKey[0];

        public GradientAlphaKey[] alphaKeys { get { return alphas; } }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            colors = colorKeys;
            alphas = alphaKeys;
        }
    }

    public struct GradientColorKey
    {
        internal Color color;
        internal float time;

        public GradientColorKey(Color color, float time)
        {
            this.color = color;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        internal float alpha;
        internal float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    // The modules are handles onto their system's settings, as in Unity: a copy of
    // a module writes through to the system it came from.
    public class ParticleSystem : Component
    {
        private MinMaxCurve startLifetimeValue = new MinMaxCurve(1f, 1f);
        private MinMaxCurve startSizeValue = new MinMaxCurve(1f, 1f);
        private MinMaxCurve startSpeedValue = new MinMaxCurve(1f, 1f);
        private MinMaxGradient startColorValue = new MinMaxGradient(Color.white, Color.white);
        private ParticleSystemSimulationSpace simulationSpaceValue;
        private bool loopValue = true;
        private bool playOnAwakeValue = true;
        private int maxParticlesValue = 1000;
        private bool emissionEnabled = true;
        private MinMaxCurve rateOverTimeValue = new MinMaxCurve(10f, 10f);
        private MinMaxCurve rateOverDistanceValue = new MinMaxCurve(0f, 0f);
        private bool shapeEnabled = true;
        private float shapeRadius = 1f;
        private bool colorOverLifetimeEnabled;
        private MinMaxGradient colorOverLifetimeValue = new MinMaxGradient(Color.white, Color.white);
        private bool playing;
        private bool emitting;
        private int particles;

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public ShapeModule shape { get { return new ShapeModule(this); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(this); } }
        public bool isPlaying { get { return playing; } }
        public bool isEmitting { get { return emitting; } }
        public int particleCount { get { return particles; } }

        /// <summary>
        /// Only flips flags. particleCount changes solely through Emit and the clear in Stop,
        /// because particles are neither born from the emission rate nor die at the end of their
        /// lifetime as in Unity.
        /// </summary>
        public void Play()
        {
            playing = true;
            emitting = true;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            playing = false;
            emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                particles = 0;
            }
        }

        public void Emit(int count)
        {
            particles = Math.Min(maxParticlesValue, particles + count);
        }

        /// <summary>
        /// Position, velocity, colour, lifetime and size are ignored; only the count is added.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            Emit(count);
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public MinMaxCurve startLifetime { get { return system.startLifetimeValue; } set { system.startLifetimeValue = value; } }
            public MinMaxCurve startSize { get { return system.startSizeValue; } set { system.startSizeValue = value; } }
            public MinMaxCurve startSpeed { get { return system.startSpeedValue; } set { system.startSpeedValue = value; } }
            public MinMaxGradient startColor { get { return system.startColorValue; } set { system.startColorValue = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return system.simulationSpaceValue; } set { system.simulationSpaceValue = value; } }
            public bool loop { get { return system.loopValue; } set { system.loopValue = value; } }
            public bool playOnAwake { get { return system.playOnAwakeValue; } set { system.playOnAwakeValue = value; } }
            public int maxParticles { get { return system.maxParticlesValue; } set { system.maxParticlesValue = value; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled { get { return system.emissionEnabled; } set { system.emissionEnabled = value; } }
            public MinMaxCurve rateOverTime { get { return system.rateOverTimeValue; } set { system.rateOverTimeValue = value; } }
            public MinMaxCurve rateOverDistance { get { return system.rateOverDistanceValue; } set { system.rateOverDistanceValue = value; } }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem system;

            internal ShapeModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled { get { return system.shapeEnabled; } set { system.shapeEnabled = value; } }
            public float radius { get { return system.shapeRadius; } set { system.shapeRadius = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem system;

            internal ColorOverLifetimeModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled { get { return system.colorOverLifetimeEnabled; } set { system.colorOverLifetimeEnabled = value; } }
            public MinMaxGradient color { get { return system.colorOverLifetimeValue; } set { system.colorOverLifetimeValue = value; } }
        }

        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
            }
        }

        public struct MinMaxGradient
        {
            public Color colorMin;
            public Color colorMax;
            public Gradient gradientMin;
            public Gradient gradientMax;

            public MinMaxGradient(Color min, Color max)
            {
                colorMin = min;
                colorMax = max;
                gradientMin = null;
                gradientMax = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                colorMin = Color.white;
                colorMax = Color.white;
                gradientMin = gradient;
                gradientMax = gradient;
            }

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient(gradient);
            }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color startColor { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
        }
    }

    public class BoxCollider2D : Behaviour
    {
        public Vector2 size { get; set; }
    }

    public class TextMesh : Component
    {
        public string text { get; set; }
        public Font font { get; set; }
        public Color color { get; set; }
        public TextAlignment alignment { get; set; }
        public TextAnchor anchor { get; set; }
        public bool richText { get; set; }
        public float characterSize { get; set; }
        public int fontSize { get; set; }
    }

    // An orthographic camera over a 1920x1080 screen, 5 world units half-height.
    public class Camera : Behaviour
    {
        private const float HalfHeight = 5f;

        public static Camera main
        {
            get
            {
                // Picks the first enabled camera whose object is active. Unity returns the first
                // enabled camera tagged MainCamera, so here an untagged camera can be returned.
                Camera[] cameras = Resources.FindObjectsOfTypeAll<Camera>();
                for (int i = 0; i < cameras.Length; i++)
                {
                    if (cameras[i].enabled && cameras[i].gameObject.activeInHierarchy)
                    {
                        return cameras[i];
                    }
                }
                return null;
            }
        }

        public Vector3 WorldToScreenPoint(Vector3 point)
        {
            // Camera rotation is ignored, so with 1080 / 10 = 108 pixels per unit, a point one
            // unit right of the camera lands at x = 1068.
            float pixelsPerUnit = Screen.height / (2f * HalfHeight);
            Vector3 eye = transform.position;
            return new Vector3((point.x - eye.x) * pixelsPerUnit + Screen.width * 0.5f,
                (point.y - eye.y) * pixelsPerUnit + Screen.height * 0.5f, point.z - eye.z);
        }
    }

    public class AudioClip : Object
    {
        internal float seconds;

        public float length { get { return seconds; } }

        internal static AudioClip Make(string name, float seconds)
        {
            AudioClip clip = new AudioClip();
            clip.name = name;
            clip.seconds = seconds;
            return clip;
        }
    }

    public class AudioSource : Behaviour
    {
        private bool playing;

        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; }
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get { return playing; } }

        public void Play()
        {
            // isPlaying stays true until Stop or Pause, even past the clip's length, whereas Unity
            // clears it when a clip that does not loop ends.
            playing = clip != null;
        }

        public void Stop()
        {
            playing = false;
        }

        public void Pause()
        {
            playing = false;
        }

        public void UnPause()
        {
            playing = clip != null;
        }
    }

    public static class Screen
    {
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// Writes no file, whereas Unity saves a PNG screenshot at the end of the frame.
        /// </summary>
        public static void CaptureScreenshot(string filename)
        {
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text { get; set; }
    }
}
