/*
 * xUnit facts that check the mod's rules and error paths. Some call the logic directly: the
 * fishing trigger's choice, Utils.Mod and the texture and dialog lookups. Others use the Play base
 * class to load entities into a level, press inputs, advance frames and then read the player, the
 * level, its session and the static Mod state (inventory, rod, catch counter). Private menu state
 * is read by reflection, through Field or GetMethod. Each fact builds its own trigger or level.
 */
using System.Reflection;
using Celeste;
using Celeste.Mod.LakeSideCode;
using Celeste.Mod.LakeSideCode.Entities;
using Celeste.Mod.LakeSideCode.FishDefs;
using Celeste.Mod.LakeSideCode.Triggers;
using Microsoft.Xna.Framework;
using Monocle;

namespace LakeSideCode.Tests;

// The rules and error paths that the jobs rest on.
public class RuleTests : Play
{
    [Fact]
    public void ChooseFishNeedsWaterAndFlagAndGivesTheBaitedFishOnce()
    {
        var session = new Session();
        // The trigger's settings come in as one semicolon-separated string of key=value pairs.
        var trigger = new FishingTrigger(Data("LakeSideCode/FishingTrigger", 0, 0, 8, 8, "fish=Trout;flag=open;bait=Bass;baitedFish=Mythic"), Vector2.Zero);
        // The flag "open" is not set yet, so even a true first argument gives Nothing.
        Assert.Equal(FishType.Nothing, trigger.ChooseFish(true, session));
        session.SetFlag("open");
        // With the flag set, a false first argument still gives Nothing.
        Assert.Equal(FishType.Nothing, trigger.ChooseFish(false, session));
        Assert.Equal(FishType.Trout, trigger.ChooseFish(true, session));

        // Leaf is not the configured bait (Bass), so the next choice is still the plain Trout.
        trigger.Baited(FishType.Leaf);
        Assert.Equal(FishType.Trout, trigger.ChooseFish(true, session));
        trigger.Baited(FishType.Bass);
        // The matching bait gives the baitedFish once. The following call is back to Trout, so one
        // choice uses up the bait.
        Assert.Equal(FishType.Mythic, trigger.ChooseFish(true, session));
        Assert.Equal(FishType.Trout, trigger.ChooseFish(true, session));

        // No fish key here, so the result is Nothing even with the flag set and a true first
        // argument.
        var empty = new FishingTrigger(Data("LakeSideCode/FishingTrigger", 0, 0, 8, 8), Vector2.Zero);
        Assert.Equal(FishType.Nothing, empty.ChooseFish(true, session));
    }

    [Fact]
    public void ModNeverGoesNegative()
    {
        // C#'s % would give -1 for -1 % 12. Utils.Mod keeps the result in 0..11, so -1 and -13
        // both map to 11.
        Assert.Equal(11, Utils.Mod(-1, 12));
        Assert.Equal(11, Utils.Mod(-13, 12));
        Assert.Equal(5, Utils.Mod(5, 12));
    }

    [Fact]
    public void AngelAndDevilMakeTheGuppyAndUnknownTypesThrow()
    {
        // The angel/devil pair gives the same guppy texture in either order.
        Assert.EndsWith("fish/angelguppy", FishTypeUtil.TexPath(FishType.Angel, FishType.Devil));
        Assert.EndsWith("fish/angelguppy", FishTypeUtil.TexPath(FishType.Devil, FishType.Angel));
        // A true third argument selects the smaller texture set. Pairing Angel with anything other
        // than Devil keeps the angel texture.
        Assert.EndsWith("fish/smaller/angel", FishTypeUtil.TexPath(FishType.Angel, FishType.Bass, true));
        // Assert.Throws checks the exact type, so both failures must throw a plain Exception.
        Assert.Throws<Exception>(() => FishTypeUtil.TexPath(FishType.Nothing));
        Assert.Throws<Exception>(() => FishTypeUtil.DialogName((FishType)99));
    }

    [Fact]
    public void TheTerminalGridWrapsAndSkipsTheLockedTeleportSlot()
    {
        Load(Data("LakeSideCode/TerminalTrigger", 140, 136, 16, 24, "terminalID=1", new Vector2(148, 136)));
        StandAt(150);
        Press(Input.Talk, 60);
        Entity menu = Level.Entities.Single(e => e.GetType().Name == "FishTerminalMenu");
        int SelectedAfter(VirtualButton button)
        {
            Press(button);
            return Field<int>(menu, "selectedIndex");
        }

        // From slot 0, left wraps to 3 and right from 3 wraps back to 0, so each row holds four
        // slots.
        Assert.Equal(3, SelectedAfter(Input.MenuLeft));
        Assert.Equal(0, SelectedAfter(Input.MenuRight));
        // Up from 0 wraps to 8 and down from 8 wraps to 0.
        Assert.Equal(8, SelectedAfter(Input.MenuUp));
        Assert.Equal(0, SelectedAfter(Input.MenuDown));
        Assert.Equal(3, SelectedAfter(Input.MenuLeft));
        // Up from 3 lands on 7 rather than 11, yet down from 7 does reach 11.
        Assert.Equal(7, SelectedAfter(Input.MenuUp));
        Assert.Equal(11, SelectedAfter(Input.MenuDown));
        Press(Input.MenuConfirm, 30);
        // Confirming slot 11 records the teleport attempt, but the session stays in room "lake".
        Assert.True(Field<bool>(menu, "triedToTeleport"));
        Assert.Equal("lake", Level.Session.Level);

        MethodInfo showBlack = menu.GetType().GetMethod("ShowBlackSprite", BindingFlags.NonPublic | BindingFlags.Instance);
        Mod.FishWasCaught(FishType.Angel, Level);
        // The guppy slot stays black after Angel alone and is shown only once Devil is caught too.
        Assert.True((bool)showBlack.Invoke(menu, ["angelguppy"]));
        Mod.FishWasCaught(FishType.Devil, Level);
        Assert.False((bool)showBlack.Invoke(menu, ["angelguppy"]));
    }

