using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Celeste.Mod.CelesteRanked.Interop;
using Celeste.Mod.CelesteRanked.Lobby;
using Celeste.Mod.CelesteRanked.Mods;
using Celeste.Mod.CelesteRanked.Net;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteRanked.UI;

/// <summary>
/// Lobby "ADD MAPS" list picker. Left column: the search box and a summary of the chosen maps.
/// Right column: every map that can be played (loaded or mod-installed -- an unloaded mod
/// needs a restart), grouped by level set; typing filters the list by the search words.
/// </summary>
public class OuiLobbyCustomMapBrowser : Oui
{
    /// <summary>Left column header / side panel x.</summary>
    private const float LeftColumnX = 518.4f;

    /// <summary>Right column header + menu x (the menu centers itself on this).</summary>
    private const float RightColumnX = 1305.6f;

    /// <summary>
    /// Static, so one fetch serves every browser instance.
    /// </summary>
    private static HashSet<string>? _helperMods;

    private static bool _helperFetchInFlight;

    private List<Candidate> _allCandidates = new List<Candidate>();
    private readonly StringBuilder _search = new StringBuilder();
    private readonly ConcurrentQueue<char> _typed = new ConcurrentQueue<char>();
    private string _searchApplied = "";

    private TextMenu? _menu;

    /// <summary>
    /// Start fetching the helper-mod list ahead of time, so the answer is in hand by the time
    /// the map browser is opened.
    /// </summary>
    public static void PrefetchHelperMods()
    {
        // The in-flight flag stops a second concurrent fetch, and a non-null list is never
        // refetched. A fetch that yields null leaves the list null, so the next call tries again.
        if (_helperFetchInFlight || _helperMods != null)
        {
            return;
        }

        _helperFetchInFlight = true;

        // Not awaited. Until it finishes, IsHelperMap answers false and helper maps are listed.
        FetchHelperModsAsync();
    }

    private static async Task FetchHelperModsAsync()
    {
        _helperMods = await RankedConfigClient.FetchHelperModNamesAsync();

        _helperFetchInFlight = false;
    }

    /// <summary>Whether <paramref name="modName"/> is one of the fetched helper mods.</summary>
    private static bool IsHelperMap(string? modName) => modName != null && _helperMods != null && _helperMods.Contains(modName);

    /// <summary>
    /// The name of the mod that supplies a loaded map's asset, or null when no such asset or mod
    /// is found.
    /// </summary>
    private static string? ModNameForLoadedSid(string sid)
    {
        if (!Everest.Content.TryGet<AssetTypeMap>($"Maps/{sid}", out ModAsset? asset, false))
        {
            return null;
        }

        return asset?.Source?.Mod?.Name;
    }

    /// <summary>
    /// Whether a map SID sits in a collab's lobby or gym folder.
    /// </summary>
    private static bool LooksLikeCollabLobbyOrGym(string sid) =>
        sid.Contains("/0-Lobbies/", StringComparison.OrdinalIgnoreCase) ||
        sid.Contains("/0-Gyms/", StringComparison.OrdinalIgnoreCase);

    public override System.Collections.IEnumerator Enter(Oui from)
    {
        _search.Clear();
        _searchApplied = "";
        // Drop characters queued during an earlier visit so they don't land in the fresh search.
        while (_typed.TryDequeue(out _))
        {
        }

        _allCandidates = BuildCandidates();

        _menu = BuildMenu();

        Scene.Add(_menu);

        Visible = true;

        _menu.Alpha = 0f;
        _menu.Focused = false;

        TextInputField.Begin(OnCharTyped, blockGameInput: true);

        yield return OuiFade.In(_menu);
    }

    public override System.Collections.IEnumerator Leave(Oui? next)
    {
        if (_menu != null)
        {
            _menu.Focused = false;
        }

        TextInputField.End(OnCharTyped, restoreGameInput: true);

        yield return OuiFade.Out(_menu);

        Visible = false;

        _menu?.RemoveSelf();
        _menu = null;
    }

    public override void Removed(Scene scene)
    {
        // Also ends text input when the scene removes this page without going through Leave.
        TextInputField.End(OnCharTyped, restoreGameInput: true);

        base.Removed(scene);
    }

    private void OnCharTyped(char c) => _typed.Enqueue(c);

