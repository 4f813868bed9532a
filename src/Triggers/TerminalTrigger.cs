/*
 * Runs an in-world fish terminal: touching and talking to the trigger freezes the player, switches
 * to terminal music and opens a HUD menu, a 4 by 3 grid of fish that can be opened for details or
 * used to teleport to another room. The trigger's InteractRoutine creates the nested
 * FishTerminalMenu and polls its Finished field; the menu writes back into the trigger's
 * hasTeleported, and after a teleport it re-points its parent to the nearest terminal in the new
 * room. The menu draws its grid and detail panel into two render targets in BeforeRender, then
 * Render scales and moves them through the animation fields that the state machine's tweens
 * update. Static fields carry the music's timeline position between interactions, and Load must be
 * paired with Unload so the loader hook can reset it.
 */
using System;
using System.Collections;
using Celeste.Mod.Entities;
using Celeste.Mod.LakeSideCode.FishDefs;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.LakeSideCode.Triggers;

[CustomEntity("LakeSideCode/TerminalTrigger")]
[Tracked(false)]
public class TerminalTrigger : Trigger
{
	/// <summary>
	/// Persistent, global HUD entity whose six states are the constants below; the tweens animate
	/// between them, and the two render targets must be freed in Dispose.
	/// </summary>
	private class FishTerminalMenu : Entity
	{
		private static readonly Color BgColor = Color.Black * 0.85f;

		private static readonly Color OutlineColor = Calc.HexToColor("F0F0F0");

		/// <summary>
		/// Supplies nodePosition and the teleport target, and receives hasTeleported; Teleport
		/// replaces it with the terminal nearest the player in the destination room.
		/// </summary>
		private TerminalTrigger parent;

		private StateMachine state;

		private const int StOpening = 0;

		private const int StSelection = 1;

		private const int StInfo = 2;

		private const int StClosing = 3;

		private const int StInfoOpening = 4;

		private const int StInfoClosing = 5;

		/// <summary>
		/// Fish shown in the detail panel, copied from selectedIndex on confirm so it stays fixed
		/// while the cursor keeps moving during StInfoClosing.
		/// </summary>
		private int infoSelectedIndex;

		private const float screenCenterX = 960f;

		private const float screenCenterY = 540f;

		private const int infoTotalWidth = 1100;

		private const int infoTotalHeight = 800;

		private const int infoTitleBoxSize = 135;

		private const int infoGapSize = 50;

		private const int infoDescMarginH = 50;

		private const int infoDescMarginV = 50;

		private const float infoNameScale = 1.6f;

		private const float infoDescScale = 0.7f;

		private VirtualRenderTarget selectionTarget;

		private float selectionScale;

		private float selectionOffsetX;

		private float selectionOffsetY;

		private float selectionAlpha;

		private VirtualRenderTarget infoTarget;

		private float infoScale;

		private float infoOffsetX;

		private float infoOffsetY;

		private FancyText.Text infoFishName;

		private FancyText.Text infoFishDescription;

		private Wiggler selectionSelectWiggle;

		private Wiggler selectionBackWiggle;

		private Wiggler infoBackWiggle;

		/// <summary>
		/// Set for the length of a teleport so SelectionUpdate ignores confirm and cancel;
		/// isLocked, set over the same span, also freezes cursor movement.
		/// </summary>
		private bool isTeleporting;

		private bool showBlackScreen;

		private Level level => SceneAs<Level>();

		/// <summary>
		/// Offset of the trigger's node from the screen center in HUD pixels; the 320x180 gameplay
		/// view is scaled by 6 to 1920x1080. Example: a node at camera position plus (160, 90)
		/// gives (960, 540) minus (960, 540), which is zero.
		/// </summary>
		private Vector2 NodeScreenOffset
		{
			get
			{
				Vector2 floor = Calc.Floor(level.Camera.Position);
				return (parent.nodePosition - floor) * 6f - new Vector2(screenCenterX, screenCenterY);
			}
		}

		private string InfoSelectedFish => fish[infoSelectedIndex];

