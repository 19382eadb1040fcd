using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BrasaVo.Core;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrasaVo.ProgressivePortals.Tests
{
    /// The host's part as the example plays it, started once per process: the game's content, the
    /// core and the plug-in on a manager object, then ObjectDB, ZNetScene and Game woken.
    public static class Host
    {
        private static bool _started;

        /// In the test runner's own process the settings land in a folder of their own; a child
        /// process runs in the folder its test gave it.
        public static void Start(Action beforeWake = null)
        {
            if (_started) return;
            _started = true;
            if (!Child.IsChild) Directory.SetCurrentDirectory(Child.NewFolder());
            GameContent.Load();
            beforeWake?.Invoke();
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<CorePlugin>();
            manager.AddComponent<Plugin>();
            GameContent.Main.SetActive(true);
            if (Player.m_localPlayer == null) Game.instance.SpawnPlayer(Vector3.zero);
        }

        public static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

        public static Transform Ring(GameObject portal) => portal.transform.Find("New/small_portal");

        /// A portal placed in the world under its own tag, so tests don't pair with each other's.
        public static TeleportWorld Place(string prefab, string tag)
        {
            var placed = Player.m_localPlayer.PlacePiece(Prefab(prefab).GetComponent<Piece>(), Vector3.zero, Quaternion.identity);
            var portal = placed.GetComponent<TeleportWorld>();
            portal.SetText(tag);
            return portal;
        }

        public static float Alpha(TeleportWorld portal) => Field<float>(portal, "m_colorAlpha");

        /// The local player carrying just these items.
        public static Player Carrying(params string[] items)
        {
            var player = Player.m_localPlayer;
            player.GetInventory().GetAllItems().Clear();
            foreach (var item in items) player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item));
            return player;
        }

        public static void Frames(float seconds)
        {
            for (float t = 0; t < seconds; t += 0.1f) PlayerLoop.Step(0.1f);
        }

        public static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(target, args);

        public static T Field<T>(object target, string field) =>
            (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

        /// Reads any texture's pixels the way the plug-in does, through a render target.
        public static Color[] Pixels(Texture texture)
        {
            var target = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(texture, target);
            RenderTexture.active = target;
            var copy = new Texture2D(texture.width, texture.height);
            copy.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            RenderTexture.active = null;
            RenderTexture.ReleaseTemporary(target);
            return copy.GetPixels();
        }
    }

    /// Scenarios that need a fresh process (a start without a graphics device, at another core
    /// API, a second start, a missing item) run this assembly again with the scenario's name.
    public static class Child
    {
        public static bool IsChild;

        public static string Run(string scenario, string folder, params string[] flags)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(typeof(Child).Assembly.Location);
            start.ArgumentList.Add(scenario);
            foreach (var flag in flags) start.ArgumentList.Add(flag);
            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, output);
            return output;
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "portals-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static int Main(string[] args)
        {
            var scenario = typeof(Child).Assembly.GetTypes()
                .Select(t => t.GetMethod(args[0], BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .First(m => m != null);
            IsChild = true;
            try { scenario.Invoke(null, null); return 0; }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); return 1; }
        }
    }
}
