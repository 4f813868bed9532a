/*
 * A map trigger whose FlagCheck is true when its data names no flag, or when that session flag is
 * set.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.LakeSideCode.Triggers;

[CustomEntity("LakeSideCode/CookTrigger")]
public class CookTrigger : Trigger
{
	private readonly string flag;

	/// <summary>
	/// SceneAs&lt;Level&gt; assumes the trigger sits in a Level when a flag is named.
	/// </summary>
	public bool FlagCheck => string.IsNullOrEmpty(flag) || SceneAs<Level>().Session.GetFlag(flag);

	public CookTrigger(EntityData data, Vector2 offset)
		: base(data, offset)
	{
		flag = data.Attr("flag");
	}
}
