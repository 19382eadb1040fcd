// Stand-in for Unity's frame loop (PlayerLoop.Step for the host), Time, Random, SystemInfo and
// Resources: the engine can't be had here.
using System;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        // One frame: time advances, then Update and then LateUpdate on every awake, enabled behaviour active in the hierarchy.
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            Run("Update");
            Run("LateUpdate");
        }

        static void Run(string message)
        {
            foreach (var behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
                if (behaviour._awoken && !behaviour._destroyed && behaviour.isActiveAndEnabled) behaviour.Send(message);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        static System.Random _random = new System.Random();

        /// <summary>
        /// Here value never reaches 1, while Unity's Random.value can return 1.
        /// </summary>
        public static float value => (float)_random.NextDouble();
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive > minInclusive ? _random.Next(minInclusive, maxExclusive) : minInclusive;
        /// <summary>
        /// The maximum is never returned exactly here, though Unity's float Range includes it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)_random.NextDouble() * (maxInclusive - minInclusive);
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always Vulkan unless -nographics is given, whereas Unity reports the device actually in
        /// use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType =>
            Environment.GetCommandLineArgs().Contains("-nographics", StringComparer.OrdinalIgnoreCase)
                ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.AllLive(type).ToArray();
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}
