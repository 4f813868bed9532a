/*
 * Drives each mod feature end to end through the Play harness. Each test loads a room from entity
 * data, presses buttons and steps frames, then checks the module session (read as Mod), the
 * level's entities and private fields read by reflection. Waits use Until, which fails the test if
 * its condition does not hold within the frame limit, so slow behavior shows up as a timeout. The
 * tests share static input and module state, which Play's Dispose resets between them.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.LakeSideCode.Components;
using Celeste.Mod.LakeSideCode.Entities;
using Celeste.Mod.LakeSideCode.FishDefs;
using Celeste.Mod.LakeSideCode.Triggers;
using Microsoft.Xna.Framework;
using Monocle;

namespace LakeSideCode.Tests;

// One test a job of shared/jobs.md, J1 to J12.
public class JobTests : Play
{
    /// <summary>
    /// This is the fishing trigger's entity name. The tests place it at (200, 150), sized 120 by
    /// 30, so it covers the 120-wide lake that every Play room puts at x 200, y 160.
    /// </summary>
    private const string Lake = "LakeSideCode/FishingTrigger";

    [Fact]
    public void J1_LoadAddsFishingToEveryPlayerAndUnloadTakesItOff()
    {
        // The Play constructor has already registered, and so loaded, the module, so a player
        // built now should carry Fishing and the loading-thread hook should be set.
        Assert.NotNull(new Player(Vector2.Zero).Get<Fishing>());
        Assert.NotNull(Everest.Events.LevelLoader.OnLoadingThread);

        // Dispose calls Unload again after this test, so a second Unload must not throw.
        Module.Unload();

        Assert.Null(new Player(Vector2.Zero).Get<Fishing>());
        Assert.Null(Everest.Events.LevelLoader.OnLoadingThread);
    }

    [Fact]
    public void J2_TalkingToTheBarrelGivesTheRod()
    {
        // Assert.Same needs this path to exist in the atlas, because for a missing path the stub
        // Atlas makes a new blank texture on every lookup.
        const string barrelB = "objects/Phobscodestuff/Lakesidecodestuff/FishingRodBarrel/barrelB";
        Load(Data("LakeSideCode/FishingRodBarrel", 64, 144));
        // The player stands at x 68, just right of the barrel at x 64, before pressing Talk.
        StandAt(68);
        Press(Input.Talk);

        Entity barrel = Find<FishingRodBarrel>();
        Assert.True(Mod.HasFishingRod);
        Assert.True(Level.Session.GetFlag("LS_FishingRodFlag"));
        Assert.Same(GFX.Game[barrelB], barrel.Get<Image>().Texture);
        Assert.Null(barrel.Get<TalkComponent>());

        // Reloading the room checks that the taken state outlives the entity: the new barrel must
        // start emptied and without a talk prompt.
        Load(Data("LakeSideCode/FishingRodBarrel", 64, 144));
        Assert.Same(GFX.Game[barrelB], Find<FishingRodBarrel>().Get<Image>().Texture);
        Assert.Null(Find<FishingRodBarrel>().Get<TalkComponent>());
    }

    [Fact]
    public void J3_CastingIntoTheLakeCatchesAFish()
    {
        // fish=Bass fixes what the trigger gives, so the counter and the inventory can be checked
        // exactly.
        Load(Data(Lake, 200, 150, 120, 30, "fish=Bass"));
        CastAndWait();

        Assert.Equal(1, Mod.CatchCounter[FishType.Bass]);
        Assert.Equal(FishType.Bass, Mod.Inventory);
    }

    [Fact]
    public void J3_HoldingDashAimsFarther()
    {
        Load();
        Mod.HasFishingRod = true;
        // Holds Dash for the given number of frames and records the lure's x when it first reports
        // being in water. It then waits for the cast to end, so the next call starts from
        // StNormal.
        float LandsAt(int frames)
        {
            Press(Input.Dash, frames);
            Until(() => Find<Lure>()?.InWater == true);
            float x = Find<Lure>().X;
            Until(() => Player.StateMachine.State == Player.StNormal);
            return x;
        }

        // A 60-frame hold must land more than 20 pixels past a 1-frame tap. C# evaluates the left
        // operand first, so the long hold is cast first, in the same room.
        Assert.True(LandsAt(60) > LandsAt(1) + 20);
    }

    [Fact]
    public void J3_LeavingTheGroundMidStruggleEndsTheStruggle()
    {
        Load(Data(Lake, 200, 150, 120, 30, "fish=Trout"));
        FishingHUD hud = Find<FishingHUD>();
        Fishing fishing = Player.Get<Fishing>();
        Mod.HasFishingRod = true;
        Press(Input.Dash);
        // The private catchAudio field being set marks the point mid-catch; lifting the player 20
        // pixels then leaves her off the ground on the next step.
        Until(() => Field<FMOD.Studio.EventInstance>(fishing, "catchAudio") != null);
        Player.Position.Y -= 20;
        Step();

        // A single step must be enough to end the struggle: the state is back to StNormal, the
        // audio is released, the HUD has stopped struggling and retry is allowed again.
        Assert.Equal(Player.StNormal, Player.StateMachine.State);
        Assert.Null(Field<FMOD.Studio.EventInstance>(fishing, "catchAudio"));
        Assert.False(hud.struggling);
        Assert.True(Level.CanRetry);
    }

    [Fact]
    public void J4_TheFirstCatchOfATypeIsDiscovered()
    {
        Load(Data(Lake, 200, 150, 120, 30, "fish=Bass"));
        CastAndWait();

        NewfishPopup popup = Find<NewfishPopup>();
        // This is kept so the test can check, after the popup is gone, that its render target was
        // disposed.
        VirtualRenderTarget popupTarget = Field<VirtualRenderTarget>(popup, "newFishTarget");
        Assert.Equal("LakeSideCode_Bass", popup.Get<Sprite>().CurrentAnimationID);
        Assert.Equal(FishType.Bass, Mod.FishDiscoveryFish);
        // Retry stays blocked while the discovery fade runs and is allowed again once
        // FishDiscoveryFade reaches 1.
        Assert.False(Level.CanRetry);
        Until(() => Mod.FishDiscoveryFade >= 1f);
        Assert.True(Level.CanRetry);

        // After 60 more frames the popup has removed itself. A second Bass catch then only raises
        // the count to 2, with no new popup.
        Step(60);
        Assert.Null(Find<NewfishPopup>());
        Assert.True(popupTarget.IsDisposed);
        CastAndWait();
        Assert.Equal(2, Mod.CatchCounter[FishType.Bass]);
        Assert.Null(Find<NewfishPopup>());
        Assert.True(Level.CanRetry);
    }

    [Fact]
    public void J5_TheHudShowsTrackerInventoryAndStruggle()
    {
        Load(Data(Lake, 200, 150, 120, 30, "fish=Trout"));
        FishingHUD hud = Find<FishingHUD>();
        // Without the rod, 30 frames leave the tracker hidden (lerp 0) and create no render
        // target.
        Step(30);
        Assert.Equal(0f, Field<float>(hud, "trackerLerp"));
        Assert.Null(Field<VirtualRenderTarget>(hud, "rendTarget"));

        Mod.HasFishingRod = true;
        Press(Input.Dash);
        Until(() => hud.struggling);
        Assert.Equal(FishType.Trout, hud.struggleFishType);
        // Holding right for 30 frames must push strugglePos above 0.6; MoveX is reset before the
        // test waits out the catch.
        Input.MoveX.Value = 1;
        Step(30);
        Assert.True(hud.strugglePos > 0.6f);
        Input.MoveX.Value = 0;
        Until(() => Player.StateMachine.State == Player.StNormal);
        // Thirty frames after the catch, the tracker and inventory panels are fully shown (lerp 1)
        // and the HUD has created its render target.
        Step(30);
        Assert.Equal(1f, Field<float>(hud, "trackerLerp"));
        Assert.Equal(1f, Field<float>(hud, "inventoryLerp"));
        Assert.NotNull(Field<VirtualRenderTarget>(hud, "rendTarget"));
    }

    [Fact]
    public void J6_GrabDropsTheInventoryFishAndPickingItUpPutsItBack()
    {
        // FishWasCaught puts a Leaf in the inventory and counts it once; a two-frame Grab then
        // drops it as a Fish entity and empties the inventory.
        Load();
        Mod.FishWasCaught(FishType.Leaf, Level);
        Press(Input.Grab, 2);

        Fish fish = Find<Fish>();
        Assert.Equal(FishType.Leaf, fish.FishType);
        Assert.Equal(FishType.Nothing, Mod.Inventory);
        // After 60 frames another Grab picks the fish back up. The counter stays at 1, so picking
        // up a dropped fish is not counted as a catch.
        Step(60);
        Press(Input.Grab, 2);

        Assert.Null(Find<Fish>());
        Assert.Equal(FishType.Leaf, Mod.Inventory);
        Assert.Equal(1, Mod.CatchCounter[FishType.Leaf]);
    }

    [Fact]
    public void J7_AFishThrownIntoTheLakeBaitsIt()
    {
        // The trigger's values name Trout as its fish, Bass as its bait and Mythic as its
        // baitedFish.
        Load(Data(Lake, 200, 150, 120, 30, "fish=Trout;bait=Bass;baitedFish=Mythic"));
        Mod.PickUpFish(FishType.Bass);
        Fish fish = Throw();
        // Once the thrown Bass has left the scene, ChooseFish called with true must return Mythic.
        Until(() => fish.Scene == null);

        Assert.Equal(FishType.Mythic, Find<FishingTrigger>().ChooseFish(true, Level.Session));
    }

    [Fact]
    public void J8_ATroutLeftOnTheFireIsCooked()
    {
        // The cook trigger spans x 100 to 116 and takes the flag campfire, which is set before a
        // Trout is dropped from x 108, its middle.
        Load(Data("LakeSideCode/CookTrigger", 100, 140, 16, 20, "flag=campfire"));
        Level.Session.SetFlag("campfire");
        StandAt(108);
        Mod.PickUpFish(FishType.Trout);
        Press(Input.Grab);

        // The test waits for the fish to turn Cooked, lets it settle for 60 frames, then walks to
        // it and picks it up. Cooked is counted as its own catch type.
        Until(() => Find<Fish>()?.FishType == FishType.Cooked);
        Step(60);
        StandAt(Find<Fish>().X);
        Press(Input.Grab, 2);
        Assert.Equal(FishType.Cooked, Mod.Inventory);
        Assert.Equal(1, Mod.CatchCounter[FishType.Cooked]);
    }

    [Fact]
    public void J9_ABombFishBreaksDashBlocksAndLaunchesThePlayer()
    {
        // The dash block at x 116 spans y 100 to 160, so it stands right beside the player at x
        // 100.
        Load(Data("dashBlock", 116, 100, 16, 60));
        StandAt(100);
        Mod.PickUpFish(FishType.Bomb);
        Fish bomb = Throw();

        // After 30 frames the block must still stand, so the bomb goes off late. Within the next
        // 60 frames the bomb must leave the scene and take the block with it.
        Step(30);
        Assert.NotNull(Find<DashBlock>());
        Until(() => bomb.Scene == null, 60);
        Assert.Null(Find<DashBlock>());
        // A positive dot product of her speed with the vector from the bomb to her center means
        // she is pushed away from it.
        Assert.True(Vector2.Dot(Player.Speed, Player.Center - bomb.Position) > 0);
    }

    [Fact]
    public void J10_SpringsBounceALooseFish()
    {
        // This places a floor spring at x 100 under the player's line and a left-wall spring at x
        // 40.
        Load(Data("spring", 100, 160, values: "orientation=Floor"), Data("spring", 40, 156, values: "orientation=WallLeft"));
        StandAt(100);
        Mod.PickUpFish(FishType.Spring);
        Press(Input.Grab, 2);
        Fish bounced = Find<Fish>();
        // A Spring fish dropped at x 100 must rise above y 140 within 30 frames; one dropped at x
        // 43, by the wall spring, must pass x 60.
        Until(() => bounced.Y < 140, 30);

        bounced.RemoveSelf();
        StandAt(43);
        Mod.PickUpFish(FishType.Spring);
        Press(Input.Grab, 2);
        Fish thrown = Find<Fish>();
        Until(() => thrown.X > 60, 30);
    }

    [Fact]
    public void J11_TheTerminalShowsTheFishAndTeleports()
    {
        // Each room gets a terminal at x 140 to 156 that sends to the other room's point (100,
        // 160).
        EntityData Terminal(int id, string to) =>
            Data("LakeSideCode/TerminalTrigger", 140, 136, 16, 24, $"terminalID={id};teleportRoom={to};teleportX=100;teleportY=160", new Vector2(148, 136));
        LoadRooms(Room("lake", 0, Terminal(1, "shore")), Room("shore", 320, Terminal(2, "lake")));
        // Facing left from x 150, inside the trigger, the player talks to open the terminal.
        StandAt(150, Facings.Left);
        Press(Input.Talk);
        Step(60);

        Assert.Equal(Player.StDummy, Player.StateMachine.State);
        // While the menu is open the player is held in StDummy, the incomplete-terminal music
        // plays and this terminal's flag lakeside_terminal_1 is set.
        Assert.Equal("event:/Lakeside_TerminalIncomplete", Audio.currentAltMusicEvent.Path);
        Assert.True(Level.Session.GetFlag("lakeside_terminal_1"));
        Entity menu = Level.Entities.Single(e => e.GetType().Name == "FishTerminalMenu");
        // Confirm opens the first entry's info, which the test expects to be the Bass's name and
        // description.
        Press(Input.MenuConfirm, 40);
        Assert.Equal(Dialog.Get("lakeside_fish_bass_name"), Field<FancyText.Text>(menu, "infoFishName").Content);
        Assert.Equal(Dialog.Get("lakeside_fish_bass_desc"), Field<FancyText.Text>(menu, "infoFishDescription").Content);
        // Two cancels back out of the info and then the menu; the player returns to StNormal and
        // the menu leaves the scene.
        Press(Input.MenuCancel, 40);
        Press(Input.MenuCancel, 60);
        Assert.Equal(Player.StNormal, Player.StateMachine.State);
        Assert.Null(menu.Scene);

        // Terminal 2's flag is set as if it had been visited, then Left, Up and Confirm are
        // pressed, and the room change is checked.
        Level.Session.SetFlag("lakeside_terminal_2");
        Press(Input.Talk, 60);
        Press(Input.MenuLeft);
        Press(Input.MenuUp);
        Press(Input.MenuConfirm, 120);
        Assert.Equal("shore", Level.Session.Level);
        // The target (100, 160) is room-relative: the shore room starts at x 320, so she lands at
        // (420, 160), facing right.
        Assert.Equal(new Vector2(420, 160), Player.Position);
        Assert.Equal(Facings.Right, Player.Facing);
        Assert.Equal(Player.StNormal, Player.StateMachine.State);
    }

    [Fact]
    public void J12_TheStartDoorSlidesOpenWhenItsFlagIsSet()
    {
        // The door sits at (40, 112) and slides to its node at (40, 64) once its flag is set.
        EntityData Door() => Data("LakeSideCode/StartDoor", 40, 112,
            values: "flag=door;endFlag=door_open;duration=1;openColorgrade=open;endAmbience=0.25", nodes: new Vector2(40, 64));
        LoadRooms(Room("lake", 0, Door()), Room("shore", 320, Door()));
        Level.Session.SetFlag("door");
        // Seventy frames are stepped so that the slide, with duration 1, has time to finish.
        Step(70);

        Assert.Equal(new Vector2(40, 64), Find<StartDoor>().Position);
        Assert.Equal("open", Level.ColorGrade);
        Audio.CurrentAmbienceEventInstance.getVolume(out float volume, out _);
        // The ambience volume must end at endAmbience 0.25, within 0.01.
        Assert.Equal(0.25f, volume, 0.01f);
        Assert.True(Level.Session.GetFlag("door_open"));

        // In the shore room, whose door was never watched opening, the door already sits at its
        // node: 320 + 40 gives (360, 64).
        Level.TransitionTo("shore");
        Assert.Equal(new Vector2(360, 64), Find<StartDoor>().Position);
    }

    [Fact]
    public void J12_TheStartDoorSlidesInARoomWithNoAmbience()
    {
        Load(Data("LakeSideCode/StartDoor", 40, 112, values: "flag=door;endFlag=door_open;duration=1", nodes: new Vector2(40, 64)));
        // With no ambience event to fade, the door must still slide and set its end flag.
        Audio.CurrentAmbienceEventInstance = null;
        Level.Session.SetFlag("door");
        Step(70);

        Assert.Equal(new Vector2(40, 64), Find<StartDoor>().Position);
        Assert.True(Level.Session.GetFlag("door_open"));
    }
}
