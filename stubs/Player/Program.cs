// The start (stand-in for the Unity player, not Unity): it does the host's part and no more. It finds
// Resources/, loads the first scene (a GameObject holding MM2Scene, or MM2IslandsScene with
// `--scene islands`), runs the player loop until Application.Quit and exits with Quit's code.
using System;
using System.IO;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        int at = Array.IndexOf(args, "--scene");
        bool islands = at >= 0 && at + 1 < args.Length && args[at + 1] == "islands";
        EngineHost.ResourcesRoot = FindResources();
        Type scene = islands ? typeof(Moonmail2.MM2IslandsScene) : typeof(Moonmail2.MM2Scene);
        EngineHost.Start(scene.Assembly, () => { var root = new GameObject(scene.Name); root.AddComponent(scene); return root; });
        return EngineHost.Run();
    }

    // Resources/ sits at the repository root; the start may run from its build folder or the root.
    static string FindResources()
    {
        foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, "Resources")) && File.Exists(Path.Combine(dir.FullName, "Moonmail2.csproj")))
                    return Path.Combine(dir.FullName, "Resources");
        return Path.Combine(Directory.GetCurrentDirectory(), "Resources");
    }
}
