using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using WeatherGB.Example;

// WeatherMod and the engine stand-in hold static state, and each test sets the working directory.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WeatherGB.Tests
{
    // A game folder of the test's own as the working directory, and the mod started in it
    // as the example host starts it, with its log captured.
    internal sealed class Game
    {
        public readonly WeatherMod Mod = new WeatherMod();
        public readonly StringWriter Log = new StringWriter();

        // weather/time null: no preferences file, so the mod writes its defaults.
        public Game(string weather = "Random", string time = "Random", params string[] wavs)
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("WeatherGB.").FullName);
            Directory.CreateDirectory("UserData");
            Directory.CreateDirectory("Mods");
            if (weather != null)
                File.WriteAllText("UserData/MelonPreferences.cfg", $"[WeatherGB]\nWeatherOverride = \"{weather}\"\nTimeOverride = \"{time}\"\n");
            foreach (string wav in wavs) WriteWav(Path.Combine("Mods", wav), 1, 16, Samples);
            Console.SetOut(Log);
            Mod.OnInitializeMelon();
        }

        public static readonly float[] Samples = { 0f, 0.5f, -0.5f, 0.25f };

        public void Load(string scene) => Program.LoadScene(Mod, 0, scene);

        public void Run(float seconds, int pressFrame = -1) => Program.RunFrames(Mod, (int)Math.Round(seconds * Program.FramesPerSecond), pressFrame);

        public static T Find<T>(string name) where T : Component => UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault(c => c.name == name);

        public static GameObject FindObject(string name) => UnityEngine.Object.FindObjectsOfType<GameObject>().FirstOrDefault(go => go.name == name);

        public static Material GroundMaterial => Find<MeshRenderer>("Ground").sharedMaterial;

        // A RIFF/WAVE file, mono at 8 kHz: format 1 is PCM, 3 is float.
        public static void WriteWav(string path, int format, int bits, float[] samples)
        {
            using var data = new MemoryStream();
            using var w = new BinaryWriter(data);
            foreach (float s in samples)
            {
                if (format == 3) w.Write(s);
                else if (bits == 8) w.Write((byte)(s * 128 + 128));
                else if (bits == 16) w.Write((short)(s * 32768));
                else if (bits == 24) { int v = (int)(s * 8388608); w.Write((byte)v); w.Write((short)(v >> 8)); }
                else w.Write((int)(s * 2147483648.0));
            }
            byte[] pcm = data.ToArray();
            using var file = new BinaryWriter(File.Create(path));
            file.Write(Encoding.ASCII.GetBytes("RIFF"));
            file.Write(36 + pcm.Length);
            file.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            file.Write(16);
            file.Write((short)format);
            file.Write((short)1);
            file.Write(8000);
            file.Write(8000 * bits / 8);
            file.Write((short)(bits / 8));
            file.Write((short)bits);
            file.Write(Encoding.ASCII.GetBytes("data"));
            file.Write(pcm.Length);
            file.Write(pcm);
        }
    }
}