		/// <summary>
		/// Grid cell of the detail fish relative to the screen center, following the selection
		/// panel's current offset. Example: index 4 is row 1, column 0, giving (-1.5 * 210, 0) =
		/// (-315, 0).
		/// </summary>
		private Vector2 InfoSelectedFishScreenOffset
		{
			get
			{
				int row = infoSelectedIndex / 4;
				int column = infoSelectedIndex % 4;
				return new Vector2((column - 1.5f) * 210f + selectionOffsetX, (row - 1f) * 175f + selectionOffsetY);
			}
		}

		/// <summary>
		/// Polled by the trigger's InteractRoutine; it becomes true once the closing animation
		/// begins or a teleport starts.
		/// </summary>
		public bool Finished = false;

		private int selectedIndex = 0;

		private bool isLocked = false;

		/// <summary>
		/// Makes the teleport slot show its cannot-teleport label until the cursor moves away.
		/// </summary>
		private bool triedToTeleport = false;

		/// <summary>
		/// The teleport slot unlocks once the terminal with ID 2 has set this flag in
		/// InteractRoutine.
		/// </summary>
		private bool TeleportAvailable => level.Session.GetFlag("lakeside_terminal_2");

		private readonly string[] fish = new string[12]
		{
			"bass", "trout", "spring", "stone", "stoneeater", "blahaj", "bomb", "leaf", "angelguppy", "cooked",
			"fortnite", "teleport"
		};

		public FishTerminalMenu(TerminalTrigger parent)
		{
			// HUD places drawing in 1920x1080 screen space, and Persistent with Global keep the
			// menu alive through the room unload in Teleport.
			Tag = Tags.HUD | Tags.Persistent | Tags.Global;
			this.parent = parent;
			depth = -1000000;
			state = new StateMachine(10);
			// SetCallbacks takes the update, coroutine and begin callbacks in that order;
			// InfoOpening runs InfoUpdate so cancel works while the panel grows, and InfoClosing
			// runs SelectionUpdate so the grid responds while it shrinks.
			state.SetCallbacks(StOpening, null, OpeningCoroutine);
			state.SetCallbacks(StSelection, SelectionUpdate, null, SelectionBegin);
			state.SetCallbacks(StInfo, InfoUpdate, null, InfoBegin);
			state.SetCallbacks(StClosing, null, ClosingCoroutine);
			state.SetCallbacks(StInfoOpening, InfoUpdate, InfoOpeningCoroutine, InfoOpeningBegin);
			state.SetCallbacks(StInfoClosing, SelectionUpdate, InfoClosingCoroutine);
			Add(state);
			Add(new BeforeRenderHook(BeforeRender));
			Add(selectionSelectWiggle = Wiggler.Create(0.4f, 4f));
			Add(selectionBackWiggle = Wiggler.Create(0.4f, 4f));
			Add(infoBackWiggle = Wiggler.Create(0.4f, 4f));
		}

		public override void Added(Scene scene)
		{
			base.Added(scene);
			state.State = StOpening;
		}

		/// <summary>
		/// The menu closes whenever no player exists or the player leaves the dummy state,
		/// including when InteractRoutine puts the player back into StNormal.
		/// </summary>
		public override void Update()
		{
			base.Update();
			Player player = Scene.Tracker.GetEntity<Player>();
			if (player == null || player.StateMachine.State != Player.StDummy)
			{
				state.State = StClosing;
			}
		}

		private void SelectionBegin()
		{
			selectionScale = 1f;
			selectionOffsetX = 0f;
			selectionOffsetY = 0f;
			selectionAlpha = 1f;
		}

		/// <summary>
		/// Confirm on a fish opens its details; confirm on slot 11 teleports or, if locked, plays
		/// the refusal sound and sets triedToTeleport; cancel closes the menu.
		/// </summary>
		private int SelectionUpdate()
		{
			UpdateSelectedFish();
			if (isTeleporting)
			{
				return state.State;
			}
			if (Input.MenuConfirm.Pressed)
			{
				infoSelectedIndex = selectedIndex;
				selectionSelectWiggle.Start();
				if (infoSelectedIndex == 11)
				{
					if (TeleportAvailable)
					{
						Teleport();
					}
					else
					{
						Audio.Play("event:/Lakeside_MenuCantInteract");
						triedToTeleport = true;
					}
				}
				else
				{
					Audio.Play("event:/Lakeside_MenuForward");
					return StInfoOpening;
				}
			}
			else if (Input.MenuCancel.Pressed)
			{
				selectionBackWiggle.Start();
				return StClosing;
			}
			return state.State;
		}

