using System;
using System.Globalization;
using System.IO;
using Rewired;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    /// <summary>
    /// The start: plays the engine's part for the game's scripts. It registers the placeholder prefabs, loads the
    /// first scene, runs the frame loop at 60 frames a second and feeds typed input to the Rewired stand-in.
    ///
    /// Input, one command a line (blank lines and lines starting with # are skipped):
    ///   wait N          run N frames
    ///   Action          press the action of the game's input map for one frame, then release it (MenuOk, Jump...)
    ///   Action value    hold the action at that value until set again (MoveX 1, MoveX 0)
    ///   connect NAME    plug in a controller named NAME (Xbox One Controller, DualShock 4...) that sends the actions
    ///                   typed after it
    ///   disconnect      unplug that controller; the actions typed after it come from the keyboard again
    /// Output: the game's log, the scenes loaded, each menu shown or hidden, the main menu's state, the highlighted
    /// button, the selected save slot, the input mode and the button glyphs, each line with the frame it happened in.
    /// The program ends at the end of its input (after letting the game settle) or when the game quits.
    ///
    /// Options: --steam starts the Steam stand-in's client (the game takes its Steam paths);
    ///          --persistent DIR sets the persistent data folder (default ./persistent);
    ///          --news URL sets the address the game news are read under (default the game's own).
    /// </summary>
    public static class Program
    {
        private const float FrameSeconds = 1f / 60f;
        private const int SettleFrames = 180;

        private static int frame;
        private static bool quitRequested;
        private static MenuWatcher watcher;
        private static string newsServer;
        // The controller that sends the typed actions (connect NAME), or -1 for the keyboard.
        private static int joystick = -1;

        public static int Main(string[] args)
        {
            bool steam = false;
            string persistent = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--steam")
                {
                    steam = true;
                }
                else if (args[i] == "--persistent" && i + 1 < args.Length)
                {
                    persistent = args[++i];
                }
                else if (args[i] == "--news" && i + 1 < args.Length)
                {
                    newsServer = args[++i];
                }
                else
                {
                    Console.Error.WriteLine("usage: host [--steam] [--persistent DIR] [--news URL] < commands");
                    return 2;
                }
            }

            Debug.WriteToConsole = false;
            Debug.Logged += OnLogged;
            Application.Quitting += () => quitRequested = true;

            SteamAPI.StandInEnabled = steam;
            if (persistent != null)
            {
                Application.persistentDataPath = persistent;
            }
            // The local save backend writes to the folder the start gives it: the persistent data folder.
            TelmeTra.LocalSaveGameManager.defaultSaveDirectory = Application.persistentDataPath;
            Report("start: " + (steam ? "Steam stand-in running" : "no Steam (local user)") + ", persistent data in " + Application.persistentDataPath);

            GamePrefabs prefabs = new GamePrefabs();
            prefabs.BuildAndRegister();
            foreach (string menu in prefabs.MenusWithoutClass)
            {
                Report("menu without a class in the code, not registered: " + menu);
            }

            Scenes scenes = new Scenes(prefabs, Report);
            Engine.SceneBuilder = scenes.Build;
            watcher = new MenuWatcher(Report);
            GameObject observer = new GameObject("HostObserver");
            observer.AddComponent<HostObserver>().watcher = watcher;
            UnityEngine.Object.DontDestroyOnLoad(observer);
            SceneManager.LoadScene(Scenes.FirstScene);

            try
            {
                RunCommands(Console.In);
                if (!quitRequested)
                {
                    Report("end of input: running " + SettleFrames + " more frames");
                    Run(SettleFrames);
                }
            }
            catch (Exception e)
            {
                Report("host failure: " + e);
                return 1;
            }

            Report(quitRequested ? "the game quit" : "stopped at the end of input");
            return 0;
        }

        private static void RunCommands(TextReader input)
        {
            string line;
            while (!quitRequested && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                Report("> " + line);
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts[0] == "wait")
                {
                    int frames = 1;
                    if (parts.Length > 1 && (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out frames) || frames < 0))
                    {
                        Report("not a frame count: " + parts[1]);
                        continue;
                    }
                    Run(frames);
                    continue;
                }

                if (parts[0] == "connect" && parts.Length > 1)
                {
                    joystick = InputSource.ConnectJoystick(line.Substring(parts[0].Length).Trim());
                    Run(1);
                    continue;
                }
                if (parts[0] == "disconnect")
                {
                    if (joystick < 0)
                    {
                        Report("no controller is connected (connect NAME plugs one in)");
                        continue;
                    }
                    InputSource.DisconnectJoystick(joystick);
                    joystick = -1;
                    Run(1);
                    continue;
                }

                string action = parts[0];
                if (ReInput.mapping.GetAction(action) == null)
                {
                    Report("no action '" + action + "' in the game's input map (try MenuUp, MenuDown, MenuLeft, MenuRight, MenuOk, MenuCancel, Jump, MoveX 1, wait 30)");
                    continue;
                }
                if (parts.Length > 1)
                {
                    float value;
                    if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    {
                        Report("not a value: " + parts[1]);
                        continue;
                    }
                    InputSource.Set(action, value, joystick);
                    Run(1);
                }
                else
                {
                    Tap(action);
                }
            }
        }

        /// <summary>
        /// Presses the action until the game has polled it, then releases it until the game has polled that too. The
        /// game polls its input in fixed steps (0.02 s), which a 60 fps frame does not always contain, so each state is
        /// held until a fixed step has run; while the game is paused (time scale 0) it polls every frame instead.
        /// </summary>
        private static void Tap(string action)
        {
            InputSource.Press(action, joystick);
            RunUntilPolled();
            InputSource.Release(action);
            RunUntilPolled();
        }

        private static void RunUntilPolled()
        {
            float fixedTimeBefore = Time.fixedTime;
            int frames = 0;
            do
            {
                Run(1);
                frames++;
            }
            while (!quitRequested && Time.fixedTime == fixedTimeBefore && Time.timeScale > 0.001f && frames < 10);
        }

        private static void Run(int frames)
        {
            for (int i = 0; i < frames && !quitRequested; i++)
            {
                frame++;
                Engine.Tick(FrameSeconds);
                // The news manager is made by the bootstrap; its first download starts a moment after the menu shows.
                if (newsServer != null && Singletons.gameNews != null)
                {
                    Singletons.gameNews.newsServerUrl = newsServer;
                    newsServer = null;
                }
                watcher.Poll();
            }
        }

        private static void Report(string text)
        {
            Console.Out.WriteLine("[" + frame.ToString("D5", CultureInfo.InvariantCulture) + "] " + text);
        }

        private static void OnLogged(string text, LogType type)
        {
            string kind;
            switch (type)
            {
                case LogType.Warning:
                    kind = "game warning: ";
                    break;
                case LogType.Error:
                case LogType.Assert:
                    kind = "game error: ";
                    break;
                case LogType.Exception:
                    kind = "game exception: ";
                    break;
                default:
                    kind = "game log: ";
                    break;
            }
            Report(kind + text);
        }
    }
}