    /// <summary>
    /// Every map that can be picked: loaded ones, then the ones sitting in mod folders that
    /// are not loaded (those need a restart), grouped by level set.
    /// </summary>
    private List<Candidate> BuildCandidates()
    {
        List<Candidate> candidates = new List<Candidate>();
        // Case-insensitive, so a scanned SID differing only in case from a loaded one is not
        // listed twice.
        HashSet<string> loadedSids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (AreaData map in AreaData.Areas)
        {
            if (map == null)
            {
                continue;
            }

            // A map that names a parent is left out; only top-level maps are listed.
            if (!string.IsNullOrEmpty(map.Meta?.Parent))
            {
                continue;
            }

            // Collab lobbies and gyms are not playable maps of their own.
            if (CollabUtils2Import.IsCollabLobby(map.SID) ||
                CollabUtils2Import.IsCollabGym(map.SID))
            {
                continue;
            }

            if (IsOurOwn(map.SID))
            {
                continue;
            }

            // A loaded helper mod's maps are excluded the same way the unloaded ones are.
            if (IsHelperMap(ModNameForLoadedSid(map.SID)))
            {
                continue;
            }

            loadedSids.Add(map.SID);

            // An empty level set is grouped under "Celeste".
            string levelSet = string.IsNullOrEmpty(map.LevelSet) ? "Celeste" : map.LevelSet;
            string baseName = MapNames.OwnMapName(map.SID);

            foreach (AreaMode mode in new[] { AreaMode.Normal, AreaMode.BSide, AreaMode.CSide })
            {
                if (!map.HasMode(mode))
                {
                    continue;
                }

                // AreaMode values 0, 1 and 2 map to 'A', 'B' and 'C'; CSide gives 'A' + 2 = 'C'.
                char side = (char)('A' + (int)mode);
                string display = mode == AreaMode.Normal ? baseName : $"{baseName} {side}";

                candidates.Add(new Candidate(map.SID, side, levelSet, Dialog.CleanLevelSet(levelSet), display, false, ""));
            }
        }

        // Mod-installed maps that are not loaded right now: still selectable, they need a restart.
        candidates.AddRange(BuildUnloadedCandidates(loadedSids));

        // GroupBy keeps groups in order of first appearance and items in their original order. So
        // loaded sets come first, and unloaded maps join an existing set's group. BuildMenu relies
        // on this to emit one header per set.
        return candidates
            .GroupBy(c => c.LevelSet, StringComparer.OrdinalIgnoreCase)
            .SelectMany(g => g)
            .ToList();
    }

    /// <summary>
    /// Maps from installed mod packages that are not blacklisted and not loaded right now.
    /// </summary>
    private static List<Candidate> BuildUnloadedCandidates(HashSet<string> loadedSids)
    {
        List<Candidate> result = new List<Candidate>();

        try
        {
            // Blacklisted archives are matched case-insensitively and never scanned.
            HashSet<string> ownBlacklist = new HashSet<string>(Everest.Loader.Blacklist, StringComparer.OrdinalIgnoreCase);

            foreach (ScanInstalledMods.ScannedMap map in ScanInstalledMods.ScanMaps(ScanInstalledMods.EnumeratePackages().Where(p => !ownBlacklist.Contains(p.ArchiveName)).ToList()))
            {
                if (loadedSids.Contains(map.Sid) || IsOurOwn(map.Sid) || LooksLikeCollabLobbyOrGym(map.Sid) || IsHelperMap(map.ModName))
                {
                    continue;
                }

                // Unloaded maps are offered as the A side only and always flagged for restart.
                result.Add(new Candidate(map.Sid, 'A', map.LevelSet, map.LevelSetName, map.DisplayName, true, map.ModName));
            }
        }
        catch (Exception ex)
        {
            // On a scan failure, loaded maps and any unloaded ones gathered before the error are
            // still shown.
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Lobby] Couldn't scan unloaded maps: {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// The mod a map with <paramref name="sid"/> comes from, matched against its installed mods.
    /// </summary>
    internal static string? OwningModFor(string sid)
    {
        try
        {
            // Null when no installed mod has the map, or when the lookup throws.
            return ScanInstalledMods.Find(sid)?.ModName;
        }
        catch (Exception ex)
        {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Lobby] Couldn't resolve owner of {sid}: {ex.Message}");
        }

        return null;
    }

    private static bool IsOurOwn(string sid) => sid.StartsWith("CelesteRanked/", StringComparison.OrdinalIgnoreCase);

    private readonly record struct Candidate(string Sid, char Side, string LevelSet, string LevelSetName, string DisplayName, bool NeedsRestart, string ModName);