		/// <summary>
		/// Right and left wrap inside the current row, e.g. right from index 7 goes to 4 and left
		/// from 4 goes to 7; up and down move by a whole row of 4, and the result is then passed
		/// through Utils.Mod against the 12 entries.
		/// </summary>
		private void UpdateSelectedFish()
		{
			if (isLocked)
			{
				return;
			}
			int previousIndex = selectedIndex;
			if (Input.MenuRight.Pressed)
			{
				if (selectedIndex % 4 == 3)
				{
					selectedIndex -= 3;
				}
				else
				{
					selectedIndex++;
				}
			}
			else if (Input.MenuLeft.Pressed)
			{
				if (selectedIndex % 4 == 0)
				{
					selectedIndex += 3;
				}
				else
				{
					selectedIndex--;
				}
			}
			if (Input.MenuUp.Pressed)
			{
				selectedIndex -= 4;
				// Moving up onto a locked teleport slot skips one more row; for example, up from
				// index 3 gives -1, which IsLockedTeleportSlot tests through Utils.Mod.
				if (IsLockedTeleportSlot(selectedIndex))
				{
					selectedIndex -= 4;
				}
			}
			else if (Input.MenuDown.Pressed)
			{
				selectedIndex += 4;
			}
			selectedIndex = Utils.Mod(selectedIndex, fish.Length);
			if (selectedIndex != previousIndex)
			{
				triedToTeleport = false;
				Audio.Play("event:/Lakeside_MenuScroll");
			}
		}

		/// <summary>
		/// Finished lets InteractRoutine continue right away, and hasTeleported makes it wait
		/// longer and then remove the old trigger.
		/// </summary>
		private void Teleport()
		{
			Finished = true;
			isTeleporting = true;
			parent.hasTeleported = true;
			isLocked = true;
			Level level = SceneAs<Level>();
			Audio.Play("event:/game/04_cliffside/snowball_spawn").setVolume(0.5f);
			// The room swap runs after the wipe-out has covered the screen; the player is taken
			// out before UnloadLevel and added back after LoadLevel.
			level.DoScreenWipe(wipeIn: false, delegate
			{
				Player player = level.Tracker.GetEntity<Player>();
				level.Remove(player);
				level.UnloadLevel();
				level.Session.Level = parent.TeleportRoom;
				level.Session.RespawnPoint = level.GetSpawnPoint(level.LevelOffset + parent.TeleportCoordinates);
				string altMusic = level.Session.LevelData.AltMusic;
				// AltMusic is swapped to the terminal event only for the LoadLevel call, so the
				// new room keeps the terminal music playing, and the room's own value is put back
				// afterwards.
				level.Session.LevelData.AltMusic = TerminalMusic;
				level.LoadLevel(Player.IntroTypes.Transition, isFromLoader: false);
				level.Session.LevelData.AltMusic = altMusic;
				level.Add(player);
				player.Position = level.LevelOffset + parent.TeleportCoordinates;
				// Deferred to the end of the frame so the new room's entities, including its
				// TerminalTrigger, can be found by the tracker before the camera is snapped and
				// the player is turned toward the terminal.
				Engine.Scene.OnEndOfFrame += delegate
				{
					level.Camera.Position = level.GetFullCameraTargetAt(player, player.Position);
					parent = level.Tracker.GetNearestEntity<TerminalTrigger>(player.Position);
					player.Facing = (Facings)Math.Sign(parent.CenterX - player.CenterX);
				};
				showBlackScreen = true;
				// The solid black rectangle in Render hides the new room for 0.25 seconds before
				// the wipe-in, and input stays locked until that wipe ends.
				Alarm.Set(this, 0.25f, delegate
				{
					showBlackScreen = false;
					level.DoScreenWipe(wipeIn: true, delegate
					{
						isTeleporting = false;
						isLocked = false;
					});
				});
			});
		}

		private void InfoBegin()
		{
			infoScale = 1f;
			infoOffsetX = 0f;
			infoOffsetY = 0f;
		}

