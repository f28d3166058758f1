using System;
using System.IO;
using System.Linq;
using DordeTix;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The runtime and the Harmony hooks are process-wide: tests that load the plugin run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The example's scene with the plugin loaded from a settings folder of the test's own; quits on Dispose.</summary>
sealed class Host : IDisposable
{
    public readonly HostScene Scene;
    public readonly Plugin Plugin;
    private readonly StringWriter log = new();
    private readonly TextWriter console = Console.Out;
    private readonly string settingsFolder = Directory.CreateTempSubdirectory().FullName;
    private bool quit;

    public Host(string settings = null, Action<HostScene> before = null)
    {
        Console.SetOut(log);
        if (settings != null) File.WriteAllText(Path.Combine(settingsFolder, "sv.melretro.dordetix.cfg"), settings);
        Scene = HostScene.Build();
        before?.Invoke(Scene);
        Plugin = HostScene.Load(settingsFolder);
    }

    public string Log => log.ToString();

    public void Steps(int frames, float deltaTime = 1f / 60f) { for (int i = 0; i < frames; i++) PlayerLoop.Step(deltaTime); }

    public static Transform Child(Component root, string name) => root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
    public static Transform Root(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name);

    /// <summary>Each hooked method with its count of postfixes.</summary>
    public static string[] Hooked() => Harmony.GetAllPatchedMethods().Select(m => (m, Harmony.GetPatchInfo(m).Postfixes.Count)).Where(h => h.Count > 0).Select(h => h.m.DeclaringType.Name + "." + h.m.Name + " x" + h.Count).OrderBy(n => n).ToArray();

    public static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) => Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");

    public void Dispose()
    {
        if (quit) return;
        quit = true; PlayerLoop.Quit(); Console.SetOut(console); Directory.Delete(settingsFolder, true);
    }
}
