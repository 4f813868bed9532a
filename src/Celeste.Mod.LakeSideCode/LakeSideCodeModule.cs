/*
 * Registers the mod with Everest. Building the module publishes it as Instance, which the static
 * Session getter reads. Load hooks the terminal trigger and subscribes to the player state
 * registration event, so each Player that raises it gets a fishing state and a Fishing component.
 * Unload undoes both in the same way.
 */
using System;
using Celeste.Mod.LakeSideCode.Components;
using Celeste.Mod.LakeSideCode.Triggers;

namespace Celeste.Mod.LakeSideCode;

public class LakeSideCodeModule : EverestModule
{
    public static LakeSideCodeModule Instance { get; private set; }

    public override Type SessionType => typeof(LakeSideCodeModuleSession);
    /// <summary>
    /// This is null until a module has been constructed; otherwise it is Everest's per-session
    /// object cast to this mod's type, as SessionType declares.
    /// </summary>
    public static LakeSideCodeModuleSession Session => (LakeSideCodeModuleSession)Instance?._Session;

    public LakeSideCodeModule()
    {
        Instance = this;
    }

    public override void Load()
    {
        TerminalTrigger.Load();
        Everest.Events.Player.OnRegisterStates += AddFishingState;
    }

    public override void Unload()
    {
        TerminalTrigger.Unload();
        Everest.Events.Player.OnRegisterStates -= AddFishingState;
    }

    private static void AddFishingState(Player player)
    {
        // AddState returns the new state's index. That index is passed to the Fishing component
        // added to the same player.
        int fishingState = player.StateMachine.AddState("LakeSideCode_Fishing", Fishing.StaticStateUpdate, Fishing.StaticStateCorou, Fishing.StaticStateBegin);
        player.Add(new Fishing(fishingState));
    }
}
