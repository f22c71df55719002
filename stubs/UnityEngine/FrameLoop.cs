// Stand-in for the Unity engine: the player loop (main-thread context, Start/Update each frame) and a screen read as text,
// with clicks and typing in place of the mouse and keyboard. Used by stubs/UnityPlayer and by the tests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class FrameLoop
    {
        class MainThread : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> _posted = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => _posted.Enqueue((d, state));
            public override SynchronizationContext CreateCopy() => this;

            public void Run()
            {
                for (int n = _posted.Count; n > 0 && _posted.TryDequeue(out var p); n--) Try(() => p.Item1(p.Item2));
            }
        }

        static MainThread _main;
        static readonly Stopwatch Clock = new Stopwatch();

        /// <summary>Takes the calling thread as the main thread and runs every [RuntimeInitializeOnLoadMethod] of the assembly.</summary>
        public static void Boot(Assembly assembly)
        {
            _main = new MainThread();
            SynchronizationContext.SetSynchronizationContext(_main);
            Clock.Restart();
            Time.time = 0;
            foreach (var type in assembly.GetTypes())
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null) Try(() => m.Invoke(null, null));
        }

        /// <summary>
        /// Each frame calls only Start and Update; Unity's FixedUpdate, LateUpdate and coroutines
        /// never run here.
        /// </summary>
        public static void Frame()
        {
            float t = (float)Clock.Elapsed.TotalSeconds;
            Time.deltaTime = t - Time.time;
            Time.time = t;
            _main.Run();
            foreach (var mb in MonoBehaviour.Live.ToArray())
            {
                if (!mb.isActiveAndEnabled) continue;
                if (!mb.started) { mb.started = true; Try(() => mb.Call("Start")); }
                if (mb.isActiveAndEnabled) Try(() => mb.Call("Update"));
            }
        }

        /// <summary>Ends the game: every object destroyed (OnDestroy called), PlayerPrefs saved.</summary>
        public static void Quit()
        {
            foreach (var go in GameObject.All.ToArray())
                if (go.transform.parent == null) go.DestroyTree();
            PlayerPrefs.Save();
            SynchronizationContext.SetSynchronizationContext(null);
        }

        static void Try(Action a)
        {
            try { a(); }
            catch (Exception e) { Console.Error.WriteLine(e is TargetInvocationException { InnerException: not null } ? e.InnerException : e); }
        }
    }

    public static class StandInScreen
    {
        /// <summary>Every active Button, InputField and Text under the canvas, in creation order.</summary>
        public static List<Component> Items()
        {
            var list = new List<Component>();
            foreach (var go in GameObject.All)
                foreach (var c in go.Components)
                    if (Shown(c)) list.Add(c);
            return list.OrderBy(c => c.Order).ToList();
        }

        public static List<string> Lines()
        {
            var items = Items();
            var lines = new List<string>();
            for (int i = 0; i < items.Count; i++) lines.Add("#" + (i + 1) + " " + Describe(items[i]).Replace("\n", " | "));
            return lines;
        }

        public static string Label(Button b) => b.GetComponentInChildren<Text>()?.text ?? "";

        public static bool Click(string what)
        {
            var b = Find<Button>(what, Label);
            if (b == null || !b.interactable) return false;
            b.onClick.Invoke();
            return true;
        }

        public static bool Type(string what, string text)
        {
            var input = Find<InputField>(what, f => (f.placeholder as Text)?.text ?? "");
            if (input == null) return false;
            input.text = text;
            input.onEndEdit.Invoke(input.text);
            return true;
        }

        static T Find<T>(string what, Func<T, string> label) where T : Component
        {
            var items = Items();
            if (int.TryParse(what.TrimStart('#'), out int n))
                return n >= 1 && n <= items.Count ? items[n - 1] as T : null;
            return items.OfType<T>().FirstOrDefault(c => label(c).Contains(what));
        }

        static string Describe(Component c) => c switch
        {
            Button b => "[button] " + Label(b),
            InputField f => "[input " + ((f.placeholder as Text)?.text ?? "") + "] " + (f.textComponent?.text ?? f.text),
            Text t => t.text,
            _ => "",
        };

        static bool Shown(Component c)
        {
            if (!(c is Button || c is InputField || c is Text) || !((Behaviour)c).isActiveAndEnabled) return false;
            bool canvas = false;
            for (var t = c.transform; t != null; t = t.parent)
            {
                if (c is Text && (t.gameObject.GetComponent<Button>() != null || t.gameObject.GetComponent<InputField>() != null)) return false;
                if (t.gameObject.GetComponent<Canvas>() != null) canvas = true;
            }
            return canvas;
        }
    }
}
