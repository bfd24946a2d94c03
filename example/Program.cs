using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace WeatherGB.Example
{
    // The host: does for WeatherGB what MelonLoader and the game do. Run from the game
    // folder (the repo root), with scene names as arguments.
    public static class Program
    {
        public const int FramesPerSecond = 60;
        public const int SecondsPerScene = 30;

        public static void Main(string[] args)
        {
            WeatherMod mod = new WeatherMod();
            mod.OnInitializeMelon();
            for (int i = 0; i < args.Length; i++)
            {
                LoadScene(mod, i, args[i]);
                RunFrames(mod, SecondsPerScene * FramesPerSecond, FramesPerSecond);
                Console.WriteLine(StockScene.Describe(args[i]));
            }
        }

        public static void LoadScene(WeatherMod mod, int buildIndex, string sceneName)
        {
            SceneManager.LoadScene(sceneName);
            StockScene.Build();
            mod.OnSceneWasLoaded(buildIndex, sceneName);
        }

        // Frames at 60 fps; backslash is pressed in the frame at one second.
        public static void RunFrames(WeatherMod mod, int frames, int pressFrame = -1)
        {
            for (int frame = 1; frame <= frames; frame++)
            {
                Time.Advance(1f / FramesPerSecond);
                if (frame == pressFrame) Keyboard.current.backslashKey.Press();
                mod.OnUpdate();
            }
        }
    }
}
