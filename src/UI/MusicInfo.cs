using System.Collections.Generic;
using System.Text.RegularExpressions;
using Celeste;
using Celeste.Mod.CelesteRanked.Generation;
using Celeste.Mod.CelesteRanked.Match;

namespace Celeste.Mod.CelesteRanked.UI;

// Describes the room's music as one line: the track's title and artist, when known,
// plus the map the track comes from. Vanilla remixes are titled after their chapter
// and credit the remixer; vanilla chapter tracks use the A-side titles.
internal static class MusicInfo
{
	/// <summary>
	/// The session's music event comes first, and what is currently playing is only a fallback.
	/// </summary>
	public static string Describe(Level level)
	{
		string music = level.Session.Audio.Music.Event;
		if (string.IsNullOrEmpty(music))
		{
			music = Audio.CurrentMusic;
		}
		if (string.IsNullOrEmpty(music))
		{
			return "No music is playing";
		}
		System.Text.RegularExpressions.Match remix = VanillaRemix.Match(music);
		// The two digits pick the chapter, so "remix/03_" gives 3. A number outside the vanilla
		// SID table falls through to the chapter check.
		if (remix != null && remix.Success && int.TryParse(remix.Groups[1].Value, out int number)
			&& ChapterSid(number.ToString()) is string sid)
		{
			(string remixTitle, string remixer) = Remix(sid, number);
			return Line(remixTitle, remixer, MapNames.MapName(sid));
		}
		System.Text.RegularExpressions.Match vanilla = VanillaChapter.Match(music);
		// The lvl number picks the chapter, so "lvl5/" gives 5. A track missing from ASideTitles
		// gets a null title, and only its map is named.
		if (vanilla != null && vanilla.Success && ChapterSid(vanilla.Groups[1].Value) is string chapterSid)
		{
			return Line(ASideTitles.GetValueOrDefault(music), "Lena Raine", MapNames.MapName(chapterSid));
		}
		// Not a chapter's track: only the map it comes from is named
		return Line(null, null, MapUsing(music) ?? MapNames.MapName(level.Session.Area.SID));
	}

	// Name of the first map that uses the given music, or null if none does
	private static string MapUsing(string music)
	{
		// Null results are cached too, so a track no map uses is scanned only once.
		if (MapUsingCache.TryGetValue(music, out string cached))
		{
			return cached;
		}
		string result = null;
		foreach (AreaData area in AreaData.Areas)
		{
			string sid = area?.SID;
			// Maps whose SID starts with "ranked/" or "CelesteRanked/" never count as a track's
			// source.
			if (sid != null && !sid.StartsWith("ranked/") && !sid.StartsWith("CelesteRanked/")
				&& System.Array.Exists(area.Mode ?? System.Array.Empty<ModeProperties>(), mode => Uses(mode, music)))
			{
				result = MapNames.MapName(sid);
				break;
			}
		}
		MapUsingCache[music] = result;
		return result;
	}

	private static bool Uses(ModeProperties mode, string music)
	{
		if (mode == null)
		{
			return false;
		}
		// A mode uses the track if its starting audio state, a room's music or a trigger's "track"
		// attribute names it.
		return mode.AudioState?.Music?.Event == music
			|| (mode.MapData?.Levels?.Exists(room => room.Music == music
				|| (room.Triggers?.Exists(t => t.Attr("track", "") == music) ?? false)) ?? false);
	}

	private static string Line(string title, string artist, string map)
	{
		// Without a title the artist is dropped as well.
		if (title == null)
		{
			return "Music: From " + map;
		}
		return $"Music: {title}{(artist != null ? " by " + artist : "")} from {map}";
	}

	private static (string title, string artist) Remix(string sid, int chapter)
	{
		AreaData area = AreaData.Get(sid);
		if (area == null)
		{
			return (null, null);
		}
		// The chapter's name plus its remix subtitle, when the dialog has one
		string name = Dialog.Clean(area.Name) + (Dialog.Has(area.Name + "_remix") ? " " + Dialog.Clean(area.Name + "_remix") : "");
		// Remixers has no entry for chapter 8; chapter 9 takes the slot after chapter 7
		int slot = chapter <= 7 ? chapter - 1 : chapter == 9 ? 7 : -1;
		// Chapter 3 takes slot 2, and chapter 8 gets slot -1 and so no artist.
		string artist = slot >= 0 && slot < Credits.Remixers.Length ? Credits.Remixers[slot] : null;
		// Only this image credit is mapped to a name. Other "image:" entries yield no artist.
		if (artist == "image:matthewseiji")
		{
			artist = "Matthew Seiji";
		}
		return (name, artist != null && !artist.StartsWith("image:") ? artist : null);
	}

	/// <summary>
	/// Anything that isn't an index into VanillaChapterSids yields null.
	/// </summary>
	private static string ChapterSid(string number)
		=> int.TryParse(number, out int n) && n >= 0 && n < MapNames.VanillaChapterSids.Length
			? MapNames.VanillaChapterSids[n] : null;

	private static readonly Dictionary<string, string> ASideTitles = new()
	{
		{ "event:/music/lvl0/intro", "Prologue" },
		{ "event:/music/lvl1/main", "First Steps" },
		{ "event:/music/lvl2/beginning", "Resurrections" },
		{ "event:/music/lvl2/awake", "Awake" },
		{ "event:/music/lvl3/explore", "Checking In" },
		{ "event:/music/lvl3/oshiro_theme", "Spirit of Hospitality" },
		{ "event:/music/lvl3/oshiro_chase", "Spirit of Hospitality" },
		{ "event:/music/lvl4/main", "Golden" },
		{ "event:/music/lvl5/normal", "Mirror Temple" },
		{ "event:/music/lvl5/middle_temple", "Mirror Magic" },
		{ "event:/music/lvl6/main", "Reflection" },
		{ "event:/music/lvl6/badeline_fight", "Confronting Myself" },
		{ "event:/music/lvl6/secret_room", "Little Goth" },
		{ "event:/music/lvl7/main", "Reach for the Summit" },
		{ "event:/music/lvl9/main", "Scattered and Lost" }
	};

	private static readonly System.Text.RegularExpressions.Regex VanillaChapter = new(@"^event:/(?:new_content/)?music/lvl(\d+)/");
	private static readonly System.Text.RegularExpressions.Regex VanillaRemix = new(@"^event:/music/remix/(\d\d)_");

	// Computed once per track
	private static readonly Dictionary<string, string> MapUsingCache = new();
}
