/*
 * Catalogues ten track scenes and twenty tracks, one normal and one mirrored per scene. It builds
 * lookups by track code and by unlock SKU, and works out which tracks remain locked by comparing
 * the catalogue with GameDb's unlocked items. Each TrackInfo constructor reads Scenes while Tracks
 * is still initializing. Static initializers run in textual order, so Scenes must stay above
 * AllTracks and the derived tables must stay below it.
 */
using System;
using System.Collections.Generic;
using LinqUtils;
using UnityEngine;
using CodeStage.AntiCheat.ObscuredTypes;

public static class Tracks
{
	/// <summary>
	/// A scene's array position is the index TrackInfo uses to pick that scene and to price it, so
	/// reordering changes which scene and price each track gets.
	/// </summary>
	public static TrackSceneInfo[] Scenes =
	{
		new TrackSceneInfo("hi02", "Highlands2Scene", "highlands_2", "Glenfennig", "Scotland", 7),
		new TrackSceneInfo("de01", "DesertScene", "desert_1", "Coyote Springs", "Nevada, USA"),
		new TrackSceneInfo("lk01", "LakesideScene", "lakeside_1", "Burns Lake", "Canada"),
		new TrackSceneInfo("tr02", "Tropical2Scene", "tropical_2", "Hog Island", "Grenada"),
		new TrackSceneInfo("hi01", "HighlandsScene", "highlands_1", "Fort William", "Scotland"),
		new TrackSceneInfo("al01", "AlpineScene", "alpine_1", "Avoriaz", "France"),
		new TrackSceneInfo("lk02", "Lakeside2Scene", "lakeside_2", "Whaletown", "Canada"),
		new TrackSceneInfo("tr01", "TropicalScene", "tropical_1", "Tortuga", "Cayman Islands"),
		new TrackSceneInfo("al02", "Alpine2Scene", "alpine_2", "Grindelwald", "Switzerland"),
		new TrackSceneInfo("de02", "Desert2Scene", "desert_2", "Saddlebrooke", "Arizona, USA")
	};

	/// <summary>
	/// GetNextTrackUnlockableWithCoins walks tracks in this order. The first two entries start
	/// unlocked, so they have no SKU and a price of 0.
	/// </summary>
	public static TrackInfo[] AllTracks = new TrackInfo[]
	{
		new TrackInfo(0, false, true, false),
		new TrackInfo(1, false, true, false),
		new TrackInfo(2, false, false, true),
		new TrackInfo(3, false, false, true),
		new TrackInfo(0, true, false, true),
		new TrackInfo(4, false, false, true),
		new TrackInfo(1, true, false, true),
		new TrackInfo(2, true, false, true),
		new TrackInfo(5, false, false, true),
		new TrackInfo(3, true, false, true),
		new TrackInfo(6, false, false, true),
		new TrackInfo(4, true, false, true),
		new TrackInfo(7, false, false, true),
		new TrackInfo(5, true, false, true),
		new TrackInfo(6, true, false, true),
		new TrackInfo(8, false, false, true),
		new TrackInfo(7, true, false, true),
		new TrackInfo(8, true, false, true),
		new TrackInfo(9, false, false, true),
		new TrackInfo(9, true, false, true)
	};

	/// <summary>
	/// Keying normal tracks as 0 and mirrored ones as 1 puts every normal track before any mirrored
	/// one.
	/// </summary>
	public static IList<TrackInfo> AllTracksInPickerOrder =
		AllTracks.OrderBy(t => t.IsMirrorMode ? 1 : 0).ToList();

	// Prices start at 6500 for scene index 0, then go up by a factor of 1.22 for each subsequent scene,
	// rounded to the nearest 100, i.e. 6500, 7900, 9700 etc
	public const float PriceFloor = 6500f;
	public const float PriceExp = 1.22f;

