using System;
using System.IO;
using System.Linq;
using Example;
using MastabaInspect;
using UnityEngine;

// The plug-in and the game's statics are shared, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The plug-in loaded as BepInEx loads it, over the example host's game, with its log heard.
/// </summary>
internal sealed class Host : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new();

    internal Host(uint gearId, Action<Game> setup = null)
    {
        Console.SetOut(log);
        Game = new Game(gearId);
        setup?.Invoke(Game);
        Plugin.Load();
    }

    internal Game Game { get; }

    internal Plugin Plugin { get; } = new();

    internal string Log => log.ToString();

    internal bool Posed => Game.Moved().Length > 0;

    internal InspectDriver Driver => Game.Holder.GetComponent<InspectDriver>();

    internal Transform Bone(string name) =>
        Game.Holder.GetComponentsInChildren<Transform>().First(bone => bone.name == name);

    /// <summary>
    /// Presses G for one frame.
    /// </summary>
    internal void Inspect()
    {
        Game.Apply("G");
        Game.Frame();
    }

    /// <summary>
    /// Runs frames until every bone and the item are back, and gives the time then.
    /// </summary>
    internal float RunUntilBack()
    {
        while (Posed && Time.time < 10) Game.Frame();
        return Time.time;
    }

    public void Dispose()
    {
        Plugin.Unload();
        Console.SetOut(console);
    }
}
