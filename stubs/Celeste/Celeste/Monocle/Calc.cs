// Stand-in for Monocle.Calc: the math, random and XML helpers the mod calls.
using System;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;

namespace Monocle {
    public static partial class Calc {
        public static Random Random = new Random();

        public static float Range(this Random random, float min, float max) => min + (float)random.NextDouble() * (max - min);
        public static Vector2 Range(this Random random, Vector2 min, Vector2 max) => new Vector2(random.Range(min.X, max.X), random.Range(min.Y, max.Y));
        public static T Choose<T>(this Random random, params T[] choices) => choices[random.Next(choices.Length)];
        public static Vector2 ShakeVector(this Random random) => new Vector2(random.Next(-1, 2), random.Next(-1, 2));

        public static float Approach(float val, float target, float maxMove) =>
            val > target ? Math.Max(val - maxMove, target) : Math.Min(val + maxMove, target);

        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
        public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);

        public static float ClampedMap(float val, float min, float max, float newMin = 0f, float newMax = 1f) =>
            MathHelper.Clamp((val - min) / (max - min), 0f, 1f) * (newMax - newMin) + newMin;

        public static Color HexToColor(string hex) {
            hex = hex.TrimStart('#');
            return new Color(Convert.ToByte(hex.Substring(0, 2), 16), Convert.ToByte(hex.Substring(2, 2), 16), Convert.ToByte(hex.Substring(4, 2), 16));
        }

        public static float Angle(this Vector2 vector) => (float)Math.Atan2(vector.Y, vector.X);
        public static float Angle(Vector2 from, Vector2 to) => (float)Math.Atan2(to.Y - from.Y, to.X - from.X);
        public static Vector2 AngleToVector(float angle, float length) => new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * length;

        private static float AngleApproach(float val, float target, float maxMove) {
            float diff = MathHelper.WrapAngle(target - val);
            return Math.Abs(diff) < maxMove ? target : val + Clamp(diff, -maxMove, maxMove);
        }

        public static Vector2 RotateTowards(this Vector2 vec, float targetAngle, float maxMoveAngle) =>
            AngleToVector(AngleApproach(vec.Angle(), targetAngle, maxMoveAngle), vec.Length());

        public static Vector2 SafeNormalize(this Vector2 vec) => SafeNormalize(vec, 1f);
        public static Vector2 SafeNormalize(this Vector2 vec, float length) => vec == Vector2.Zero ? Vector2.Zero : Vector2.Normalize(vec) * length;
        public static Vector2 Perpendicular(this Vector2 vector) => new Vector2(-vector.Y, vector.X);
        public static Vector2 Floor(this Vector2 val) => new Vector2((float)Math.Floor(val.X), (float)Math.Floor(val.Y));

        public static Vector2 ClosestPointOnLine(Vector2 lineA, Vector2 lineB, Vector2 closestTo) {
            Vector2 v = lineB - lineA;
            float t = v == Vector2.Zero ? 0f : MathHelper.Clamp(Vector2.Dot(closestTo - lineA, v) / Vector2.Dot(v, v), 0f, 1f);
            return lineA + v * t;
        }

        // Loads an XML file from the game's content folder (or from the path as given).
        public static XmlDocument LoadContentXML(string filename) {
            XmlDocument xml = new XmlDocument();
            string path = Path.Combine(Engine.ContentDirectory, filename);
            // When the file is not in the content folder, the filename is loaded as given; Monocle
            // opens it only under the content folder.
            xml.Load(File.Exists(path) ? path : filename);
            return xml;
        }

        public static bool HasAttr(this XmlElement xml, string attributeName) => xml.Attributes[attributeName] != null;
        public static string Attr(this XmlElement xml, string attributeName) => xml.Attributes[attributeName].InnerText;
        public static string Attr(this XmlElement xml, string attributeName, string defaultValue) => xml.HasAttr(attributeName) ? xml.Attr(attributeName) : defaultValue;
        public static float AttrFloat(this XmlElement xml, string attributeName, float defaultValue) =>
            xml.HasAttr(attributeName) ? float.Parse(xml.Attr(attributeName), System.Globalization.CultureInfo.InvariantCulture) : defaultValue;
        public static Vector2 AttrVector2(this XmlElement xml, string xAttributeName, string yAttributeName, Vector2 defaultValue) =>
            new Vector2(xml.AttrFloat(xAttributeName, defaultValue.X), xml.AttrFloat(yAttributeName, defaultValue.Y));
        public static Vector2 Position(this XmlElement xml) => xml.AttrVector2("x", "y", Vector2.Zero);
    }

    // Stand-in for Monocle.Ease: easing curves.
    public static partial class Ease {
        public delegate float Easer(float t);

        public static readonly Easer SineOut = t => (float)Math.Sin(MathHelper.PiOver2 * t);
        public static readonly Easer SineInOut = t => -(float)Math.Cos(MathHelper.Pi * t) / 2f + 0.5f;
        public static readonly Easer CubeIn = t => t * t * t;
        public static readonly Easer CubeOut = Invert(CubeIn);
        public static readonly Easer CubeInOut = Follow(CubeIn, CubeOut);
        public static readonly Easer BackIn = t => t * t * (2.70158f * t - 1.70158f);
        public static readonly Easer BackOut = Invert(BackIn);
        public static readonly Easer BigBackIn = t => t * t * (4f * t - 3f);

        public static Easer Invert(Easer easer) => t => 1f - easer(1f - t);
        public static Easer Follow(Easer first, Easer second) => t => t <= 0.5f ? first(t * 2f) / 2f : second(t * 2f - 1f) / 2f + 0.5f;
    }
}
