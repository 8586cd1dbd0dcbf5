using System;
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod.CelesteRanked.Generation;
using Monocle;
using static Celeste.TextMenuExt;

namespace Celeste.Mod.CelesteRanked.UI;

/// <summary>Where the checklist edits a pool: in the queue the base game stays locked on.</summary>
internal enum MapPoolMenuMode { Queue, Lobby }

// The pool checklist: a tree of toggleable sets, groups and maps. On close
// the exclusions are folded to the smallest list of paths and handed back.
// Spec strings the menu has no row for are kept as they are.
internal sealed class MapPoolMenu
{
    private readonly TextMenu _parent;
    private readonly MapPoolMenuMode _mode;
    private readonly Action<string[]> _onClose;
    private readonly TextMenu _menu;

    // Excluded nodes, folded (a whole group off is its own name).
    private readonly HashSet<string> _off = [];

    // Spec strings the menu has no row for: kept.
    private readonly List<string> _unknown = [];

    private readonly List<(MapPoolNode Node, TextMenu.OnOff Toggle)> _toggles = [];
    private readonly List<SectionEntry> _sections = [];

    public static void Open(TextMenu parent, MapPoolMenuMode mode, IReadOnlyCollection<string> current, Action<string[]> onClose)
    {
        var menu = new MapPoolMenu(parent, mode, current, onClose);
        parent.Focused = false;
        parent.Visible = false;
        var scene = Engine.Scene;
        scene.Add(menu._menu);
        // Entities added to a scene stay pending until its lists update, so this flush makes the
        // menu live for the next frame.
        scene.OnEndOfFrame += () => scene.Entities.UpdateLists();
    }

    private MapPoolMenu(
        TextMenu parent,
        MapPoolMenuMode mode,
        IReadOnlyCollection<string> current,
        Action<string[]> onClose
    )
    {
        _parent = parent;
        _mode = mode;
        _onClose = onClose;
        // Specs that match no node in the tree go to _unknown and come back first in the result of
        // Collect.
        var knownPositions = new HashSet<string>(AllNodes(MapPools.Tree).Select(n => n.Path));
        foreach (string spec in current)
        {
            if (knownPositions.Contains(spec))
                _off.Add(spec);
            else
                _unknown.Add(spec);
        }
        _menu = Build();
        Sync();
    }

    // In the queue the base game always stays in the pool.
    private bool Locked(MapPoolNode node) => _mode == MapPoolMenuMode.Queue && node.Path == "Celeste";

    private TextMenu Build()
    {
        var menu = new TextMenu();
        menu.Add(new TextMenu.Header(Dialog.Clean("RANKED_MAP_POOL_TITLE")));
        menu.Add(new TextMenu.SubHeader(Dialog.Clean(_mode == MapPoolMenuMode.Queue ? "RANKED_MAP_POOL_QUEUE_NOTE" : "RANKED_MAP_POOL_LOBBY_NOTE"), false));
        // Clears only _off. Unknown specs are kept.
        menu.Add(new TextMenu.Button(Dialog.Clean("RANKED_MAP_POOL_ALL_ON")).Pressed(() => { _off.Clear(); Sync(); }));

        foreach (MapPoolNode node in MapPools.Tree)
        {
            if (Locked(node))
            {
                // The locked set gets no Toggle, so it never enters _toggles, _sections or
                // Collect.
                menu.Add(new TextMenu.OnOff(node.Label, true) { Disabled = true });
                continue;
            }
            menu.Add(Toggle(node, node.Label));
            var directMaps = node.Children.Where(c => c.IsMap).ToList();
            if (directMaps.Count > 0)
                menu.Add(Section(node, node, Dialog.Clean("RANKED_MAP_POOL_MAPS"), directMaps, all: false));
            foreach (MapPoolNode group in node.Children.Where(c => !c.IsMap))
                menu.Add(Section(node, group, group.Label, [.. group.Maps()], all: true));
        }

        menu.OnCancel = menu.OnESC = menu.OnPause = Close;
        return menu;
    }

