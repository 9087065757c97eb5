// Stand-in for UnityEngine (engine stand-in): Time, Input and the frame loop that the host drives.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
        public static float timeSinceLevelLoad => time - s_levelLoaded;
        internal static float s_levelLoaded;
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_heldLastFrame = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_held.Contains(key) && !s_heldLastFrame.Contains(key);

        // Host API: presses or releases a key; GetKeyDown reports a press until the next frame ends.
        public static void SetKey(KeyCode key, bool down)
        {
            if (down)
            {
                s_held.Add(key);
            }
            else
            {
                s_held.Remove(key);
            }
        }

        internal static void EndFrame()
        {
            s_heldLastFrame.Clear();
            s_heldLastFrame.UnionWith(s_held);
        }
    }

    // Host API: drives the engine one frame at a time.
    public static class FrameLoop
    {
        // Exceptions thrown by messages and Invoke targets; like the engine, the loop logs them and goes on.
        public static readonly List<Exception> Errors = new List<Exception>();

        internal static void Report(Exception e)
        {
            Errors.Add(e);
            System.Console.Error.WriteLine(e);
        }

        public static void Step(float deltaTime = 0.02f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.fixedDeltaTime = deltaTime;
            Time.time += deltaTime;
            RunStarts();
            Run("FixedUpdate");
            PhysicsWorld.Step();
            RunStarts();
            Run("Update");
            World.RunInvokes();
            RunStarts();
            Run("LateUpdate");
            World.RunPendingDestroys();
            Input.EndFrame();
        }

        // Host API: a world is loaded now; Time.timeSinceLevelLoad counts from here.
        public static void LoadLevel() => Time.s_levelLoaded = Time.time;

        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / deltaTime - 1e-4));
            for (int i = 0; i < frames; i++)
            {
                Step(deltaTime);
            }
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in World.Behaviours())
            {
                if (!mb.m_started && Runs(mb))
                {
                    mb.m_started = true;
                    World.Send(mb, "Start");
                }
            }
        }

        private static void Run(string message)
        {
            foreach (MonoBehaviour mb in World.Behaviours())
            {
                if (mb.m_started && Runs(mb))
                {
                    World.Send(mb, message);
                }
            }
        }

        private static bool Runs(MonoBehaviour mb) => !mb.m_destroyed && mb.m_enabled && mb.m_gameObject.m_live;
    }
}
