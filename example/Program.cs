// The example host: loads the plug-in as BepInEx does, then plays the game's part for 8 s of frames at
// 60 frames a second, with G pressed on the first frame and each event at its time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Example;
using MastabaInspect;
using UnityEngine;

// The interpolated F2 times then print with a point as the decimal separator, whatever the
// machine's locale.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
const string usage = "usage: dotnet run --project example -- <gear-id> [<event>@<seconds>]...\n" +
    "events: G, Menu, Charge, Attack, Unwield, Cleanup, Destroy, Unload, or an InputAction name to hold";
if (args.Length == 0 || !uint.TryParse(args[0], out uint gearId)) return Refuse();
List<(float At, string Name)> events = new();
foreach (string arg in args[1..])
{
    string[] parts = arg.Split('@');
    // Each event needs exactly one @. Unload passes although Game.IsEvent does not know it,
    // because the host sends it to the plug-in rather than to the game.
    if (parts.Length != 2 || parts[0] != "Unload" && !Game.IsEvent(parts[0]) ||
        !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float at))
        return Refuse();
    events.Add((at, parts[0]));
}
// OrderBy is stable, so events given the same time keep their command-line order.
events = events.OrderBy(e => e.At).ToList();

Game game = new(gearId);
Plugin plugin = new();
plugin.Load();
game.Apply("G");
int next = 0;
for (int frame = 1; frame <= 8 * Game.FramesPerSecond; frame++)
{
    float now = frame / (float)Game.FramesPerSecond;
    // An event fires before the first frame whose time reaches it: one at 0.5 s fires before frame
    // 30. Times up to 1/60 s fire before frame 1, and times past 8 s never fire.
    for (; next < events.Count && events[next].At <= now; next++)
    {
        Console.WriteLine($"[host] {now:F2} s: {events[next].Name}");
        if (events[next].Name == "Unload") plugin.Unload();
        else game.Apply(events[next].Name);
    }
    game.Frame();
    if (frame == 1) PrintDriver();
    // Every 30 frames, that is, each half second from 0.50 s to 8.00 s.
    if (frame % (Game.FramesPerSecond / 2) == 0)
    {
        Transform view = game.Camera.transform, item = game.Item.transform;
        Console.WriteLine($"[host] {now:F2} s: item at {view.InverseTransformPoint(item.position)} " +
            $"facing {view.InverseTransformDirection(item.forward)} in the camera's view");
    }
}
PrintDriver();
string[] moved = game.Moved();
Console.WriteLine(moved.Length == 0 ? "[host] every bone and the item are back at the game's pose"
    : "[host] not back at the game's pose: " + string.Join(", ", moved));
return 0;

int Refuse()
{
    Console.Error.WriteLine(usage);
    return 2;
}

// Prints False once the holder has been destroyed, without asking it for the component.
void PrintDriver() => Console.WriteLine("[host] inspection driver attached: " +
    (game.Holder && game.Holder.GetComponent<InspectDriver>()));
