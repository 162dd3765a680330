using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace Moonmail2.Tests
{
    // Starts the game as the start program does: the engine stand-in's player loop with the first scene.
    public static class Game
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "Moonmail2.csproj"))) return dir.FullName;
            // Built elsewhere (an artifacts folder): the repository is where this file was compiled from.
            return Path.GetDirectoryName(SourceFolder());
        }

        static string SourceFolder([System.Runtime.CompilerServices.CallerFilePath] string file = "") => Path.GetDirectoryName(file);

        public static string FreshFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mm2-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // A fresh engine and persistent data folder, then the scene (MM2Scene unless given).
        // keepData: the same persistent data folder as the last start (a relaunch).
        // paced: 60 frames a second of real time, as a player runs (for play against another process).
        public static GameObject Start(Type scene = null, bool keepData = false, bool paced = false)
        {
            scene = scene ?? typeof(MM2Scene);
            Environment.SetEnvironmentVariable("MM2_UNPACED", paced ? null : "1");
            if (!keepData || Environment.GetEnvironmentVariable("MM2_PERSISTENT_DATA_PATH") == null)
                Environment.SetEnvironmentVariable("MM2_PERSISTENT_DATA_PATH", FreshFolder());
            EngineHost.ResourcesRoot = Environment.GetEnvironmentVariable("MM2_TEST_RESOURCES") ?? Path.Combine(Root, "Resources");
            GameObject root = null;
            EngineHost.Start(scene.Assembly, () => { root = new GameObject(scene.Name); root.AddComponent(scene); return root; });
            return root;
        }

        // Starts the game and skips the opening with a key, in the frames a skip needs (the film alone runs for
        // about 118): the main menu.
        public static MM2Menu ToMainMenu(bool keepData = false, bool paced = false)
        {
            Start(keepData: keepData, paced: paced);
            Frames(3);
            Tap(UnityEngine.InputSystem.Key.Space);
            var menu = Find<MM2Menu>();
            Xunit.Assert.True(Until(() => MM2Boot76.Instance.Current == MM2Boot76.Phase.Done && menu.Current == MM2Menu.Page.Main, 5));
            return menu;
        }

        public static void Frames(int n) { for (int i = 0; i < n; i++) EngineHost.Frame(); }

        // Runs frames until the condition holds; false when it never did within the limit.
        public static bool Until(Func<bool> done, int maxFrames = 3600)
        {
            for (int i = 0; i < maxFrames; i++) { if (done()) return true; EngineHost.Frame(); }
            return done();
        }

        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();

        // A key pressed for one frame, then released.
        public static void Tap(UnityEngine.InputSystem.Key key, int holdFrames = 1)
        {
            UnityEngine.InputSystem.InputSystem.QueueStateEvent(UnityEngine.InputSystem.Keyboard.current, new UnityEngine.InputSystem.LowLevel.KeyboardState(key));
            Frames(holdFrames);
            UnityEngine.InputSystem.InputSystem.QueueStateEvent(UnityEngine.InputSystem.Keyboard.current, new UnityEngine.InputSystem.LowLevel.KeyboardState());
            Frames(1);
        }

        // The mouse at a screen point (y up from the bottom, as the device reports it), with its buttons.
        public static void Mouse(Vector2 screen, bool left = false, bool right = false)
        {
            var state = new UnityEngine.InputSystem.LowLevel.MouseState { position = screen };
            if (left) state = state.WithButton(UnityEngine.InputSystem.LowLevel.MouseButton.Left);
            if (right) state = state.WithButton(UnityEngine.InputSystem.LowLevel.MouseButton.Right);
            UnityEngine.InputSystem.InputSystem.QueueStateEvent(UnityEngine.InputSystem.Mouse.current, state);
            Frames(1);
        }

        // A left click at a GUI point (y down from the top of the screen).
        public static void Click(Vector2 gui)
        {
            var screen = new Vector2(gui.x, Screen.height - gui.y);
            Mouse(screen); Mouse(screen, true); Mouse(screen);
        }

        // Holds a key for some frames, then releases it.
        public static void Hold(UnityEngine.InputSystem.Key key, int frames) { Tap(key, frames); }

        // Runs the start program in its own process (flags are read from the command line, as in a player).
        public static int RunPlayer(out string output, int timeoutSeconds, params string[] args)
            => RunUntil(out output, "Player.dll", null, timeoutSeconds, null, args);

        // Runs a program of the test output folder (the start, or this assembly's option probe) unpaced, with a fresh
        // persistent data folder and the extra environment, until it quits or writes a line containing `until` (then it
        // is stopped): the exit code, or -1 when it was stopped or killed at the timeout.
        public static int RunUntil(out string output, string dll, string until, int timeoutSeconds,
            System.Collections.Generic.IDictionary<string, string> env, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (var a in args) info.ArgumentList.Add(a);
            info.Environment["MM2_UNPACED"] = "1";
            info.Environment["MM2_PERSISTENT_DATA_PATH"] = FreshFolder();
            if (env != null) foreach (var pair in env) info.Environment[pair.Key] = pair.Value;
            var text = new System.Text.StringBuilder();
            var seen = new System.Threading.ManualResetEventSlim();   // not disposed: a late Exited may still set it
            using var p = new Process { StartInfo = info };
            DataReceivedEventHandler read = (_, e) =>
            {
                if (e.Data == null) return;
                lock (text) text.AppendLine(e.Data);
                if (until != null && e.Data.Contains(until)) seen.Set();
            };
            p.OutputDataReceived += read; p.ErrorDataReceived += read;
            p.EnableRaisingEvents = true; p.Exited += (_, _) => seen.Set();
            p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
            seen.Wait(timeoutSeconds * 1000);
            bool quit = p.HasExited;
            if (!quit) { p.Kill(true); }
            p.WaitForExit();
            lock (text) output = text.ToString();
            return quit ? p.ExitCode : -1;
        }

        // The start program left running, paced at 60 fps as a player is: two processes playing together
        // over a real network need the pacing. Dispose kills it if it is still running.
        public static RunningPlayer StartPlayer(params string[] args) => new RunningPlayer(args);

        public sealed class RunningPlayer : IDisposable
        {
            readonly Process process;
            readonly System.Text.StringBuilder text = new System.Text.StringBuilder();

            public RunningPlayer(string[] args)
            {
                var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root };
                info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
                foreach (var a in args) info.ArgumentList.Add(a);
                info.Environment.Remove("MM2_UNPACED");
                info.Environment["MM2_PERSISTENT_DATA_PATH"] = FreshFolder();
                process = new Process { StartInfo = info };
                process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (text) text.AppendLine(e.Data); };
                process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (text) text.AppendLine(e.Data); };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            public string Output { get { lock (text) return text.ToString(); } }

            // The exit code, or -1 (and the process killed) when it did not end in time.
            public int Wait(int timeoutSeconds)
            {
                if (!process.WaitForExit(timeoutSeconds * 1000)) { Dispose(); return -1; }
                process.WaitForExit();
                return process.ExitCode;
            }

            public void Dispose()
            {
                try { if (!process.HasExited) { process.Kill(true); process.WaitForExit(); } } catch (InvalidOperationException) { }
            }
        }
    }
}