		private int InfoUpdate()
		{
			if (Input.MenuCancel.Pressed)
			{
				Audio.Play("event:/Lakeside_MenuBackwards");
				infoBackWiggle.Start();
				return StInfoClosing;
			}
			return state.State;
		}

		/// <summary>
		/// Grows the grid from zero size at the node's screen position to full size at the screen
		/// center over 0.4 seconds.
		/// </summary>
		private IEnumerator OpeningCoroutine()
		{
			selectionAlpha = 1f;
			Tween tween = Tween.Create(Tween.TweenMode.Oneshot, Ease.CubeInOut, 0.4f, start: true);
			tween.OnUpdate = delegate (Tween t)
			{
				selectionScale = t.Eased;
				selectionOffsetX = MathHelper.Lerp(NodeScreenOffset.X, 0f, t.Eased);
				selectionOffsetY = MathHelper.Lerp(NodeScreenOffset.Y, 0f, t.Eased);
			};
			Add(tween);
			yield return tween.Wait();
			state.State = StSelection;
		}

		/// <summary>
		/// Reverse of the opening, shrinking toward the node over 0.33 seconds; Finished is set at
		/// its start, so the trigger resumes while the animation is still running.
		/// </summary>
		public IEnumerator ClosingCoroutine()
		{
			Finished = true;
			Tween tween = Tween.Create(Tween.TweenMode.Oneshot, Ease.CubeInOut, 0.33f, start: true);
			tween.OnUpdate = delegate (Tween t)
			{
				selectionScale = t.Inverted;
				selectionOffsetX = MathHelper.Lerp(NodeScreenOffset.X, 0f, t.Inverted);
				selectionOffsetY = MathHelper.Lerp(NodeScreenOffset.Y, 0f, t.Inverted);
			};
			Add(tween);
			yield return tween.Wait();
			RemoveSelf();
		}

		private void InfoOpeningBegin()
		{
			// The name is parsed with a width of 9999 so it stays on one line; the description's
			// width of 1428, drawn at scale 0.7, wraps at about 1000 pixels of the panel.
			infoFishName = FancyText.Parse(Dialog.Get("lakeside_fish_" + InfoSelectedFish + "_name"), 9999, -1, 1f, Color.White);
			int width = 1428;
			infoFishDescription = FancyText.Parse(Dialog.Get("lakeside_fish_" + InfoSelectedFish + "_desc"), width, -1, 1f, OutlineColor);
		}

		/// <summary>
		/// The panel grows out of the selected grid cell toward the center while the grid fades to
		/// 0.25 brightness.
		/// </summary>
		private IEnumerator InfoOpeningCoroutine()
		{
			Tween tween = Tween.Create(Tween.TweenMode.Oneshot, Ease.CubeInOut, 0.4f, start: true);
			tween.OnUpdate = delegate (Tween t)
			{
				infoScale = t.Eased;
				infoOffsetX = InfoSelectedFishScreenOffset.X * t.Inverted;
				infoOffsetY = InfoSelectedFishScreenOffset.Y * t.Inverted;
				selectionAlpha = MathHelper.Lerp(1f, 0.25f, t.Eased);
			};
			Add(tween);
			yield return tween.Wait();
			state.State = StInfo;
		}

		private IEnumerator InfoClosingCoroutine()
		{
			Tween tween = Tween.Create(Tween.TweenMode.Oneshot, Ease.CubeInOut, 0.4f, start: true);
			tween.OnUpdate = delegate (Tween t)
			{
				infoScale = t.Inverted;
				infoOffsetX = InfoSelectedFishScreenOffset.X * t.Eased;
				infoOffsetY = InfoSelectedFishScreenOffset.Y * t.Eased;
				selectionAlpha = MathHelper.Lerp(1f, 0.25f, t.Inverted);
			};
			Add(tween);
			yield return tween.Wait();
			state.State = StSelection;
		}

		/// <summary>
		/// Drawing into the render targets happens here, before the main pass, because switching
		/// render targets inside Render would disturb the HUD batch; the info target is drawn only
		/// in the three info states.
		/// </summary>
		private void BeforeRender()
		{
			if (!Scene.Paused)
			{
				SelectionTargetRender();
				switch (state.State)
				{
					case StInfo:
					case StInfoOpening:
					case StInfoClosing:
						InfoTargetRender();
						break;
				}
			}
		}

