/*
 * Tests for the Game harness: building a Game runs startup (log line, preference file, quality
 * settings), and each Load(map) call spawns or clears weather objects and logs what was spawned.
 * The tests read that log text back to check which weather and time each map got, both under fixed
 * overrides and under seeded random picks.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace WeatherGB.Tests
{
    public class StartAndChoiceTests
    {
        [Fact]
        public void StartLogsWritesDefaultPreferencesAndRaisesQuality()
        {
            // Quality is zeroed first so that the later assert for 2 shows startup raised it, not
            // a value left over from an earlier test.
            QualitySettings.antiAliasing = 0;
            Game game = new Game(weather: null);

            Assert.Contains("Loaded WeatherGB v1.2.9", game.Log.ToString());
            string cfg = File.ReadAllText("UserData/MelonPreferences.cfg");
            Assert.Contains("[WeatherGB]", cfg);
            Assert.Contains("WeatherOverride = \"Random\"", cfg);
            Assert.Contains("TimeOverride = \"Random\"", cfg);
            Assert.Equal(2, QualitySettings.antiAliasing);
            Assert.Equal(AnisotropicFiltering.ForceEnable, QualitySettings.anisotropicFiltering);
            Assert.Equal(ShadowResolution.High, QualitySettings.shadowResolution);
            Assert.Equal(ShadowProjection.StableFit, QualitySettings.shadowProjection);
        }

        [Fact]
        public void OverridesPickWeatherAndTimeButRainMapsStayRain()
        {
            // Both overrides are fixed here, so the Roof line must echo them exactly.
            Game game = new Game("Ash", "Night");

            game.Load("Roof");
            Assert.Contains("Spawned Ash weather (Night) for Roof", game.Log.ToString());
            // Even with the Ash override, this map must still log Rain, and it keeps the Night
            // time override.
            game.Load("Lighthouse");
            Assert.Contains("Spawned Rain weather (Night) for Lighthouse", game.Log.ToString());
        }

        [Fact]
        public void SceneWithoutWeatherSpawnsNothingAfterDestroyingThePrevious()
        {
            Game game = new Game();

            game.Load("Trawler");
            Assert.NotNull(Game.FindObject("WeatherMeshSystem"));
            // The load that spawns nothing must still remove the objects left by the Trawler load.
            game.Load("Docks");

            Assert.DoesNotContain("for Docks", game.Log.ToString());
            Assert.Null(Game.FindObject("WeatherMeshSystem"));
            Assert.Null(Game.FindObject("WeatherAudioHost"));
        }

        // Random picks, counted over many visits of each map.
        [Fact]
        public void RandomPicksFollowTheMapName()
        {
            Game game = new Game();
            // Random resolves to UnityEngine.Random, since System is not imported. Seeding after
            // construction makes the 420 picks below repeat from run to run.
            Random.InitState(7);
            foreach (string map in new[] { "Buoy", "Blimp", "Truck", "Roof", "Alley", "Crane", "Wheel" })
                for (int i = 0; i < 60; i++) game.Load(map);

            // Each log line becomes a tuple, for example "Spawned Ash weather (Night) for Roof"
            // gives ("Ash", "Night", "Roof").
            var spawned = Regex.Matches(game.Log.ToString(), @"Spawned (\w+) weather \((\w+)\) for (\w+)")
                .Select(m => (weather: m.Groups[1].Value, time: m.Groups[2].Value, map: m.Groups[3].Value)).ToList();
            int Count(string map, System.Func<(string weather, string time, string map), bool> rule) => spawned.Count(s => s.map == map && rule(s));

            Assert.Equal(60, Count("Buoy", s => s.weather == "Snow"));
            Assert.Equal(60, Count("Blimp", s => s.weather == "Rain"));
            Assert.Equal(60, Count("Truck", s => s.weather == "Rain"));
            Assert.Equal(60, Count("Roof", s => s.weather != "Ash"));
            // The ranges are counts out of 60 visits, so Roof snow must fall between 4 and 24
            // picks.
            Assert.InRange(Count("Roof", s => s.weather == "Snow"), 4, 24);
            Assert.Equal(0, Count("Alley", s => s.weather == "Rain"));
            Assert.InRange(Count("Alley", s => s.weather == "Snow"), 15, 45);
            Assert.Equal(0, Count("Crane", s => s.time == "Evening"));
            Assert.InRange(Count("Crane", s => s.time == "Day"), 15, 45);
            // Evening counts are checked against a 28 to 50 window out of 60 for both Wheel and
            // Roof.
            Assert.InRange(Count("Wheel", s => s.time == "Evening"), 28, 50);
            Assert.InRange(Count("Roof", s => s.time == "Evening"), 28, 50);
        }
    }
}