    private TextMenu BuildMenu()
    {
        LobbyFsm fsm = CelesteRankedModule.Lobby;

        TextMenu menu = new TextMenu { Position = new Vector2(RightColumnX, 540f) };

        menu.Add(new TextMenu.Header(Dialog.Clean("RANKED_LOBBY_BROWSE_TITLE")) { IncludeWidthInMeasurement = false });

        TextMenu.Button back = new TextMenu.Button(Dialog.Clean("RANKED_DONE")) { IncludeWidthInMeasurement = false, AlwaysCenter = true };
        back.Pressed(() =>
        {
            Audio.Play("event:/ui/main/button_back");
            Overworld.Goto<OuiLobbyCreate>();
        });
        menu.Add(back);

        // Search words and match targets are both lowercased, so matching ignores case. The raw
        // level set is searched, not its display name.
        string[] hunks = _searchApplied.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(h => h.ToLowerInvariant()).ToArray();

        string? currentSet = null;
        int shown = 0;

        foreach (Candidate candidate in _allCandidates)
        {
            // Every space-separated search word must appear in the map's ID, name or level set.
            // Empty search lists everything.
            IEnumerable<string> matchTargets = new[] { candidate.Sid, candidate.DisplayName, candidate.LevelSet }.Select(s => s.ToLowerInvariant());

            if (hunks.Length > 0 && !hunks.All(hunk => matchTargets.Any(t => t.Contains(hunk))))
            {
                continue;
            }

            if (currentSet != candidate.LevelSet)
            {
                currentSet = candidate.LevelSet;

                CenteredSubHeader header = new CenteredSubHeader(candidate.LevelSetName, true) { IncludeWidthInMeasurement = false };
                menu.Add(header);
            }

            // The pick's position in the pending list gives its number: the third pick shows as
            // "3. Name".
            int pendingIndex = fsm.PendingCustomMaps.FindIndex(m => m.Sid == candidate.Sid && m.Side == candidate.Side);
            string label = pendingIndex >= 0
                ? $"{pendingIndex + 1}. {candidate.DisplayName}"
                : candidate.DisplayName;

            // The asterisk ties to the restart note drawn under the summary.
            if (candidate.NeedsRestart)
            {
                label += " *";
            }

            TextMenu.Button button = new TextMenu.Button(label) { IncludeWidthInMeasurement = false, AlwaysCenter = true };
            button.Pressed(() => OnToggle(candidate));

            menu.Add(button);
            shown++;
        }

        if (shown == 0)
        {
            menu.Add(new CenteredSubHeader(Dialog.Clean("RANKED_LOBBY_BROWSE_NO_RESULTS"), true));
        }

        menu.OnCancel = menu.OnPause = () =>
        {
            Audio.Play("event:/ui/main/button_back");
            Overworld.Goto<OuiLobbyCreate>();
        };

        // Index 0 is the title, 1 the Done button and 2 the first level-set header, so the first
        // map is 3; with no matches the highlight starts on Done.
        menu.Selection = shown > 0 ? 3 : 1;

        return menu;
    }

    private void OnToggle(Candidate c)
    {
        LobbyFsm fsm = CelesteRankedModule.Lobby;

        int existing = fsm.PendingCustomMaps.FindIndex(m => m.Sid == c.Sid && m.Side == c.Side);

        if (existing >= 0)
        {
            Audio.Play("event:/ui/main/button_toggle_off");
            fsm.PendingCustomMaps.RemoveAt(existing);
        }
        else
        {
            Audio.Play("event:/ui/main/button_toggle_on");
            fsm.PendingCustomMaps.Add((c.Sid, c.Side));
        }

        // Any toggle, removal included, switches the lobby's map source to custom.
        fsm.PendingMapSource = "custom";

        RebuildMenu(preserveSelection: true);
    }

