/*
 * Per-session fishing progress: whether the rod is owned, the single fish carried, how many of
 * each type have been caught, and which fish the HUD is fading in. Catching a fish always counts
 * it and puts it in the inventory. Only the first catch of a type also spawns the discovery popup
 * and drives the fade.
 */
using System.Collections.Generic;
using Celeste.Mod.LakeSideCode.Entities;
using Celeste.Mod.LakeSideCode.FishDefs;
using Monocle;

namespace Celeste.Mod.LakeSideCode;

public class LakeSideCodeModuleSession : EverestModuleSession
{
    // A discovered fish fades in on the HUD's tracker while its NewfishPopup shows (0.3 s in, 4 s, 0.3 s out).
    private const float DiscoveryTime = 4.5f;

    public bool HasFishingRod { get; set; } = false;
    public FishType Inventory { get; set; } = FishType.Nothing;
    public Dictionary<FishType, int> CatchCounter { get; set; } = new();
    public FishType FishDiscoveryFish { get; set; } = FishType.Nothing;
    public float FishDiscoveryFade { get; set; } = 1f;

    public void FishWasCaught(FishType type, Level level)
    {
        // This is read before the counter is written, because after the write every type is in the
        // dictionary.
        bool firstCatch = !CatchCounter.ContainsKey(type);
        // A type not yet caught reads as 0, so its first catch stores 1 and its third stores 3.
        CatchCounter[type] = CatchCounter.GetValueOrDefault(type) + 1;
        Inventory = type;
        // A repeat catch only updates the count and the inventory; no popup or fade follows.
        if (!firstCatch)
        {
            return;
        }

        var popup = new NewfishPopup(type);
        FishDiscoveryFish = type;
        FishDiscoveryFade = 0f;
        // The tween runs for 4.5 s, and its Percent moves FishDiscoveryFade from 0 to 1. Because
        // it is added to the popup, it is updated only while the popup is in the scene.
        Tween fade = Tween.Create(Tween.TweenMode.Oneshot, null, DiscoveryTime, true);
        fade.OnUpdate = tween => FishDiscoveryFade = tween.Percent;
        // When the fade finishes, retrying is allowed in the level.
        fade.OnComplete = _ => level.CanRetry = true;
        popup.Add(fade);
        level.Add(popup);
    }

    public void PickUpFish(FishType type)
    {
        Inventory = type;
    }

    public void EmptyInventory()
    {
        Inventory = FishType.Nothing;
    }
}
