// Stand-in for Monocle's Calc, SimpleCurve, VirtualButton and VirtualIntegerAxis: the math and input that LakeSide Code calls.
using System;
using System.Globalization;
using Microsoft.Xna.Framework;

namespace Monocle
{
    public static class Calc
    {
        public const float TAU = MathF.PI * 2f;
        public const float HalfCircle = MathF.PI;
        public const float QuarterCircle = MathF.PI / 2f;
        public static Random Random = new Random();

        public static float Approach(float value, float target, float maxMove) =>
            value > target ? Math.Max(value - maxMove, target) : Math.Min(value + maxMove, target);

        public static Vector2 Approach(Vector2 value, Vector2 target, float maxMove)
        {
            Vector2 toTarget = target - value;
            return toTarget.Length() <= maxMove ? target : value + Vector2.Normalize(toTarget) * maxMove;
        }

        public static Vector2 AngleToVector(float angle, float length) => new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * length;

        public static float NextFloat(this Random random, float max) => (float)random.NextDouble() * max;

        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);

        public static Vector2 Clamp(Vector2 value, float minX, float minY, float maxX, float maxY) =>
            new Vector2(Math.Clamp(value.X, minX, maxX), Math.Clamp(value.Y, minY, maxY));

        public static float LerpClamp(float from, float to, float t) => MathHelper.Lerp(from, to, Math.Clamp(t, 0, 1));

        public static Vector2 Floor(Vector2 value) => new Vector2(MathF.Floor(value.X), MathF.Floor(value.Y));

        public static Color HexToColor(string hex)
        {
            // A leading # makes int.Parse throw here, while Monocle's HexToColor skips it.
            int rgb = int.Parse(hex, NumberStyles.HexNumber);
            return new Color(rgb >> 16 & 0xFF, rgb >> 8 & 0xFF, rgb & 0xFF);
        }

        // Hue in turns (0 to 1), saturation and value from 0 to 1.
        public static Color HsvToColor(float hue, float s, float v)
        {
            Vector3 rgb = new Vector3(5, 3, 1) + Vector3.One * hue * 6;
            Vector3 k = new Vector3(rgb.X % 6, rgb.Y % 6, rgb.Z % 6);
            Vector3 f = Vector3.One * v - v * s * Vector3.Clamp(Vector3.Min(k, Vector3.One * 4 - k), Vector3.Zero, Vector3.One);
            return new Color(f);
        }
    }

    public struct SimpleCurve
    {
        public Vector2 Begin, End, Control;

        public SimpleCurve(Vector2 begin, Vector2 end, Vector2 control)
        {
            Begin = begin;
            End = end;
            Control = control;
        }

        // The quadratic Bezier curve from Begin to End, pulled towards Control.
        public Vector2 GetPoint(float percent) =>
            Vector2.Lerp(Vector2.Lerp(Begin, Control, percent), Vector2.Lerp(Control, End, percent), percent);
    }

    // A button that the start or a test presses: Pressed for one frame, Check while held.
    public class VirtualButton
    {
        /// <summary>
        /// These are plain fields that the tests set, where Monocle computes Pressed and Check from
        /// the bound keys and buttons each frame.
        /// </summary>
        public bool Pressed, Check;

        public void ConsumePress() => Pressed = false;
    }

    public class VirtualIntegerAxis
    {
        /// <summary>
        /// This is likewise a plain field, not read from any input device.
        /// </summary>
        public int Value;

        public static implicit operator int(VirtualIntegerAxis axis) => axis.Value;
    }
}
