using Microsoft.Xna.Framework;
using System;

namespace Celeste.Mod.LakeSideCode.Entities
{
	public partial class Fish
	{
		private void OnCollideH(CollisionData data)
		{
			if (Math.Abs(speed.X) > 100f) ImpactParticles(data.Direction);

			// A wall hit reflects 40% of the horizontal speed, and particles appear only above
			// 100.
			speed.X *= -0.4f;
		}

		private void OnCollideV(CollisionData data)
		{
			if (speed.Y > 160f) ImpactParticles(data.Direction);

			// a hard fall bounces back up, a soft one settles
			speed.Y = speed.Y > 60f ? speed.Y * -0.4f : 0f;
		}
	}
}
