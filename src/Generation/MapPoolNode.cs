using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.CelesteRanked.Generation;

// A tree of maps to pick from, leaves are maps
public sealed class MapPoolNode(string path, string label)
{
    public string Path { get; } = path;
    public string Label { get; } = label;
    public List<MapPoolNode> Children { get; } = new();
    /// <summary>
    /// A node with no children counts as a map.
    /// </summary>
    public bool IsMap => Children.Count == 0;

    // every map at or below this node
    public IEnumerable<MapPoolNode> Maps() =>
        IsMap ? new[] { this } : Children.SelectMany(c => c.Maps());
}