    private SubMenu Section(MapPoolNode set, MapPoolNode node, string label, List<MapPoolNode> maps, bool all)
    {
        var section = new SubMenu(label, false);
        if (all)
            section.Add(Toggle(node, Dialog.Clean("RANKED_MAP_POOL_WHOLE_SECTION")));
        foreach (MapPoolNode map in maps)
            section.Add(Toggle(map, map.Label));
        _sections.Add(new SectionEntry(section, label, maps, set));
        return section;
    }

    // A row per node: On keeps it in the pool, Off excludes it.
    private TextMenu.OnOff Toggle(MapPoolNode node, string label)
    {
        var toggle = new TextMenu.OnOff(label, !_off.Contains(node.Path));
        toggle.Change(on =>
        {
            if (on) _off.Remove(node.Path);
            else _off.Add(node.Path);
            Sync();
        });
        _toggles.Add((node, toggle));
        return toggle;
    }

    /// <summary>
    /// The trailing slash keeps "Celeste" from matching a sibling such as "CelesteX/..."; only true
    /// descendants count.
    /// </summary>
    private bool AncestorOff(MapPoolNode node) => _off.Any(p => node.Path.StartsWith(p + "/", StringComparison.Ordinal));

    private bool Excluded(MapPoolNode node) => _off.Contains(node.Path) || AncestorOff(node);

    private void Sync()
    {
        foreach ((MapPoolNode node, TextMenu.OnOff toggle) in _toggles)
        {
            // Index 0 shows Off and 1 shows On. Rewriting every row keeps them in step after "All
            // on" clears _off.
            toggle.Index = _off.Contains(node.Path) ? 0 : 1;
            // A row under an excluded ancestor is only disabled. Its own entry in _off stays, so
            // switching the ancestor back on restores its earlier state.
            toggle.Disabled = AncestorOff(node);
        }
        foreach ((SubMenu menu, string label, List<MapPoolNode> maps, MapPoolNode set) in _sections)
        {
            // Shown next to the name: how many maps of this section are still in.
            int enabledCount = maps.Count(m => !Excluded(m));
            // With 5 maps and 2 excluded, the label reads "label  (3/5)".
            menu.Label = $"{label}  ({enabledCount}/{maps.Count})";

            // A set switched off disables its sections.
            menu.Disabled = _off.Contains(set.Path);
        }
    }

    private void Close()
    {
        Audio.Play("event:/ui/main/button_back");
        // Consuming the presses keeps the closing press from also acting on the parent once it is
        // focused again.
        Input.MenuCancel.ConsumePress();
        Input.ESC.ConsumePress();
        Input.Pause.ConsumePress();
        _onClose(Collect());
        _menu.RemoveSelf();
        _parent.Visible = true;

        // Focus is handed back at the end of the frame.
        Engine.Scene.OnEndOfFrame += new Action(() => _parent.Focused = true);
    }

    // Excluded nodes, folded whenever a whole subtree (or group) is off.
    private string[] Collect()
    {
        var result = new List<string>(_unknown);
        foreach (MapPoolNode node in MapPools.Tree)
            if (!Locked(node))
                Collect(node, result);
        return MapPools.Normalize(result);
    }

    // true if the whole subtree is off; partial adds its own excluded leaves.
    private bool Collect(MapPoolNode node, List<string> result)
    {
        if (_off.Contains(node.Path))
        {
            result.Add(node.Path);
            return true;
        }
        if (node.IsMap)
            return false;

        var subtree = new List<string>();
        bool whole = true;
        foreach (MapPoolNode child in node.Children)
            whole &= Collect(child, subtree);

        // For example, a group whose two maps are both off folds to the group path alone instead
        // of listing both maps.
        if (whole)
            result.Add(node.Path);
        else
            result.AddRange(subtree);
        return whole;
    }

    private static IEnumerable<MapPoolNode> AllNodes(IEnumerable<MapPoolNode> nodes) =>
        nodes.SelectMany(n => new[] { n }.Concat(AllNodes(n.Children)));

    private sealed record SectionEntry(SubMenu Menu, string Label, List<MapPoolNode> Maps, MapPoolNode Set);
}
