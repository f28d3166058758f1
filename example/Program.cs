// The host's part: builds a small scene, loads the plugin as the loader does, runs frames, quits.
using System;
using System.IO;
using UnityEngine;

var scene = HostScene.Build();
Console.WriteLine("== cargando el plugin");
HostScene.Load(Path.Combine(AppContext.BaseDirectory, "config"));
PlayerLoop.LoadScene("Ship");
for (int i = 0; i < 10; i++) PlayerLoop.Step();
Console.WriteLine("== puertas del hangar y del conductor abiertas");
scene.Round.hangarDoorsClosed = false; scene.Vehicle.driverSideDoor.boolValue = true;
for (int i = 0; i < 60; i++) PlayerLoop.Step();
Console.WriteLine("== camara en la cabina del vehiculo");
scene.Camera.transform.position = scene.Vehicle.transform.TransformPoint(new Vector3(-.35f, 1.4f, 0));
for (int i = 0; i < 10; i++) PlayerLoop.Step();
Console.WriteLine("== cierre");
PlayerLoop.Quit();
