using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

// the stand-in is global state: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Daleks.Tests
{
    /// <summary>Does the host's part as the example does, on a fresh stand-in.</summary>
    static class Host
    {
        public static string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg");
        public static PlayerControllerB Me => StartOfRound.Instance.localPlayerController;

        /// <summary>A new config folder whose file, written by a first load, then gets these values.</summary>
        public static void Configure(params (string key, object value)[] settings)
        {
            Paths.ConfigPath = Directory.CreateTempSubdirectory("daleks").FullName;
            Load();
            var text = File.ReadAllText(ConfigFile);
            foreach (var (key, value) in settings)
                text = Regex.Replace(text, $"^{key} = .*$", $"{key} = {Convert.ToString(value, CultureInfo.InvariantCulture).ToLowerInvariant()}",
                                     RegexOptions.Multiline);
            File.WriteAllText(ConfigFile, text);
            Engine.Reset();
        }

        /// <summary>BepInEx's part: the manager object gets the plugin.</summary>
        public static void Load()
        {
            Engine.Reset();
            AutoTestDriver.Active = false;
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        /// <summary>With these settings and SpawnAtStart: boots, hosts, pulls the lever and runs until
        /// the plugin's own Dalek stands in the level and has started.</summary>
        public static DalekAI Round(params (string, object)[] settings)
        {
            Configure(settings.Append(("SpawnAtStart", true)).ToArray());
            Load();
            Game.Boot();
            UnityEngine.Object.FindObjectOfType<PreInitSceneScript>().ChooseLaunchOption(false);
            var menu = UnityEngine.Object.FindObjectsOfType<MenuManager>().First(m => !m.isInitScene);
            menu.ClickHostButton();
            menu.lobbyNameInputField.text = "test";
            menu.ConfirmHostButton();
            var lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
            lever.leverHasBeenPulled = true;
            lever.StartGame();
            DalekAI d = null;
            Assert.True(Engine.Run(5f, () => (d = RoundManager.Instance.SpawnedEnemies.OfType<DalekAI>().FirstOrDefault()) != null));
            Engine.Step();
            return d;
        }

        /// <summary>The Dalek at a spot facing yaw, the local player inside at another.</summary>
        public static void Place(DalekAI d, Vector3 dalek, float yaw, Vector3 player)
        {
            d.transform.position = dalek;
            d.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            Me.TeleportPlayer(player);
            Me.isInsideFactory = true;
        }

        public static int State(DalekAI d) => d.currentBehaviourStateIndex;

        public static DalekModel Model(DalekAI d) =>
            (DalekModel)typeof(DalekAI).GetField("model", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(d);

        public static string Capture(Action run)
        {
            var old = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { run(); }
            finally { Console.SetOut(old); }
            return log.ToString();
        }
    }
}
