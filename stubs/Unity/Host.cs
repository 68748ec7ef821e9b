// Stand-in for Unity's player loop, Time, Application and SceneManagement. UnityHost is the
// host's side (the engine itself): the example and tests drive frames, audio, scene loads,
// quitting and microphones through it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class UnityHost
    {
        private static readonly Dictionary<Type, int> orders = new();

        // Host side: what AudioSettings.outputSampleRate reports.
        public static int OutputSampleRate { get; set; } = 48000;

        // One frame: input, Start/Update/LateUpdate in execution order, before-render, then destroys.
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            InputSystem.InputSystem.Update();
            var behaviours = Object.Snapshot().OfType<Behaviour>().OrderBy(Order).ToArray();
            foreach (var behaviour in behaviours)
                if (behaviour.running && !behaviour.started) { behaviour.started = true; Lifecycle.Call(behaviour, "Start"); }
            foreach (var behaviour in behaviours) if (behaviour.running) Lifecycle.Call(behaviour, "Update");
            foreach (var behaviour in behaviours) if (behaviour.running) Lifecycle.Call(behaviour, "LateUpdate");
            Application.RaiseBeforeRender();
            Object.FlushDestroys();
        }

        // One audio block for every playing source; each source keeps its block in LastOutput.
        public static void Audio(int frames)
        {
            foreach (var source in Object.Snapshot().OfType<AudioSource>()) if (source.isActiveAndEnabled) source.Render(frames);
        }

        // A single-mode load: everything but DontDestroyOnLoad roots and assets goes.
        public static void LoadScene(string name)
        {
            foreach (var root in Roots()) if (!root.keepOnLoad) root.DestroyNow();
            SceneManager.Load(name);
        }

        public static void Quit()
        {
            Application.RaiseQuitting();
            foreach (var behaviour in Object.Snapshot().OfType<Behaviour>()) if (behaviour.running) Lifecycle.Call(behaviour, "OnApplicationQuit");
            DestroyAll();
        }

        public static void AddMicrophone(string name, Func<double, float> signal) => Microphone.Add(name, signal);

        public static void RemoveMicrophone(string name) => Microphone.Remove(name);

        public static void ChangeAudioConfiguration(bool deviceWasChanged) => AudioSettings.RaiseConfigurationChanged(deviceWasChanged);

        // For tests: a fresh engine. Every object is destroyed (with its messages), and the
        // engine's events, clock, microphones and audio settings go back to their start.
        // The keyboard belongs to the input stand-in and is left as it is.
        public static void Reset()
        {
            DestroyAll();
            Object.ClearPending();
            Time.Reset();
            Application.Clear();
            SceneManager.Clear();
            AudioSettings.Clear();
            Microphone.Clear();
            AudioListener.volume = 1;
            AudioListener.pause = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            OutputSampleRate = 48000;
        }

        private static void DestroyAll()
        {
            foreach (var root in Roots()) root.DestroyNow();
            foreach (var value in Object.Snapshot()) if (value) value.DestroyNow();
            Object.ClearPending();
        }

        private static GameObject[] Roots() => Object.Snapshot().OfType<GameObject>().Where(value => value.transform.parent is null).ToArray();

        private static int Order(Behaviour behaviour)
        {
            var type = behaviour.GetType();
            lock (orders)
            {
                if (!orders.TryGetValue(type, out var order))
                    orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0;
                return order;
            }
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        internal static void Advance(float step)
        {
            frameCount++;
            time += step;
            unscaledTime += step;
            deltaTime = unscaledDeltaTime = step;
        }

        internal static void Reset()
        {
            frameCount = 0;
            time = deltaTime = unscaledTime = unscaledDeltaTime = 0;
        }
    }

    public static class Application
    {
        public static event Action? quitting;

        public static event UnityAction? onBeforeRender;

        internal static void RaiseQuitting() => Lifecycle.Raise(quitting);

        internal static void RaiseBeforeRender() => Lifecycle.Raise(onBeforeRender);

        internal static void Clear() => (quitting, onBeforeRender) = (null, null);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name) => this.name = name;

        public string name { get; }
    }

    public enum LoadSceneMode
    {
        Single,
        Additive,
    }

    public static class SceneManager
    {
        private static Scene active = new("");

        public static event UnityAction<Scene, LoadSceneMode>? sceneLoaded;

        internal static void Load(string name)
        {
            active = new Scene(name);
            Lifecycle.Raise(sceneLoaded, active, LoadSceneMode.Single);
        }

        internal static void Clear() => (active, sceneLoaded) = (new Scene(""), null);
    }
}
