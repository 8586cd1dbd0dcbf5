using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.CelesteRanked.Net;

namespace Celeste.Mod.CelesteRanked.Generation;

/// <summary>
/// Which maps a pool version draws rooms from: every installed map with room configs, vanilla
/// first. Pool 1000+n is pool n with only the vanilla maps.
/// </summary>
public static class RandoPool
{
    private const int VanillaOnly = 1000;

    public static bool IsVanilla(int poolVersion) => poolVersion >= VanillaOnly;

    public static string[] SidsFor(int poolVersion)
    {
        RankedMapGenerator.LoadConfigs();
        List<string> sids = RandoLogic.ConfigSids();
        var vanilla = MapNames.VanillaChapterSids.Where(sids.Contains);
        return (IsVanilla(poolVersion) ? vanilla : vanilla.Concat(sids.Where(s => !s.StartsWith("Celeste/")).OrderBy(s => s, StringComparer.Ordinal))).ToArray();
    }

    /// <summary>True when the path or one of its ancestors ("a" for "a/b") is excluded.</summary>
    public static bool IsExcluded(string path, IReadOnlyCollection<string> excluded) =>
        excluded.Any(e => path == e || path.StartsWith(e + "/", StringComparison.Ordinal));
}

/// <summary>The map pool as the player picks from it: a tree of map sets, groups and maps.</summary>
public static class MapPools
{
    private static string[] _mine = Array.Empty<string>();

    /// <summary>The player's own queue exclusions, as last saved or sent by the server.</summary>
    public static IEnumerable<string> Mine => _mine;

    /// <summary>Keeps a pool the player saved, which the server sends back in the next "connected".</summary>
    public static void Save(string[] excluded) => CelesteRankedModule.Client.SendSetMapPool(_mine = excluded);

    public static void OnConnected(S2C_ConnectedPayload p) => _mine = p.MapPoolExclusions ?? Array.Empty<string>();

    /// <summary>
    /// Roots are the first part of the SIDs ("Celeste"), groups the parts between, leaves the maps;
    /// node paths are SID prefixes, so exclusions fold onto any of them.
    /// </summary>
    public static IEnumerable<MapPoolNode> Tree
    {
        get
        {
            var roots = new List<MapPoolNode>();
            var nodes = new Dictionary<string, MapPoolNode>();
            foreach (string sid in RandoPool.SidsFor(GenerationVersions.Current.Pool))
            {
                string[] parts = sid.Split('/');
                List<MapPoolNode> siblings = roots;
                for (int i = 1; i <= parts.Length; i++)
                {
                    string path = string.Join("/", parts, 0, i);
                    if (!nodes.TryGetValue(path, out MapPoolNode node))
                    {
                        nodes[path] = node = new MapPoolNode(path, i == parts.Length ? MapNames.MapName(sid) : parts[i - 1]);
                        siblings.Add(node);
                    }
                    siblings = node.Children;
                }
            }
            return roots;
        }
    }

    /// <summary>Sorted, each path once, and none below another excluded path.</summary>
    public static string[] Normalize(List<string> excluded) =>
        excluded.Distinct().Where(p => !RandoPool.IsExcluded(p, excluded.Where(e => e != p).ToList()))
            .OrderBy(p => p, StringComparer.Ordinal).ToArray();

    public static (int enabled, int total) CountEnabled(IEnumerable<string> excluded)
    {
        var off = excluded.ToList();
        var maps = Tree.SelectMany(n => n.Maps()).ToList();
        return (maps.Count(m => !RandoPool.IsExcluded(m.Path, off)), maps.Count);
    }

    public static IEnumerable<string> WithoutVanilla(IEnumerable<string> excluded) =>
        excluded.Where(p => p != "Celeste" && !p.StartsWith("Celeste/", StringComparison.Ordinal));
}