	/// <summary>
	/// ToDictionary throws on a repeated TrackCode, which fails type initialization.
	/// </summary>
	private static Dictionary<TrackCode, TrackInfo> tracksByCode = AllTracks.ToDictionary(x => x.TrackCode, x => x);

	/// <summary>
	/// Only the two starting-unlocked tracks lack a SKU, and all the others pass
	/// unlocksInCareerMode true, so this holds eighteen tracks.
	/// </summary>
	public static readonly TrackInfo[] TracksUnlockableInCareerOrGlobalMode = AllTracks
		.Where(x => x.UnlockableItemSkuOrNull != null && x.UnlocksInCareerMode).ToArray();

	public static readonly Dictionary<string, TrackInfo> AllUnlockableTracksBySku = AllTracks
		.Where(x => x.UnlockableItemSkuOrNull != null).ToDictionary(x => x.UnlockableItemSkuOrNull, x => x);

	/// <summary>
	/// Runs after the field initializers. The result is discarded because only ToDictionary's
	/// exception on a repeated key matters.
	/// </summary>
	static Tracks()
	{
		// Ensures every scene has a distinct SKU part
		Scenes.ToDictionary(x => x.SkuPart, x => x);
	}

	public static TrackInfo Find(TrackCode trackCode, bool assertExists)
	{
		TrackInfo result;
		if (tracksByCode.TryGetValue(trackCode, out result))
			return result;
		if (assertExists)
			throw new ArgumentException("Unknown track: " + trackCode);
		return null;
	}

	public static TrackInfo Find(string trackCodeString, bool assertExists)
	{
		// IsDefined matches exact, case-sensitive member names, so numeric text such as "3" is
		// rejected even though Enum.Parse would take it. The null check guards IsDefined, which
		// throws on null.
		if (trackCodeString != null && Enum.IsDefined(typeof(TrackCode), trackCodeString))
		{
			TrackCode trackCode = (TrackCode)Enum.Parse(typeof(TrackCode), trackCodeString);
			return Find(trackCode, assertExists);
		}
		if (assertExists)
			throw new ArgumentException("Unknown track code (no such enum value): " + (trackCodeString ?? "(null)"));
		return null;
	}

	public static TrackInfo FindBySku(string unlockableTrackSku, bool assertExists)
	{
		TrackInfo result;
		if (AllUnlockableTracksBySku.TryGetValue(unlockableTrackSku, out result))
			return result;
		if (assertExists)
			throw new ArgumentException("Unknown track SKU (no such value): " + (unlockableTrackSku ?? "(null)"));
		return null;
	}

	public static TrackInfo[] FindAll(params TrackCode[] trackCodes)
	{
		// Each code is looked up with assertExists true, so one unknown code throws instead of
		// leaving a null entry.
		return trackCodes.Select(x => Find(x, true)).ToArray();
	}

	// Result is null if no more to unlock
	public static TrackInfo GetNextTrackUnlockableWithCoins()
	{
		var unlockedTracksBySku = GameDb.Instance.GetUnlockedItems(UnlockedItem.SkuPrefix.Track)
			.ToDictionary(x => x.ItemSku, x => x);
		// Returns the second still-locked track in AllTracks order, the only one if just one
		// remains, or null if none remain. On a fresh install the locked tracks begin with
		// AllTracks[2] (lk01) and AllTracks[3] (tr02), so tr02 is returned.
		return AllTracks
			.Where(track => track.UnlockableItemSkuOrNull != null && !unlockedTracksBySku.ContainsKey(track.UnlockableItemSkuOrNull))
			.Take(2)
			.Reverse()
			.FirstOrDefault();
	}

	// Returns the unlockable tracks that haven't been unlocked yet
	public static IList<TrackInfo> GetRemainingUnlockableTracks()
	{
		var alreadyUnlockedTracksBySku = GameDb.Instance.GetUnlockedItems(UnlockedItem.SkuPrefix.Track)
			.ToDictionary(x => x.ItemSku, x => x);
		return AllUnlockableTracksBySku.Values
			.Where(trackInfo => !alreadyUnlockedTracksBySku.ContainsKey(trackInfo.UnlockableItemSkuOrNull))
			.ToList();
	}

