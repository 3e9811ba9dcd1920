/*
 * Component on the local player's item holder that owns a knife controller and a revolver
 * controller, which share one log source. Each frame, BeforeHolderUpdate restores last frame's
 * poses and feeds in the key press, and AfterHolderLateUpdate lets the controllers pose. Frame
 * counters keep each step to one run per frame. Any exception is logged and stops both
 * controllers.
 */
namespace MastabaInspect;

using BepInEx.Logging;
using Player;
using UnityEngine;
using Firearms;
using Il2CppInterop.Runtime.Attributes;
using Knives;

// Owns event order: restore and update inspection before the holder update,
// then apply poses after the holder late update.
public sealed class InspectDriver : MonoBehaviour
{
    private readonly KnifeController knife;
    private readonly RevolverController revolver;
    private FirstPersonItemHolder holder;
    private readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource(
        "Mastaba Inspect");
    private int updateFrame = -1;
    private int poseFrame = -1;

    /// <summary>
    /// Il2Cpp-injected components need this pointer constructor. The controllers are created here
    /// with the shared log.
    /// </summary>
    public InspectDriver(System.IntPtr pointer) : base(pointer)
    {
        knife = new(log);
        revolver = new(log);
    }

    [HideFromIl2Cpp]
    internal static InspectDriver GetLocal(bool create = false)
    {
        // Returns null unless a locally owned LocalPlayerAgent with an item holder exists. The
        // holder field is set only on the path that creates the driver.
        if (!PlayerManager.HasLocalPlayerAgent()) return null;
        var agent = PlayerManager.GetLocalPlayerAgent()
            .TryCast<LocalPlayerAgent>();
        var held = agent ? agent.FPItemHolder : null;
        if (!held || !agent.IsLocallyOwned) return null;
        var driver = held.GetComponent<InspectDriver>();
        if (!driver && create)
        {
            driver = held.gameObject.AddComponent<InspectDriver>();
            driver.holder = held;
        }
        return driver;
    }

    [HideFromIl2Cpp]
    internal void BeforeHolderUpdate()
    {
        // The holder can update more than once in one frame.  Only the first
        // update in a frame samples keyboard input.
        if (updateFrame == Time.frameCount) return;
        updateFrame = Time.frameCount;
        try
        {
            // Restoring first hands the bones back before the holder animates this frame.
            knife.RestorePose();
            revolver.RestorePose();
            bool inspectRequested = Input.GetKeyDown(KeyCode.G);
            knife.Update(holder, inspectRequested);
            revolver.BeforeHolderUpdate(holder, inspectRequested);
        }
        catch (System.Exception error)
        {
            log.LogError(error);
            Stop();
        }
    }

    [HideFromIl2Cpp]
    internal void AfterHolderLateUpdate()
    {
        // The pose step is also limited to one run per frame.
        if (poseFrame == Time.frameCount) return;
        poseFrame = Time.frameCount;
        try
        {
            knife.AfterHolderLateUpdate(holder);
            revolver.AfterHolderLateUpdate();
        }
        catch (System.Exception error)
        {
            log.LogError(error);
            Stop();
        }
    }

    [HideFromIl2Cpp]
    internal void Stop()
    {
        // The finally block stops the revolver even if stopping the knife throws.
        try { knife.Stop(); }
        finally { revolver.Stop(); }
    }

    public void OnDisable() => Stop();

    public void OnDestroy()
    {
        // The log is disposed even if Stop throws.
        try { Stop(); }
        finally { log.Dispose(); }
    }
}