		public override void Render()
		{
			base.Render();
			if (Scene.Paused)
			{
				return;
			}
			SelectionRender();
			switch (state.State)
			{
				case StInfo:
				case StInfoOpening:
				case StInfoClosing:
					InfoRender();
					break;
			}
			// 2020 by 2020 more than covers the 1920x1080 HUD.
			if (showBlackScreen)
			{
				int margin = 100;
				Draw.Rect(0f, 0f, 1920 + margin, 1920 + margin, Color.Black);
			}
		}

		/// <summary>
		/// The target is created on first use and recreated after Dispose. The first batch draws
		/// the panel, slot frames, selected label and buttons; the second batch uses point sampling
		/// so the fish sprites, scaled by 3, keep their pixel edges.
		/// </summary>
		private void SelectionTargetRender()
		{
			if (selectionTarget == null)
			{
				selectionTarget = VirtualContent.CreateRenderTarget("lakeside-terminal-selection-target", 1920, 1080);
			}
			Engine.Graphics.GraphicsDevice.SetRenderTarget(selectionTarget);
			Engine.Graphics.GraphicsDevice.Clear(Color.Transparent);
			Draw.SpriteBatch.Begin();
			Utils.DrawOutlineRectCentered(screenCenterX, screenCenterY, 960f, 600f, BgColor, OutlineColor, 6f);
			for (int i = 0; i < 4; i++)
			{
				for (int j = 0; j < 3; j++)
				{
					// Columns are the outer loop, so the index is row * 4 + column and slot 11 is
					// the bottom-right cell.
					int index = j * 4 + i;
					bool isSelected = index == selectedIndex;
					float x = screenCenterX + (i - 1.5f) * 210f;
					float y = screenCenterY + (j - 1f) * 175f;
					bool isTeleport = index == 11;
					if (isSelected)
					{
						Utils.DrawRectCentered(x, y, 110f, 110f, OutlineColor);
						if (isTeleport)
						{
							ActiveFont.Draw(Dialog.Get(triedToTeleport ? "LAKESIDE_FISH_CANT_TELEPORT" : "LAKESIDE_FISH_TELEPORT_NAME"), new Vector2(x, y - 80f), new Vector2(0.5f), new Vector2(0.6f), OutlineColor);
						}
						else
						{
							ActiveFont.Draw(Dialog.Get("lakeside_fish_" + fish[selectedIndex] + "_name"), new Vector2(x, y - 80f), new Vector2(0.5f), new Vector2(0.6f), OutlineColor);
						}
					}
					else
					{
						string relPath = isTeleport ? "teleportBackground" : "fishBackground";
						MTexture background = GFX.Gui["Phobscodestuff/Lakesidecodestuff/terminal/" + relPath];
						background.DrawCentered(new Vector2(x, y));
					}
					Color color = isTeleport ? Calc.HexToColor("bdd6ff") : OutlineColor;
					Utils.DrawHollowRectCentered(x, y, 110f, 110f, color, 6f);
				}
			}
			// Sits below the 600-high panel centered at 540, whose bottom edge is 840; the back
			// button follows the select button's scaled width plus a 32-pixel gap.
			Vector2 buttonPosition = new Vector2(490f, 875f);
			float buttonScale = 0.5f;
			int buttonGap = 32;
			string backLabel = Dialog.Clean("lakeside_terminal_back");
			string selectLabel = Dialog.Clean("lakeside_terminal_select");
			float selectWidth = ReverseButtonUI.Width(selectLabel, Input.MenuConfirm);
			ReverseButtonUI.Render(buttonPosition, selectLabel, Input.MenuConfirm, buttonScale, selectionSelectWiggle.Value * 0.05f, 1f);
			buttonPosition.X += buttonScale * selectWidth + buttonGap;
			ReverseButtonUI.Render(buttonPosition, backLabel, Input.MenuCancel, buttonScale, selectionBackWiggle.Value * 0.05f, 1f);
			Draw.SpriteBatch.End();
			Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullCounterClockwise);
			for (int k = 0; k < 4; k++)
			{
				for (int l = 0; l < 3; l++)
				{
					float x = screenCenterX + (k - 1.5f) * 210f;
					float y = screenCenterY + (l - 1f) * 175f;
					int index = l * 4 + k;
					string fallbackPath = index == 11 ? "characters/bird/fly00" : "characters/oldlady/idle00";
					MTexture sprite = GFX.Game.GetOrDefault("objects/Phobscodestuff/Lakesidecodestuff/fish/" + fish[index], GFX.Game[fallbackPath]);
					Color tint = Color.White;
					if (index != 11 && ShowBlackSprite(fish[index]))
					{
						tint = Color.Black;
					}
					sprite.Draw(new Vector2(x, y), sprite.Center, tint, 3f);
				}
			}
			Draw.SpriteBatch.End();
		}

