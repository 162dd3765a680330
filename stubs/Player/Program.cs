// The start (stand-in for the Unity player, not Unity): it does the host's part and no more. It loads the first
// scene (a GameObject holding MM2Scene, or MM2IslandsScene with `--scene islands`), runs the player loop until
// Application.Quit and exits with Quit's code. The engine stand-in finds Resources/ beside Moonmail2.csproj.
using System;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        int at = Array.IndexOf(args, "--scene");
        bool islands = at >= 0 && at + 1 < args.Length && args[at + 1] == "islands";
        Type scene = islands ? typeof(Moonmail2.MM2IslandsScene) : typeof(Moonmail2.MM2Scene);
        EngineHost.Start(scene.Assembly, () => { var root = new GameObject(scene.Name); root.AddComponent(scene); return root; });
        return EngineHost.Run();
    }
}
