/*
 * BepInEx entry point limited to one game process: Awake passes the plugin's config and logger to
 * ModRuntime.Start, and OnDestroy only logs whether ModRuntime.Instance is set.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DordeTix
{
    [BepInPlugin("sv.melretro.dordetix", "ALRETIA", "0.6.4")]
    [BepInProcess("Lethal Company.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            ModRuntime.Start(Config, Logger);
        }

        private void OnDestroy()
        {
            Logger.LogInfo(ModRuntime.Instance == null ? "Host Unity destruido; runtime Ruta3 no estaba activo." : "Host Unity destruido; runtime Ruta3 permanece activo hasta cerrar el juego.");
        }
    }
}