    public override void Update()
    {
        base.Update();

        // Input is ignored while fading or not the selected page; Enter and Leave keep the menu
        // unfocused during the fades.
        if (_menu == null || !_menu.Focused || !Selected)
        {
            return;
        }

        // Arrows and pad D-pad move the highlight while typing; enter/A confirm; Esc/B go back.
        if (RawMenuInput.MenuUpHeldWhileTyping())
        {
            _menu.MoveSelection(-1, true);
        }
        else if (RawMenuInput.MenuDownHeldWhileTyping())
        {
            _menu.MoveSelection(1, true);
        }

        if (RawMenuInput.MenuConfirmWhileTyping() && _menu.Current != null)
        {
            // Consumed so the same press isn't handled again by the menu's own input this frame.
            Input.MenuConfirm.ConsumePress();

            _menu.Current.ConfirmPressed();
            _menu.Current.OnPressed?.Invoke();
            // Return at once: the pressed action may have rebuilt the menu or left the page.
            return;
        }
        else if (RawMenuInput.MenuCancelWhileTyping())
        {
            Input.MenuCancel.ConsumePress();

            _menu.OnCancel?.Invoke();
            return;
        }

        bool changed = false;

        while (_typed.TryDequeue(out char c))
        {
            // Character 8 is backspace; on an empty search it does nothing.
            if (c == 8)
            {
                if (_search.Length > 0)
                {
                    _search.Remove(_search.Length - 1, 1);
                    changed = true;
                }
            }
            else if (!char.IsControl(c) && _search.Length < 40)
            {
                _search.Append(c);
                changed = true;
            }
        }

        // One sound and one rebuild per frame, however many characters arrived.
        if (changed)
        {
            Audio.Play("event:/ui/main/rename_entry_char");
            _searchApplied = _search.ToString();
            RebuildMenu();
        }
    }

    private void RebuildMenu(bool preserveSelection = false)
    {
        if (_menu == null)
        {
            return;
        }

        // Alpha is carried over so a rebuild mid-fade doesn't flash.
        float alpha = _menu.Alpha;
        int was = _menu.Selection;

        Scene.Remove(_menu);

        _menu = BuildMenu();
        _menu.Alpha = alpha;
        _menu.Focused = true;

        // A toggle changes labels but not the item count, so the old index still points at the
        // same entry. A search rebuild starts from the default selection instead.
        if (preserveSelection)
        {
            _menu.Selection = was;
        }

        Scene.Add(_menu);
    }

    public override void Render()
    {
        if (!Visible || _menu == null)
        {
            return;
        }

        float alpha = Math.Clamp(_menu.Alpha, 0f, 1f);

        Draw.Rect(0f, 0f, 1920f, 1080f, Color.Black * 0.55f * alpha);

        base.Render();

        DrawSearchColumn(alpha);
    }

    private void DrawSearchColumn(float alpha)
    {
        LobbyFsm fsm = CelesteRankedModule.Lobby;

        float x = LeftColumnX;
        float y = 340f;

        ActiveFont.DrawOutline(Dialog.Clean("RANKED_LOBBY_BROWSE_SEARCH"), new Vector2(x, y), new Vector2(0.5f, 0.5f), Vector2.One * 0.5f, Color.White * alpha, 2f, Color.Black * 0.6f * alpha);
        y += 60f;

        // The trailing underscore acts as a cursor; an empty search shows only "_".
        string query = _search.Length == 0 ? "_" : _search.ToString() + "_";

        // Trim from the left when the text is longer than the panel.
        float measured = ActiveFont.Measure(query).X * 0.5f;

        // Text is drawn at half scale with 40 of padding. Leading characters are dropped until the
        // box fits 900, so the cursor end stays visible.
        while (measured + 40f > 900f && query.Length > 1)
        {
            query = query[1..];
            measured = ActiveFont.Measure(query).X * 0.5f;
        }

        // The box grows with the text but stays between 500 and 900 wide.
        float boxWidth = Math.Clamp(measured + 40f, 500f, 900f);

        Draw.Rect(x - boxWidth / 2f, y - 25f, boxWidth, 50f, Color.Black * 0.6f * alpha);
        ActiveFont.DrawOutline(query, new Vector2(x, y), new Vector2(0.5f, 0.5f), Vector2.One * 0.5f, Color.White * alpha, 2f, Color.Black * 0.6f * alpha);
        y += 80f;

        ActiveFont.DrawOutline(OuiLobbyCreate.CustomSelectionSummary(fsm), new Vector2(x, y), new Vector2(0.5f, 0.5f), Vector2.One * 0.4f, Color.White * 0.75f * alpha, 1.5f, Color.Black * 0.5f * alpha);
        y += 50f;

        // Checks every candidate, not just the filtered ones, so the note stays while searching.
        if (_allCandidates.Any(c => c.NeedsRestart))
        {
            ActiveFont.DrawOutline(Dialog.Clean("RANKED_LOBBY_BROWSE_RESTART_TAG"), new Vector2(x, y), new Vector2(0.5f, 0.5f), Vector2.One * 0.34f, Color.White * 0.6f * alpha, 1.5f, Color.Black * 0.5f * alpha);
        }
    }
}
