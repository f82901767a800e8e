// Stand-in for the rest of the Unity engine (UnityEngine, UnityEngine.Networking, UnityEngine.UI)
// that the plug-in calls: values, plain-data meshes, materials and sprites, audio clips and a
// source that records what it plays (no device), immediate-mode GUI that records what is drawn,
// and a web request that reads a local audio file. Nothing is rendered and no audio is decoded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }

        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // degrees, applied around z, then x, then y
        public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            float half = degrees * Mathf.PI / 360f;
            float s = Mathf.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => s_random.Next(minInclusive, maxExclusive);
    }

    public static class LayerMask
    {
        private static readonly string[] s_layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "", "piece" };
        /// <summary>
        /// Layer names come from this fixed table; Unity reads them from the project's layer
        /// settings, though an unknown name gives -1 in both.
        /// </summary>
        public static int NameToLayer(string layerName) => Array.IndexOf(s_layers, layerName);
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Mesh : Object { }

    public class Sprite : Object { }

    public class Material : Object
    {
        public Color color = new Color(1f, 1f, 1f);

        public Material(string name) => this.name = name;

        public Material(Material source)
        {
            name = source.name;
            color = source.color;
        }

        // every material here has the standard shader, which has a main color
        public bool HasProperty(string propertyName) => propertyName == "_Color";
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer { }

    public class LODGroup : Component { }

    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size;
    }

    public enum AudioType { UNKNOWN, WAV, OGGVORBIS, MPEG }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : (float)samples / frequency;
        private float[] _data;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    // Records each sound it plays, with its volume.
    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public float spatialBlend;
        public bool ignoreListenerPause;
        public readonly List<(AudioClip clip, float volume)> played = new List<(AudioClip clip, float volume)>();

        public void Stop() { }
        /// <summary>
        /// Recorded even when the source is disabled or its object inactive; Unity plays nothing
        /// then.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => played.Add((clip, volumeScale));
    }

    public static class GUI
    {
        public static bool enabled = true;
    }

    public sealed class GUILayoutOption { }

    // Records each element drawn, a button as "[label]"; a button the host pressed returns true
    // once, when it is drawn enabled.
    public static class GUILayout
    {
        public static readonly List<string> drawn = new List<string>();
        private static string s_pressed;

        public static void Press(string label) => s_pressed = label;

        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption Width(float width) => new GUILayoutOption();

        public static void Label(string text, params GUILayoutOption[] options) => drawn.Add(text);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            drawn.Add("[" + text + "]");
            if (!GUI.enabled || s_pressed != text) return false;
            s_pressed = null;
            return true;
        }
    }

    public enum RuntimePlatform { OSXPlayer, WindowsPlayer, WindowsEditor, LinuxPlayer }

    public static class Application
    {
        // the system this runs on
        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text;
    }
}

namespace UnityEngine.Networking
{
    // Reads a local file (file:// URI) as an audio clip when sent; the clip is not decoded, its
    // length is the file's size taken as 16-bit mono at 44100 Hz.
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string _uri;
        internal AudioClip clip;

        internal UnityWebRequest(string uri) => _uri = uri;

        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = new Uri(_uri).LocalPath;
            if (File.Exists(path))
            {
                clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), (int)(new FileInfo(path).Length / 2), 1, 44100, false);
                result = Result.Success;
            }
            else
            {
                error = "Cannot read " + path;
                result = Result.ConnectionError;
            }
            // isDone is already true when SendWebRequest returns; Unity's request runs in the
            // background and finishes on a later frame.
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