	public static Dictionary<string, TrackInfo> GetKnownUnlockedTracksBySku()
	{
		// Drops unlocked SKUs that are absent from the catalogue, so the indexer below can't
		// throw.
		return GameDb.Instance.GetUnlockedItems(UnlockedItem.SkuPrefix.Track)
			.Where(x => AllUnlockableTracksBySku.ContainsKey(x.ItemSku))
			.ToDictionary(x => x.ItemSku, x => AllUnlockableTracksBySku[x.ItemSku]);
	}
}

public class TrackSceneInfo
{
	public TrackSceneInfo(string skuPart, string sceneAssetName, string sceneCode, string displayNameLine1, string displayNameLine2, int? excludeBeyondCareerLeagueZeroBased = null)
	{
		// With at most four characters here, a track SKU is at most "t-" + 4 + "-m" = 8
		// characters.
		if (skuPart.Length > 4)
			throw new ArgumentException("SKU part is too long. Max length is 4. Value: " + skuPart);

		this.SkuPart = skuPart;
		this.SceneAssetName = sceneAssetName;
		this.DisplayNameLine1 = displayNameLine1;
		this.DisplayNameLine2 = displayNameLine2;
		this.ExcludeBeyondCareerLeagueZeroBased = excludeBeyondCareerLeagueZeroBased;
		this.SceneCode = sceneCode;
	}

	public string SkuPart { get; private set; }
	public string SceneAssetName { get; private set; }
	public string DisplayNameLine1 { get; private set; }
	public string DisplayNameLine2 { get; private set; }
	public int? ExcludeBeyondCareerLeagueZeroBased { get; private set; }
	public string SceneCode { get; private set; }
}

public class TrackInfo
{
	public TrackInfo(int sceneIndexZeroBased, bool mirrorMode = false, bool startsUnlocked = false, bool unlocksInCareerMode = true)
	{
		if (startsUnlocked && unlocksInCareerMode)
			throw new ArgumentException("Tracks that start unlocked can't also be unlocked in career mode");

		this.SceneInfo = Tracks.Scenes[sceneIndexZeroBased];

		// For example, desert_1 mirrored parses "desert_1_m", and Enum.Parse throws unless that
		// name is a TrackCode member.
		var codeStr = this.SceneInfo.SceneCode + (mirrorMode ? "_m" : string.Empty);
		this.TrackCode = (TrackCode)Enum.Parse(typeof(TrackCode), codeStr);
		this.IsMirrorMode = mirrorMode;
		this.UnlocksInCareerMode = unlocksInCareerMode;

		// Calculating unlock price from scene index
		bool isStartedUnlocked = startsUnlocked;
		// Uses only the scene index, so mirrored and normal tracks cost the same. Scene 9: 6500 ×
		// 1.22^9 ≈ 38918, /100 rounds to 389, giving 38900.
		this.UnlockPriceCoins = isStartedUnlocked ? 0 :
			100 * Mathf.RoundToInt(Tracks.PriceFloor *
				Mathf.Pow(Tracks.PriceExp, sceneIndexZeroBased) / 100f);

		// The "t-" literal must stay equal to UnlockedItem.SkuPrefix.Track, the prefix the
		// unlocked-item queries in Tracks pass to GameDb.
		this.UnlockableItemSkuOrNull = isStartedUnlocked ? null :
			"t-" + this.SceneInfo.SkuPart + (mirrorMode ? "-m" : string.Empty);
	}

	public TrackCode TrackCode { get; private set; }
	public TrackSceneInfo SceneInfo { get; private set; }
	public string UnlockableItemSkuOrNull { get; private set; }
	public ObscuredInt UnlockPriceCoins { get; private set; }
	public bool IsMirrorMode { get; private set; }
	public bool UnlocksInCareerMode { get; private set; }
}
