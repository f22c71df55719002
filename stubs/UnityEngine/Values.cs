// Stand-in for the Unity engine: value types, time, input, resources, PlayerPrefs and the plain holders (Camera, Canvas).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public Color(float r, float g, float b, float a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);

        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x; this.y = y;
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Clamp(int v, int min, int max) => Math.Min(max, Math.Max(min, v));
        public static float Clamp01(float v) => Math.Min(1f, Math.Max(0f, v));
    }

    public static class Random
    {
        static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// max can never be returned here because NextDouble stays below 1, while Unity's float
        /// Range includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)Rng.NextDouble() * (max - min);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode { Return = 13, KeypadEnter = 271 }

    // 没有键盘：替身里从来没有按下的键
    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => false;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType;
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) => this.loadType = loadType;
    }

    public class Sprite : Object { }

    public class Font : Object { }

    public static class Resources
    {
        // 没有打包任何资源：Load 一律返回 null
        public static T Load<T>(string path) where T : Object => null;

        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live in a JSON file here rather than in Unity's per-platform store, which is the
        /// registry on Windows.
        /// </summary>
        public static string FilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MyGame", "PlayerPrefs.json");
        static Dictionary<string, string> _values;
        static string _loadedFrom;

        static Dictionary<string, string> Values()
        {
            if (_values != null && _loadedFrom == FilePath) return _values;
            _loadedFrom = FilePath;
            _values = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                : new Dictionary<string, string>();
            return _values;
        }

        public static string GetString(string key, string defaultValue = "") => Values().TryGetValue(key, out var v) ? v : defaultValue;

        public static void SetString(string key, string value)
        {
            Values()[key] = value;
            // Each change is written to disk at once, while Unity keeps changes in memory until
            // Save is called or the application quits.
            Save();
        }

        public static void DeleteKey(string key)
        {
            Values().Remove(key);
            Save();
        }

        public static void Save()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values()));
        }
    }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public bool orthographic;
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
    }
}
