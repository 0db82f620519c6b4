// Stand-in for the Unity engine: the host's frame loop and input (Host), Time, Input, Screen, Cursor, KeyCode, Event, Debug, SceneManager.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>One thing the last Repaint drew: a label (Text) or a texture (Texture name), in screen space.</summary>
    public sealed class Drawn
    {
        public string Text;
        public string Texture;
        public Texture Image;
        public Rect Rect;
        public Color Color;

        public override string ToString() => (Text != null ? "label \"" + Text + "\"" : "texture " + Texture) + " " + Rect + " " + Color;
    }

    /// <summary>Drives the engine for the example host and the tests: frames, input, clicks and what GUI drew.</summary>
    public static class Host
    {
        public static readonly List<Drawn> Drawn = new List<Drawn>();
        internal static readonly HashSet<KeyCode> Keys = new HashSet<KeyCode>();
        internal static Vector2 Mouse;
        internal static bool MouseDown;
        private static readonly Queue<Vector2> Clicks = new Queue<Vector2>();

        /// <summary>
        /// Destroys every live object (OnDestroy called) and resets input, clicks and GUI state. The clock runs on, as a
        /// game's never restarts.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject go in Object.Live.Values.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray()) Object.Destroy(go);
            foreach (Object o in Object.Live.Values.ToArray()) Object.Destroy(o);
            Keys.Clear();
            Mouse = Vector2.zero;
            MouseDown = false;
            Clicks.Clear();
            Drawn.Clear();
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            RenderTexture.active = null;
            GL.sRGBWrite = false;
            GUI.ResetState();
            Event.current = null;
        }

        /// <summary>
        /// One frame: time advances, then for live active and enabled behaviours Start (once), FixedUpdate and Update,
        /// then coroutines step, then OnGUI gets a Layout, a MouseDown if a click is queued, and a Repaint.
        /// </summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            foreach (MonoBehaviour b in Running())
            {
                if (b.started || !Runs(b)) continue;
                b.started = true;
                Messages.Call(b, "Start", null);
            }
            foreach (MonoBehaviour b in Running())
            {
                if (Runs(b)) Messages.Call(b, "FixedUpdate", null);
            }
            foreach (MonoBehaviour b in Running())
            {
                if (Runs(b)) Messages.Call(b, "Update", null);
            }
            foreach (MonoBehaviour b in Running())
            {
                foreach (Coroutine c in b.coroutines.ToArray())
                {
                    if (!b.destroyed && b.gameObject.activeInHierarchy) c.Step();
                }
                b.coroutines.RemoveAll(c => c.done);
            }
            Gui(new Event { type = EventType.Layout });
            if (Clicks.Count > 0) Gui(new Event { type = EventType.MouseDown, button = 0, screenMouse = Clicks.Dequeue() });
            Drawn.Clear();
            Gui(new Event { type = EventType.Repaint });
            Event.current = null;
        }

        /// <summary>Frames at 60 fps until that many seconds have passed.</summary>
        public static void Run(float seconds)
        {
            double end = Time.exactTime + seconds - 1e-4;
            while (Time.exactTime < end) Frame();
        }

        public static void SetKey(KeyCode key, bool down)
        {
            if (down) Keys.Add(key);
            else Keys.Remove(key);
        }

        /// <summary>Position in GUI space (1920x1080, y down); leftDown is what Input.GetMouseButton(0) reads.</summary>
        public static void SetMouse(float x, float y, bool leftDown)
        {
            Mouse = new Vector2(x, y);
            MouseDown = leftDown;
        }

        /// <summary>Queues one left MouseDown at that GUI position for the next frame and moves the mouse there.</summary>
        public static void Click(float x, float y)
        {
            Mouse = new Vector2(x, y);
            Clicks.Enqueue(Mouse);
        }

        private static MonoBehaviour[] Running() => Object.Live.Values.OfType<MonoBehaviour>().ToArray();

        private static bool Runs(MonoBehaviour b) => !b.destroyed && b.awoken && b.enabled && b.gameObject.activeInHierarchy;

        private static void Gui(Event e)
        {
            foreach (MonoBehaviour b in Running())
            {
                if (!Runs(b) || !Messages.Has(b, "OnGUI")) continue;
                Event.current = e;
                GUI.ResetState();
                Messages.Call(b, "OnGUI", null);
            }
        }
    }

    public static class Time
    {
        internal static double exactTime;
        public static float time => (float)exactTime;
        public static float unscaledTime => (float)exactTime;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            exactTime += dt;
            deltaTime = unscaledDeltaTime = fixedDeltaTime = dt;
            frameCount++;
        }
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => Host.Keys.Contains(key);
        public static bool GetMouseButton(int button) => button == 0 && Host.MouseDown;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        Repaint = 7,
        Layout = 8,
        Used = 12
    }

    /// <summary>The GUI event being processed; mousePosition is in the current GUI space (matrix and scroll views applied).</summary>
    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type;
        public int button;
        internal Vector2? screenMouse;

        public Vector2 mousePosition
        {
            get => GUI.ToGuiSpace(screenMouse ?? Host.Mouse);
            set => screenMouse = value;
        }

        public void Use() => type = EventType.Used;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Raises sceneLoaded for a scene of that name (objects are kept: there are no scene files).</summary>
        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}
