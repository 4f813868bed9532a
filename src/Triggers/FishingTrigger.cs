/*
 * A map trigger that decides what a cast catches. Out of water, or while its named flag is off, a
 * cast yields nothing. After matching bait, the next cast yields the baited fish once. Otherwise
 * it yields a random entry from its fish list.
 */
using System;
using System.Linq;
using Celeste.Mod.Entities;
using Celeste.Mod.LakeSideCode.FishDefs;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LakeSideCode.Triggers;

[CustomEntity("LakeSideCode/FishingTrigger")]
public class FishingTrigger : Trigger
{
	private readonly FishType[] fish;

	private readonly string flag;

	private readonly FishType bait;

	private readonly FishType baitedFish;

	private bool baited = false;

	public FishingTrigger(EntityData data, Vector2 offset)
		: base(data, offset)
	{
		// The list is comma-separated and trimmed, and empty entries are dropped. A name that is
		// not a FishType throws from Enum.Parse when the trigger is built.
		fish = data.Attr("fish").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Enum.Parse<FishType>).ToArray();
		flag = data.Attr("flag");
		// A missing or unknown bait or baitedFish leaves the enum's zero value, because TryParse's
		// failure is ignored.
		Enum.TryParse(data.Attr("bait"), out bait);
		Enum.TryParse(data.Attr("baitedFish"), out baitedFish);
	}

	public FishType ChooseFish(bool inWater, Session session)
	{
		// The flag is only checked when one is named.
		if (!inWater || (!string.IsNullOrEmpty(flag) && !session.GetFlag(flag)))
		{
			return FishType.Nothing;
		}
		if (baited)
		{
			// The bait is used up by one cast, so the following casts return to random picks.
			baited = false;
			return baitedFish;
		}
		// An empty list yields nothing. Otherwise Next(fish.Length) gives an index from 0 to
		// Length - 1, each equally likely.
		return fish.Length == 0 ? FishType.Nothing : fish[Calc.Random.Next(fish.Length)];
	}

	public void Baited(FishType type)
	{
		// Bait of any other type is ignored and leaves the trigger as it was.
		if (type == bait)
		{
			baited = true;
		}
	}
}
