// Stand-in for the rest of the Unity engine API that the scripts call: time, input, screen,
// application, player prefs, JSON, resources, materials, audio and the math types.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class RequireComponent : Attribute { public RequireComponent(Type type) { } }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime => deltaTime;
        public static float time { get; private set; }
        public static int frameCount { get; private set; }
        internal static void Advance(float dt) { deltaTime = dt; time += dt; frameCount++; }
        internal static void Reset() { deltaTime = 0; time = 0; frameCount = 0; }
    }

    public enum KeyCode
    {
        None = 0, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271, F11 = 292
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool anyKeyDown => down.Count > 0;
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        /// <summary>The host presses a key for the next frame.</summary>
        public static void Press(KeyCode key) => down.Add(key);
        internal static void Release() => down.Clear();
    }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        /// <summary>Set by the host to cut or restore the network the game sees.</summary>
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static void Quit() { Console.WriteLine("Application.Quit"); EngineHost.quitting = true; }
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier =>
            Environment.GetEnvironmentVariable("DEVICE_ID") ?? "device-" + Environment.MachineName.ToLowerInvariant();
    }

    public enum FullScreenMode { ExclusiveFullScreen, Windowed }

    public struct Resolution
    {
        public int width, height;
    }

    public static class Screen
    {
        public static bool fullScreen { get; set; }
        /// <summary>
        /// Fixed at 1920x1080 in this stub, unlike Unity, which reports the monitor's actual mode;
        /// SetResolution below only logs and changes nothing.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };
        public static void SetResolution(int width, int height, FullScreenMode mode) =>
            Console.WriteLine("Screen.SetResolution " + width + "x" + height + " " + mode);
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    /// <summary>Kept in a JSON file: PLAYERPREFS_FILE, else playerprefs.json in the working folder.</summary>
    public static class PlayerPrefs
    {
        static string loadedPath;
        static Dictionary<string, object> values;

        static Dictionary<string, object> Values
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PLAYERPREFS_FILE") ?? "playerprefs.json";
                if (path != loadedPath)
                {
                    loadedPath = path;
                    values = File.Exists(path)
                        ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path))
                        : new Dictionary<string, object>();
                }
                return values;
            }
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out object v) ? Convert.ToInt32(v) : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out object v) ? Convert.ToString(v) : defaultValue;
        /// <summary>
        /// Each set rewrites the whole file at once in this stub, whereas Unity keeps changes in
        /// memory until Save or quit.
        /// </summary>
        public static void SetInt(string key, int value) { Values[key] = value; Save(); }
        public static void SetString(string key, string value) { Values[key] = value; Save(); }
        public static void DeleteKey(string key) { Values.Remove(key); Save(); }
        public static void Save() => File.WriteAllText(loadedPath ?? "playerprefs.json", JsonConvert.SerializeObject(Values));
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Newtonsoft also handles public properties and dictionaries, unlike Unity's JsonUtility,
        /// which reads and writes only serializable fields.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj);
    }

    public static class Resources
    {
        /// <summary>Reads Resources/PATH.shader beside the program; other assets are not shipped.</summary>
        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".shader");
            // Any type other than Shader gives null in this stub, unlike Unity, which loads any
            // asset type from a Resources folder.
            if (typeof(T) != typeof(Shader) || !File.Exists(file)) return null;
            Match m = Regex.Match(File.ReadAllText(file), "Shader\\s+\"([^\"]+)\"");
            var shader = new Shader { name = m.Groups[1].Value };
            Shader.loaded[shader.name] = shader;
            return shader as T;
        }
    }

    public class Shader : Object
    {
        internal static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        internal static readonly List<string> names = new List<string>();

        public static int PropertyToID(string name)
        {
            if (!names.Contains(name)) names.Add(name);
            return names.IndexOf(name);
        }

        public static Shader Find(string name) => loaded.TryGetValue(name, out Shader s) ? s : null;
    }

    public class Material : Object
    {
        public Shader shader;
        /// <summary>The values set on the material, by property name.</summary>
        public readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var pair in source.values) values[pair.Key] = pair.Value;
        }

        void Set(int id, object value) => values[Shader.names[id]] = value;
        public void SetFloat(int id, float value) => Set(id, value);
        public void SetVector(int id, Vector4 value) => Set(id, value);
        public void SetColor(int id, Color value) => Set(id, value);
        public void SetTexture(int id, Texture value) => Set(id, value);
        // Kept apart from the texture, as Unity's NAME_ST (scale x, y, offset x, y).
        Vector4 ST(int id) => values.TryGetValue(Shader.names[id] + "_ST", out object v) ? (Vector4)v : new Vector4(1, 1, 0, 0);
        public void SetTextureOffset(int id, Vector2 value) { Vector4 st = ST(id); values[Shader.names[id] + "_ST"] = new Vector4(st.x, st.y, value.x, value.y); }
        public void SetTextureScale(int id, Vector2 value) { Vector4 st = ST(id); values[Shader.names[id] + "_ST"] = new Vector4(value.x, value.y, st.z, st.w); }
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect textureRect;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        Material[] list;
        public Material[] materials
        {
            // Returns the stored materials themselves in this stub, unlike Unity, whose materials
            // getter hands back per-renderer copies.
            get => list ?? new[] { sharedMaterial };
            set => list = value;
        }
    }

    public class AudioClip : Object { }

    public class AudioSource : MonoBehaviour
    {
        public AudioClip clip;
        public bool loop;
        public bool isPlaying { get; private set; }
        public void PlayOneShot(AudioClip clip) => Console.WriteLine("Sound: " + clip.name);
        /// <summary>
        /// isPlaying stays true until Stop in this stub, unlike Unity, which clears it when a
        /// non-looping clip ends; PlayOneShot only logs.
        /// </summary>
        public void Play() { isPlaying = true; Console.WriteLine("Sound: " + clip?.name + (loop ? " (loop)" : "")); }
        public void Stop() => isPlaying = false;
    }

    public class Canvas : MonoBehaviour { }

    public class CanvasGroup : MonoBehaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();
        /// <summary>
        /// The max is never returned in this stub, since NextDouble stays below 1, unlike Unity's
        /// float Range, which includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float PingPong(float t, float length)
        {
            float r = t % (length * 2f);
            if (r < 0) r += length * 2f;
            return length - Math.Abs(r - length);
        }
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Abs(float f) => Math.Abs(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public override string ToString() => $"({x:0.###}, {y:0.###}, {z:0.###}, {w:0.###})";
    }

    /// <summary>Kept as the Euler angles it was made from, so eulerAngles reads them back.</summary>
    public struct Quaternion
    {
        internal Vector3 euler;
        public static Quaternion identity => new Quaternion();
        public static Quaternion Euler(float x, float y, float z) => Euler(new Vector3(x, y, z));
        internal static Quaternion Euler(Vector3 angles) => new Quaternion { euler = angles };
        /// <summary>
        /// Treats axis times angle as Euler angles in this stub, which matches Unity's rotation
        /// about the axis only for a unit axis along x, y or z.
        /// </summary>
        public static Quaternion AngleAxis(float angle, Vector3 axis) => Euler(axis * angle);
        public Vector3 eulerAngles => new Vector3(Wrap(euler.x), Wrap(euler.y), Wrap(euler.z));
        static float Wrap(float a) { a %= 360f; return (a < 0 ? a + 360f : a) + 0f; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0, 0, 0);
        public override string ToString() => $"RGBA({r:0.##}, {g:0.##}, {b:0.##}, {a:0.##})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>Only here so that the namespace the scripts name exists.</summary>
    public static class GraphicsSettings { }
}