		/// <summary>
		/// True while a fish has no catch recorded in the session, so it is drawn as a black
		/// silhouette. The angelguppy entry needs both Angel and Devil catches, while "teleport"
		/// and any unknown name return false.
		/// </summary>
		private bool ShowBlackSprite(string s)
		{
			FishType? fishType;
			switch (s)
			{
				case "bass":
					fishType = FishType.Bass;
					break;
				case "trout":
					fishType = FishType.Trout;
					break;
				case "spring":
					fishType = FishType.Spring;
					break;
				case "stone":
					fishType = FishType.Stone;
					break;
				case "stoneeater":
					fishType = FishType.StoneEater;
					break;
				case "blahaj":
					fishType = FishType.Blahaj;
					break;
				case "bomb":
					fishType = FishType.Bomb;
					break;
				case "leaf":
					fishType = FishType.Leaf;
					break;
				case "cooked":
					fishType = FishType.Cooked;
					break;
				case "fortnite":
					fishType = FishType.Mythic;
					break;
				default:
					fishType = null;
					break;
			}
			if (!fishType.HasValue)
			{
				if (s == "angelguppy")
				{
					return !LakeSideCodeModule.Session.CatchCounter.ContainsKey(FishType.Angel) || !LakeSideCodeModule.Session.CatchCounter.ContainsKey(FishType.Devil);
				}
				return false;
			}
			return !LakeSideCodeModule.Session.CatchCounter.ContainsKey(fishType.Value);
		}

		private void SelectionRender()
		{
			if (selectionTarget != null)
			{
				Vector2 origin = new Vector2(selectionTarget.Width, selectionTarget.Height) / 2;
				Vector2 center = new Vector2(screenCenterX, screenCenterY);
				Vector2 position = center + new Vector2(selectionOffsetX, selectionOffsetY);
				// Darkens rather than fades: brightness selectionAlpha times (1 - (1 -
				// selectionAlpha) / 2). At 1 this is full white; at 0.25 it is 0.25 * 0.625, about
				// 0.156.
				Color color = Calc.HsvToColor(0f, 0f, selectionAlpha) * (1f - (1f - selectionAlpha) / 2f);
				Draw.SpriteBatch.Draw(selectionTarget, position, selectionTarget.Bounds, color, 0f, origin, selectionScale, SpriteEffects.None, 0f);
			}
		}

