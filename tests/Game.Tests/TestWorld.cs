using System;
using System.IO;
using Rewired;
using Steamworks;
using UnityEngine;

namespace Game.Tests
{
    /// <summary>
    /// A fresh stand-in engine for one test: no objects, no input, Steam off, and a persistent data
    /// folder of its own under the temporary folder. Dispose clears it all again.
    /// </summary>
    public sealed class TestWorld : IDisposable
    {
        public const float FrameTime = 1f / 60f;

        public readonly string DataPath;

        public TestWorld()
        {
            Engine.Reset();
            InputSource.Reset();
            SteamAPI.ResetStandIn();
            Debug.WriteToConsole = false;
            DataPath = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataPath);
            Application.persistentDataPath = DataPath;
            TelmeTra.LocalSaveGameManager.defaultSaveDirectory = DataPath;
        }

        /// <summary>Runs the frame loop for the given number of frames.</summary>
        public void Run(int frames = 1, float seconds = FrameTime)
        {
            for (int i = 0; i < frames; i++)
            {
                Engine.Tick(seconds);
            }
        }

        /// <summary>Makes a live GameObject with the given component.</summary>
        public T Add<T>(string name = null) where T : Component
        {
            return new GameObject(name ?? typeof(T).Name).AddComponent<T>();
        }

        public void Dispose()
        {
            Engine.Reset();
            InputSource.Reset();
            SteamAPI.ResetStandIn();
            TelmeTra.LocalSaveGameManager.defaultSaveDirectory = null;
            try
            {
                Directory.Delete(DataPath, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
