// The example host: does the part of BepInEx's chain loader and Unity's player loop for the plugin,
// in the stand-in world read from the JSON file named on the command line.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using UnityEngine;

if (args.Length != 1) { Console.Error.WriteLine("Usage: dotnet run --project example -- <world.json>"); return 2; }
string path = Path.GetFullPath(args[0]);
Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
WorldFile.Apply(File.ReadAllText(path));
DateTime written = File.GetLastWriteTimeUtc(path);

// The chain loader adds each [BepInPlugin] class of the plugin assembly to its manager object.
var manager = new GameObject("BepInEx_Manager");
foreach (var type in Assembly.Load("ValheimWayfinder").GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)) manager.AddComponent(type);

bool stop = false;
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop = true; };
var clock = Stopwatch.StartNew();
double last = 0;
string hud = "";
while (!stop) {
    Thread.Sleep(16);
    double now = clock.Elapsed.TotalSeconds;
    Engine.Frame((float)(now - last));
    last = now;
    string labels = string.Join(" | ", GUI.Drawn.Where(d => d.Text != null).Select(d => d.Text));
    if (labels != hud) Console.WriteLine("[HUD] " + (labels.Length > 0 ? labels : "(nothing drawn)"));
    hud = labels;
    if (File.GetLastWriteTimeUtc(path) == written) continue;
    written = File.GetLastWriteTimeUtc(path);
    try { WorldFile.Apply(File.ReadAllText(path)); Console.WriteLine("[World] Reloaded " + path); }
    catch (Exception ex) { Console.WriteLine("[World] Kept the last world; the file could not be read: " + ex.Message); }
}
// Destroying the manager object calls the plugin's OnDestroy, which saves its observations.
UnityEngine.Object.Destroy(manager);
return 0;