		/// <summary>
		/// The 1100 by 850 target holds the 1100 by 800 panel plus room beneath it for the back
		/// button at y 832. Coordinates start at 3 so the 6-pixel outlines are not clipped.
		/// </summary>
		private void InfoTargetRender()
		{
			if (infoTarget == null)
			{
				infoTarget = VirtualContent.CreateRenderTarget("lakeside-terminal-info-target", infoTotalWidth, 850);
			}
			Engine.Graphics.GraphicsDevice.SetRenderTarget(infoTarget);
			Engine.Graphics.GraphicsDevice.Clear(Color.Transparent);
			Draw.SpriteBatch.Begin();
			float x = 3f;
			float y = 3f;
			float width = 1094f;
			float height = 794f;
			MTexture background = GFX.Gui["Phobscodestuff/Lakesidecodestuff/terminal/fishBackground"];
			// 1.2272727 is 135 / 110, which stretches the 110-pixel grid-cell background to fill
			// the 135-pixel title box.
			background.DrawJustified(new Vector2(x, y), Vector2.Zero, Color.White, 1.2272727f);
			Utils.DrawHollowRect(x, y, infoTitleBoxSize, infoTitleBoxSize, OutlineColor, 6f);
			float titleWidth = width - infoGapSize - infoTitleBoxSize;
			Utils.DrawOutlineRect(x + infoTitleBoxSize + infoGapSize, y, titleWidth, infoTitleBoxSize, BgColor, OutlineColor, 6f);
			Utils.DrawOutlineRect(x, y + infoTitleBoxSize + infoGapSize, width, height - infoGapSize - infoTitleBoxSize, BgColor, OutlineColor, 6f);
			// The name is centered in the title bar: its width is 1094 - 50 - 135 = 909, so x =
			// 454.5 + 185 = 639.5 and y is half of 135.
			Vector2 namePosition = new Vector2(titleWidth / 2f + infoTitleBoxSize + infoGapSize, 67.5f);
			infoFishName.Draw(namePosition, Vector2.One / 2f, new Vector2(infoNameScale), 1f);
			Vector2 descriptionPosition = new Vector2(x + infoDescMarginH, y + infoTitleBoxSize + infoGapSize + infoDescMarginV);
			infoFishDescription.Draw(descriptionPosition, Vector2.Zero, new Vector2(infoDescScale), 1f);
			Vector2 buttonPosition = new Vector2(x + 10f, y + height + 35f);
			float buttonScale = 0.5f;
			string backLabel = Dialog.Clean("lakeside_terminal_back");
			ReverseButtonUI.Render(buttonPosition, backLabel, Input.MenuCancel, buttonScale, infoBackWiggle.Value * 0.05f, 1f);
			Draw.SpriteBatch.End();
			Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullCounterClockwise);
			Vector2 spritePosition = new Vector2(67.5f);
			MTexture sprite = GFX.Game.GetOrDefault("objects/Phobscodestuff/Lakesidecodestuff/fish/" + InfoSelectedFish, GFX.Game["characters/oldlady/idle00"]);
			sprite.DrawCentered(spritePosition, ShowBlackSprite(InfoSelectedFish) ? Color.Black : Color.White, 4f);
			Draw.SpriteBatch.End();
		}

		private void InfoRender()
		{
			if (infoTarget != null)
			{
				Vector2 origin = new Vector2(infoTarget.Width, infoTarget.Height) / 2;
				Vector2 center = new Vector2(screenCenterX, screenCenterY);
				Vector2 position = center + new Vector2(infoOffsetX, infoOffsetY);
				Draw.SpriteBatch.Draw(infoTarget, position, infoTarget.Bounds, Color.White, 0f, origin, infoScale, SpriteEffects.None, 0f);
			}
		}

		/// <summary>
		/// Both Removed and SceneEnd free the render targets, and Dispose nulls them, so running it
		/// twice is harmless.
		/// </summary>
		public override void Removed(Scene scene)
		{
			Dispose();
			base.Removed(scene);
		}

		public override void SceneEnd(Scene scene)
		{
			Dispose();
			base.SceneEnd(scene);
		}

		private void Dispose()
		{
			selectionTarget?.Dispose();
			selectionTarget = null;
			infoTarget?.Dispose();
			infoTarget = null;
		}

		private bool IsLockedTeleportSlot(int index) => Utils.Mod(index, fish.Length) == 11 && !TeleportAvailable;
	}

	private int TerminalID;

	private string TeleportRoom;

	private Vector2 TeleportCoordinates;

	/// <summary>
	/// Static, so the last music event and its timeline position carry over from one terminal
	/// interaction to the next; the position is reset to 0 on each level load.
	/// </summary>
	private static string lastTerminalMusic = "";

	private TalkComponent talk;

	private Vector2 nodePosition;

	private static int lastTerminalMusicTimelinePosition;

	private bool hasTeleported = false;

	/// <summary>
	/// The LS_Nightime session flag picks the completed variant; outside a Level it falls back to
	/// the incomplete one.
	/// </summary>
	public static string TerminalMusic
	{
		get
		{
			if (Engine.Scene is Level level && level.Session != null && level.Session.GetFlag("LS_Nightime"))
			{
				return "event:/Lakeside_TerminalComplete";
			}
			return "event:/Lakeside_TerminalIncomplete";
		}
	}

	public TerminalTrigger(EntityData data, Vector2 offset)
		: base(data, offset)
	{
		// The trigger needs at least one node; its first node is where the menu opens from and
		// closes back into.
		nodePosition = data.NodesOffset(offset)[0];
		TerminalID = data.Int("terminalID", 1);
		TeleportRoom = data.Attr("teleportRoom", "");
		TeleportCoordinates = new Vector2(data.Float("teleportX"), data.Float("teleportY"));
		// The talk area covers the whole trigger, with its indicator at the middle of the top
		// edge.
		Add(talk = new TalkComponent(new Rectangle(0, 0, data.Width, data.Height), new Vector2(data.Width / 2, 0f), OnInteract));
		talk.PlayerMustBeFacing = false;
	}

	private void OnInteract(Player player)
	{
		// Ignored while the player is carrying something; the coroutine removes itself once it
		// finishes.
		if (player.Holding == null)
		{
			Coroutine coroutine = new Coroutine(InteractRoutine(player));
			coroutine.RemoveOnComplete = true;
			Add(coroutine);
		}
	}

	private IEnumerator InteractRoutine(Player player)
	{
		// Persistent and Global let the trigger survive a teleport's room unload so this routine
		// can finish; the tag is cleared at the end.
		Tag = Tags.Persistent | Tags.Global;
		player.StateMachine.State = Player.StDummy;
		player.ForceCameraUpdate = true;
		Level level = SceneAs<Level>();
		level.CanRetry = false;
		// Records that this terminal was used; terminal 2's flag unlocks the teleport slot.
		level.Session.SetFlag($"lakeside_terminal_{TerminalID}");
		StartTerminalMusic();
		yield return 0.25f;
		FishTerminalMenu menu = new FishTerminalMenu(this);
		level.Add(menu);
		while (!menu.Finished)
		{
			yield return null;
		}
		// After a teleport, the extra 0.8 seconds give the wipe and room change time before the
		// music stops and the player regains control.
		if (hasTeleported)
		{
			yield return 0.8f;
		}
		EndTerminalMusic();
		yield return 0.2f;
		level.CanRetry = true;
		player.ForceCameraUpdate = false;
		player.StateMachine.State = Player.StNormal;
		Tag = 0;
		// The old room's trigger has been unloaded from play, so it removes itself instead of
		// lingering as a global entity.
		if (hasTeleported)
		{
			RemoveSelf();
		}
	}

	/// <summary>
	/// The saved position is reused only if the same event played last time, so a change of the
	/// night flag restarts the music from the beginning.
	/// </summary>
	private static void StartTerminalMusic()
	{
		Audio.SetAltMusic(TerminalMusic);
		if (lastTerminalMusic == TerminalMusic)
		{
			Audio.currentAltMusicEvent.setTimelinePosition(lastTerminalMusicTimelinePosition);
		}
		lastTerminalMusic = TerminalMusic;
		if (Level.DialogSnapshot == null)
		{
			Level.DialogSnapshot = Audio.CreateSnapshot("snapshot:/dialogue_in_progress", false);
		}
		Audio.ResumeSnapshot(Level.DialogSnapshot);
	}

	/// <summary>
	/// FMOD timeline positions are in milliseconds; 700 is added and the sum wrapped by the event
	/// length so the next visit resumes a little later. Example: 59500 in a 60000-long event
	/// becomes 60200 % 60000 = 200.
	/// </summary>
	private static void EndTerminalMusic()
	{
		Audio.currentAltMusicEvent.getTimelinePosition(out lastTerminalMusicTimelinePosition);
		Audio.currentAltMusicEvent.getDescription(out var description);
		description.getLength(out var length);
		lastTerminalMusicTimelinePosition += 700;
		lastTerminalMusicTimelinePosition %= length;
		Audio.SetAltMusic(null);
		Audio.EndSnapshot(Level.DialogSnapshot);
	}

	public static void Load()
	{
		Everest.Events.LevelLoader.OnLoadingThread += LevelLoader_OnLoadingThread;
	}

	public static void Unload()
	{
		Everest.Events.LevelLoader.OnLoadingThread -= LevelLoader_OnLoadingThread;
	}

	private static void LevelLoader_OnLoadingThread(Level level)
	{
		lastTerminalMusicTimelinePosition = 0;
	}
}
