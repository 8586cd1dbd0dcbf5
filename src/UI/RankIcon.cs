/*
 * Turns a tier and sub-tier pair into rank-icon art. Frames picks the animation and CurrentFrame
 * picks the frame for a given time; the Render methods then draw it centred or placed by its
 * visible left edge. ArtExtent and BodyColors read the pixels of frame zero once per pair and
 * cache the results in static dictionaries, so later layout and colour queries skip the texture
 * data. Label and TextColor give the caption and its colour, and Ladder lists the ranked pairs in
 * order for callers that index ranks by number.
 */
using System;
using System.Collections.Generic;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI {
    // Looks up, measures and draws the rank icons. A tier without its own frames falls back to the
    // unranked animation; Moonberry uses the game's moonberry collectable.
    internal static class RankIcon {
        // The default art box, used when a frame has no opaque pixels to measure.
        public const float BoxWidth = 40f;
        public const float BoxHeight = 28f;
        private const float FrameDelay = 0.1f;
        private const string UnrankedPath = "ranks/unranked_";
        private const string MoonberryPath = "collectables/moonberry/normal";
        // Only the first frames of the moonberry animation are looped.
        private const int MoonberryIdleFrames = 48;

        /// <summary>
        /// Tier names are lower-cased for the path, so ("Gold", "2") looks up ranks/gold_2_ in the
        /// Gui atlas. A null tier, or a path with no frames, falls through to the unranked set.
        /// Moonberry alone comes from the Game atlas and ignores the sub-tier.
        /// </summary>
        public static List<MTexture> Frames(string tier, string subTier) {
            if (tier == "Moonberry") return GFX.Game.GetAtlasSubtextures(MoonberryPath);
            if (tier != null) {
                var frames = GFX.Gui.GetAtlasSubtextures($"ranks/{tier.ToLowerInvariant()}_{subTier}_");
                if (frames.Count > 0) return frames;
            }
            return GFX.Gui.GetAtlasSubtextures(UnrankedPath);
        }

        public static string Label(string tier, string subTier) {
            if (tier == null) return "Unranked";
            if (tier == "Moonberry") return "Moonberry";
            // Sub-tiers 1 to 3 become Roman numerals, so ("Gold", "2") reads "Gold II". Any other
            // sub-tier, null included, leaves the bare tier name.
            return subTier switch { "1" => tier + " I", "2" => tier + " II", "3" => tier + " III", _ => tier };
        }

        public static MTexture CurrentFrame(string tier, string subTier, float? time = null) {
            var frames = Frames(tier, subTier);
            // Callers must handle null here: Render and RenderFromLeftSharp skip drawing, while
            // ArtExtent and BodyColors fall back to their defaults.
            if (frames.Count == 0) return null;
            // For Moonberry only the first 48 frames loop, so a 60-frame set shows frames 0 to 47.
            int shown = tier == "Moonberry" ? Math.Min(frames.Count, MoonberryIdleFrames) : frames.Count;
            // Without a time, the scene's raw active time is used, or 0 with no scene, so icons
            // drawn together stay in step. At one frame per 0.1 s, time 5.0 gives 50, and 50 % 48
            // is frame 2 for Moonberry.
            return frames[(int) ((time ?? (Engine.Scene?.RawTimeActive ?? 0f)) / FrameDelay) % shown];
        }

        // Rounds the centre to whole pixels before drawing, so scaled pixel art stays sharp.
        public static void Render(string tier, string subTier,
            Vector2 center, float scale, float alpha, float? time = null) {
            var at = new Vector2(MathF.Round(center.X), MathF.Round(center.Y));
            CurrentFrame(tier, subTier, time)?.DrawCentered(at, Color.White * alpha, scale);
        }

        /// <summary>
        /// Copies only the texture's clip rectangle out of its atlas page, row by row, so index i
        /// is column i % ClipRect.Width and row i / ClipRect.Width.
        /// </summary>
        public static Color[] ReadPixels(MTexture texture) {
            Rectangle clip = texture.ClipRect;
            var pixels = new Color[clip.Width * clip.Height];
            texture.Texture.Texture.GetData(0, clip, pixels, 0, pixels.Length);
            return pixels;
        }

        // Bottom of the opaque art relative to the drawn centre, unscaled.
        public static float ArtBottom(string tier, string subTier) => ArtExtent(tier, subTier).bottom;
        // An empty frame falls back to the full 40×28 box.
        public static float ArtTop(string tier, string subTier) => ArtExtent(tier, subTier).top;
        /// <summary>
        /// Returns the smallest box around the opaque pixels of frame zero, in unscaled pixels
        /// relative to the point DrawCentered uses, so callers can align the visible art rather
        /// than the padded frame.
        /// </summary>
        public static (float left, float top, float right, float bottom) ArtExtent(string tier, string subTier) {
            var key = tier + "_" + subTier;
            // Keyed by tier and sub-tier joined with an underscore; a null tier joins as an empty
            // string. Each key is measured once and then reused.
            if (ArtExtents.TryGetValue(key, out var bound)) return bound;
            bound = (-BoxWidth / 2, -BoxHeight / 2, BoxWidth / 2, BoxHeight / 2);
            var frame = CurrentFrame(tier, subTier, time: 0);
            if (frame != null) {
                var pixels = ReadPixels(frame);
                int stride = frame.ClipRect.Width;
                // These sentinels mean nothing opaque has been seen yet; if bottom is still -1
                // after the loop, the frame was empty.
                int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
                for (int i = 0; i < pixels.Length; i++) {
                    // Any pixel with alpha above zero counts as art. In a 40-pixel-wide frame,
                    // index 85 is column 5, row 2.
                    if (pixels[i].A == 0) continue;
                    left = Math.Min(left, i % stride);
                    right = Math.Max(right, i % stride);
                    top = Math.Min(top, i / stride);
                    bottom = Math.Max(bottom, i / stride);
                }
                // Right and bottom get +1 so the box covers the last pixel, and half the frame
                // size is subtracted to measure from the centre. A 40×28 frame with no draw offset
                // and art in columns 5 to 34 and rows 2 to 25 gives (-15, -12, 15, 12).
                if (bottom >= 0) bound = (
                    frame.DrawOffset.X + left - frame.Width / 2f,
                    frame.DrawOffset.Y + top - frame.Height / 2f,
                    frame.DrawOffset.X + right + 1 - frame.Width / 2f,
                    frame.DrawOffset.Y + bottom + 1 - frame.Height / 2f);
            }
            // The default box is cached too, so a missing or empty frame is not read again.
            ArtExtents[key] = bound;
            return bound;
        }

        // Lands the art's left edge and vertical centre on (left, centerY) and returns the drawn width.
        public static float RenderFromLeft(string tier, string subTier, float left, float centerY, float scale, float alpha) {
            var extent = ArtExtent(tier, subTier);
            // Shifting by the scaled left extent puts the opaque left edge at left, and the
            // midpoint of top and bottom lands on centerY. With extent (-15, -12, 15, 12), scale
            // 2, left 100 and centerY 50, the icon centre is (130, 50).
            var at = new Vector2(left - extent.left * scale, centerY - (extent.top + extent.bottom) / 2 * scale);
            Render(tier, subTier, at, scale, alpha);
            // Returns the scaled opaque width (60 in that example) so callers can place whatever
            // follows.
            return (extent.right - extent.left) * scale;
        }

        // Same placement as RenderFromLeft, drawn through JournalBase.DrawSharpCentered.
        public static float RenderFromLeftSharp(string tier, string subTier,
            float left, float centerY, float scale, float alpha) {
            var extent = ArtExtent(tier, subTier);
            var at = new Vector2(left - extent.left * scale, centerY - (extent.top + extent.bottom) / 2 * scale);
            // The frame follows the scene clock while the placement uses frame zero's bounds, so
            // every frame is placed with those bounds.
            var frame = CurrentFrame(tier, subTier);
            if (frame != null) JournalBase.DrawSharpCentered(frame,
                new Vector2(MathF.Round(at.X), MathF.Round(at.Y)), scale, Color.White * alpha);
            return (extent.right - extent.left) * scale;
        }

        /// <summary>
        /// Reads the same cached extent as the placement methods, so the width matches what
        /// RenderFromLeft returns at the same scale.
        /// </summary>
        public static float ArtWidth(string tier, string subTier, float scale) {
            var extent = ArtExtent(tier, subTier);
            return (extent.right - extent.left) * scale;
        }

        // The tier word's own colour.
        public static Color TextColor(string tier) => tier switch {
            "Berry" => Calc.HexToColor("de2a2a"),
            "Bronze" => Calc.HexToColor("be9585"),
            "Silver" => Calc.HexToColor("babbc0"),
            "Gold" => Calc.HexToColor("dbb431"),
            "Platinum" => Calc.HexToColor("d4ffff"),
            "Moonberry" => Calc.HexToColor("7dff8c"),
            _ => Color.White,
        };

        // The icon's opaque body pixels, excluding both the dark outline and the near-white glints.
        public static Color[] BodyColors(string tier, string subTier) {
            // Uses the same key scheme as ArtExtents and is measured once, on frame zero.
            var key = tier + "_" + subTier;
            if (BodyColorCache.TryGetValue(key, out var colors)) return colors;
            var list = new List<Color>();
            var frame = CurrentFrame(tier, subTier, time: 0);
            if (frame != null) {
                foreach (var pixel in ReadPixels(frame)) {
                    // The integer mean of the three channels: (200, 100, 40) gives 113 and is
                    // kept, (30, 30, 30) gives 30 and is dropped as outline, and (250, 250, 250)
                    // gives 250 and is dropped as a glint.
                    int mean = (pixel.R + pixel.G + pixel.B) / 3;
                    // Alpha must be at least 200, so soft edges are left out; kept colours are
                    // stored fully opaque.
                    if (pixel.A >= 200 && mean >= 60 && mean <= 235)
                        list.Add(new Color(pixel.R, pixel.G, pixel.B));
                }
            }
            // Never empty: with no matching pixels or no frame, a single white entry is returned,
            // so callers can pick from it without checking the count. Duplicates are kept, so
            // common colours are picked more often.
            colors = list.Count > 0 ? list.ToArray() : new Color[] { Color.White };
            BodyColorCache[key] = colors;
            return colors;
        }

        // Every ranked tier in climb order.
        public static readonly (string tier, string subTier)[] Ladder = {
            ("Berry", "1"), ("Berry", "2"), ("Berry", "3"),
            ("Bronze", "1"), ("Bronze", "2"), ("Bronze", "3"),
            ("Silver", "1"), ("Silver", "2"), ("Silver", "3"),
            ("Gold", "1"), ("Gold", "2"), ("Gold", "3"),
            ("Platinum", "1"), ("Platinum", "2"), ("Platinum", "3"),
            ("Moonberry", "1"),
        };

        /// <summary>
        /// Static caches shared by all callers; nothing here clears them.
        /// </summary>
        private static readonly Dictionary<string, (float left, float top, float right, float bottom)> ArtExtents = new();
        private static readonly Dictionary<string, Color[]> BodyColorCache = new();
    }
}
