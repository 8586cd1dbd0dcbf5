/*
 * picks a random area that has a complete screen, loads its atlas and image layers into shared
 * static state, and draws them on demand. EnsureFor reloads only when the key changes, Load swaps
 * out the old atlas and layers, and Unload clears everything. Render before any load just draws
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

// a backdrop built from the complete screen of a random area that has one,
// loaded lazily and disposed when the screen goes
internal static class ChapterBackdrop {
    private static Atlas _atlas;
    private static List<CompleteRenderer.ImageLayer> _layers = [];
    private static Vector2 _centerScroll;
    private static string _forKey;

    // loads only when the key changes, so calling this every frame is cheap
    public static void EnsureFor(string key) {
        // _forKey starts null, so calling this with a null key before anything is loaded does
        // nothing
        if (_forKey == key) { return; }
        _forKey = key;
        Load();
    }

    private static void Load() {
        // the old atlas and layers go first, so a load that returns early leaves an empty backdrop
        // rather than the previous one
        _atlas?.Dispose();
        _atlas = null;
        _layers = [];

        List<AreaData> complete = [];
        foreach (AreaData area in AreaData.Areas) {
            if (!string.IsNullOrEmpty(area.CompleteScreenName))
                complete.Add(area);
        }

        if (complete.Count == 0)
            return;

        XmlElement self = complete[Calc.Random.Next(complete.Count)].CompleteScreenXml;
        if (self == null || !self.HasAttr("atlas"))
            return;

        _atlas = Atlas.FromAtlas(Path.Combine("Graphics", "Atlases", self.Attr("atlas")), Atlas.AtlasDataFormat.PackerNoAtlas);
        // a missing center or offset element falls back to zero
        _centerScroll = self["center"] == null ? Vector2.Zero : self["center"].Position();
        Vector2 layerScroll = self["offset"] == null ? Vector2.Zero : self["offset"].Position();

        XmlElement layers = self["layers"];
        if (layers == null)
            return;

        foreach (object node in layers) {
            if (node is not XmlElement layer || layer.Name != "layer")
                continue;
            _layers.Add(new CompleteRenderer.ImageLayer(layerScroll, _atlas, layer));
        }
    }

    public static void Render() {
        foreach (CompleteRenderer.ImageLayer layer in _layers)
            layer.Render(_centerScroll);
    }

    public static void Unload() {
        _atlas?.Dispose();
        _atlas = null;
        _layers = [];
        // clearing the key makes the next EnsureFor load again, even with the same key
        _forKey = null;
    }
}