    [Fact]
    public void WithTheFireOutTheFishComesBackUncooked()
    {
        // The campfire flag is never set, so this trigger has no fire to cook with.
        Load(Data("LakeSideCode/CookTrigger", 100, 140, 16, 20, "flag=campfire"));
        StandAt(108);
        Mod.PickUpFish(FishType.Trout);
        Press(Input.Grab, 2);
        Fish raw = Find<Fish>();

        // Wait until the held fish is gone and another Fish exists. The 60 extra frames let it
        // settle before it is picked up.
        Until(() => raw.Scene == null && Find<Fish>() != null);
        Step(60);
        Assert.Equal(FishType.Trout, Find<Fish>().FishType);
        StandAt(Find<Fish>().X);
        Press(Input.Grab, 2);
        Assert.Equal(FishType.Trout, Mod.Inventory);
        // The fish comes back as the same Trout, and the catch counter stays empty.
        Assert.Empty(Mod.CatchCounter);
    }

    [Fact]
    public void NoFishingWithoutRodDuckingHoldingOrInTheAir()
    {
        // Each case presses dash and expects the player to stay in StNormal: first no rod, then
        // ducking, then holding a fish, then 20 pixels in the air.
        Load();
        void AssertNoFishing()
        {
            Press(Input.Dash, 2);
            Assert.Equal(Player.StNormal, Player.StateMachine.State);
        }

        AssertNoFishing();
        Mod.HasFishingRod = true;
        Player.Ducking = true;
        AssertNoFishing();
        Player.Ducking = false;
        Player.Holding = new Fish(Vector2.Zero, FishType.Bass).HoldableComponent;
        AssertNoFishing();
        Player.Holding = null;
        Player.Position.Y -= 20;
        AssertNoFishing();
    }

    [Fact]
    public void DashWhileWaitingReelsInWithNothing()
    {
        Load(Data("LakeSideCode/FishingTrigger", 200, 150, 120, 30, "fish=Bass"));
        Mod.HasFishingRod = true;
        Press(Input.Dash);
        // The second dash comes only once the lure is in the water. It must return the player to
        // StNormal within 150 frames and catch nothing.
        Until(() => Find<Lure>()?.InWater == true);
        Press(Input.Dash);
        Until(() => Player.StateMachine.State == Player.StNormal, 150);
        Assert.Empty(Mod.CatchCounter);
    }

    [Fact]
    public void ACastIntoACeilingSaysNotEnoughSpace()
    {
        // The solid spans y 130 to 149, ending just above the trigger's top edge at 150.
        Load(Data("LakeSideCode/FishingTrigger", 200, 150, 120, 30, "fish=Bass"), Data("solid", 170, 130, 20, 19));
        CastAndWait();
        Assert.Equal(Dialog.Clean("LAKESIDE_FISHING_NOT_ENOUGH_SPACE"), Find<MiniTextbox>().Text);
        Assert.Empty(Mod.CatchCounter);
    }

    [Fact]
    public void WaterWithoutATriggerSaysNoBite()
    {
        Load();
        CastAndWait();
        Assert.Equal(Dialog.Clean("LAKESIDE_FISHING_NO_BITE"), Find<MiniTextbox>().Text);
        Assert.Empty(Mod.CatchCounter);
    }

    [Fact]
    public void ALureOnTheGroundReelsInSilently()
    {
        Load(Data("LakeSideCode/FishingTrigger", 0, 100, 320, 80, "fish=Bass"));
        // Facing left from x=100, the cast gives no textbox and no catch.
        StandAt(100, Facings.Left);
        CastAndWait();
        Assert.Null(Find<MiniTextbox>());
        Assert.Empty(Mod.CatchCounter);
    }

    [Fact]
    public void LeavingTheRoomMidSlideOpensTheDoor()
    {
        EntityData door = Data("LakeSideCode/StartDoor", 40, 112, values: "flag=door;endFlag=door_open;duration=4", nodes: new Vector2(40, 64));
        LoadRooms(Room("lake", 0, door), Room("shore", 320));
        Level.Session.SetFlag("door");
        Step(60);
        StartDoor sliding = Find<StartDoor>();
        Assert.False(Level.Session.GetFlag("door_open"));

        // Leaving mid-slide snaps the door to its node at (40, 64) and sets the end flag at once.
        Level.TransitionTo("shore");
        Assert.Equal(new Vector2(40, 64), sliding.Position);
        Assert.True(Level.Session.GetFlag("door_open"));
    }

    [Fact]
    public void ASolidBetweenShieldsThePlayerFromTheBomb()
    {
        Load(Data("solid", 130, 100, 4, 60));
        StandAt(100);
        Mod.PickUpFish(FishType.Bomb);
        Fish bomb = Throw();
        Step(30);
        StandAt(140);
        Until(() => bomb.Scene == null, 60);
        // The bomb goes off left of the wall at x=130 and within 40 pixels of the player, yet the
        // player's speed is still zero.
        Assert.True(bomb.X < 130 && Vector2.Distance(bomb.Position, Player.Center) < 40);
        Assert.Equal(Vector2.Zero, Player.Speed);
    }
}
