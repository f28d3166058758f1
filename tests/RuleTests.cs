/*
 * Checks the rules the jobs rest on. The nested save-and-restore of CameraVisibility and the
 * exterior keyword match are tested on their own. The microbus size floor, the Mirage wheel fit
 * with its manual fallback, the legacy camera path and the delay before later vehicles are mounted
 * are tested through a Host.
 */
using System.Collections.Generic;
using System.Linq;
using DordeTix;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

/// <summary>The rules the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// A mutable flag that the CameraVisibility under test reads and writes through its getter and
    /// setter lambdas.
    /// </summary>
    private sealed class Flag { public bool On; }
    /// <summary>
    /// Turns flag and value tuples into the key-value pairs that Begin takes.
    /// </summary>
    private static KeyValuePair<Flag, bool>[] Set(params (Flag flag, bool on)[] values) => values.Select(v => new KeyValuePair<Flag, bool>(v.flag, v.on)).ToArray();

    [Fact]
    public void CameraVisibilityRestoresNestedCamerasInnerFirstIgnoresAnEndOffTheTopAndClearsAll()
    {
        Flag a = new(), b = new();
        var visibility = new CameraVisibility<Flag>(f => f.On, (f, on) => f.On = on);
        object outer = "outer", inner = "inner";
        // The outer Begin turns a on and saves its previous off. The inner Begin turns a off and b
        // on, saving on and off.
        visibility.Begin(outer, Set((a, true)));
        visibility.Begin(inner, Set((a, false), (b, true)));
        // Ending outer while inner is on top changes nothing, and the depth stays 2. Ending inner
        // then restores a on and b off, and ending outer restores a off.
        visibility.End(outer);
        Assert.Equal((false, true, 2), (a.On, b.On, visibility.Depth));
        visibility.End(inner);
        Assert.Equal((true, false), (a.On, b.On));
        visibility.End(outer);
        Assert.False(a.On);
        visibility.Begin(outer, Set((a, true))); visibility.Begin(inner, Set((b, true)));
        // Clear unwinds every open camera, returning both flags to their first values and the
        // depth to zero.
        visibility.Clear();
        Assert.Equal((false, false, 0), (a.On, b.On, visibility.Depth));
    }

    [Fact]
    public void ExteriorAccessMatchesAKeywordAnywhereInThePathInAnyCase()
    {
        // A keyword anywhere in the path matches regardless of case, and null never matches.
        Assert.True(ShipExteriorRules.KeepAccess("Exterior/OuterCATWALK_02/Plates"));
        Assert.False(ShipExteriorRules.KeepAccess("ShipHull/HullPlates"));
        Assert.False(ShipExteriorRules.KeepAccess(null));
    }

    [Fact]
    public void MicrobusSizeIsRaisedToTheClampAndGrowsWithALargerInterior()
    {
        // A 0.1-unit interior with a settings size of 1 still gives a scale of about 1.43, 1.12,
        // 0.92 (3/2.1, 3/2.68, 6/6.5), so a floor sets the size. The default interior gives about
        // 3.19, 1.64, 2.09.
        using (var small = new Host("[Ruta3]\nTamano = 1, 1, 1\n", scene => ((BoxCollider)scene.Round.shipInnerRoomBounds).size = new Vector3(.1f, .1f, .1f)))
            Host.Near(new Vector3(3 / 2.1f, 3 / 2.68f, 6 / 6.5f), Host.Root("Ruta3_Microbus").localScale);
        using var large = new Host();
        Host.Near(new Vector3((6 + .7f) / 2.1f, (3 + 1.4f) / 2.68f, (12 + 1.6f) / 6.5f), Host.Root("Ruta3_Microbus").localScale);
    }

    [Fact]
    public void MirageFitsTrackAndWheelbaseOrFallsBackToTheManualSettingsWithoutAllWheels()
    {
        // The wheels are turned a quarter round, so the axle line runs along the vehicle's x.
        using (var fitted = new Host(before: scene => { foreach (var wheel in new[] { scene.Vehicle.FrontLeftWheel, scene.Vehicle.FrontRightWheel, scene.Vehicle.BackLeftWheel, scene.Vehicle.BackRightWheel }) wheel.localPosition = Quaternion.Euler(0, 90, 0) * wheel.localPosition; }))
        {
            var skin = Host.Child(fitted.Scene.Vehicle, "Ruta3_Mirage");
            // The skin faces along the vehicle's x and scales to about 1.20, 1.20, 1.25. It sits
            // at y .4 - .34 × 1.2025, which is about -.009.
            Host.Near(Vector3.right, skin.localRotation * Vector3.forward);
            Host.Near(new Vector3(1.9f / 1.58f, 1.9f / 1.58f, 3 / 2.4f), skin.localScale);
            Host.Near(new Vector3(0, .4f - .34f * 1.9f / 1.58f, 0), skin.localPosition);
        }
        // With one wheel missing, the file's Posicion and Escala values are used as given, and the
        // log says so.
        using var manual = new Host("[Mirage]\nPosicion = 0, 1, 0\nEscala = 2, 2, 2\n", scene => scene.Vehicle.FrontLeftWheel = null);
        var fallback = Host.Child(manual.Scene.Vehicle, "Ruta3_Mirage");
        Host.Near(new Vector3(2, 2, 2), fallback.localScale); Host.Near(new Vector3(0, 1, 0), fallback.localPosition);
        Assert.Contains("usando ajuste manual", manual.Log);
    }

    [Fact]
    public void LegacyCameraCallbacksActOnlyWithoutARenderPipeline()
    {
        using var host = new Host();
        var cabin = HostScene.Part<Camera>("CabinCamera", host.Scene.Vehicle.transform, new Vector3(-.35f, 1.4f, 0));
        var skin = Host.Child(host.Scene.Vehicle, "Ruta3_Mirage").GetComponentsInChildren<Renderer>(true)[0];
        // While a render pipeline is set, onPreCull changes nothing. Once the pipeline is cleared,
        // the cabin camera's pre-cull hides the skin and its post-render shows it again.
        Camera.onPreCull(cabin);
        Assert.False(skin.forceRenderingOff);
        GraphicsSettings.currentRenderPipeline = null;
        Camera.onPreCull(cabin);
        Assert.True(skin.forceRenderingOff);
        Camera.onPostRender(cabin);
        Assert.False(skin.forceRenderingOff);
    }

    [Fact]
    public void ALaterVehicleIsMountedOnlyAfterThreeSecondsOfGameTime()
    {
        using var host = new Host();
        // After 150 frames at 1/60 s, which is 2.5 s, the later vehicle is not yet mounted. Forty
        // more frames bring the total to about 3.17 s, past three seconds.
        host.Steps(1);
        var later = HostScene.AddVehicle(null, new Vector3(30, 0, 0));
        host.Steps(150);
        Assert.Null(Host.Child(later, "Ruta3_Mirage"));
        host.Steps(40);
        Assert.NotNull(Host.Child(later, "Ruta3_Mirage"));
    }
}
