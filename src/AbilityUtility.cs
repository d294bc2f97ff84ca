using System;
using System.Collections.Generic;
using MoonSharp.Interpreter;

public class AbilityUtility {

	/// <summary>
	/// Checks height change from startPos to endPos against the jump and fall limits.
	/// </summary>
	protected static bool TileHeightOkay(BattleSerializable bs, HexCoordinates startPos, HexCoordinates endPos, int jump, int fall) {
		return bs.TileHeightOkay(startPos, endPos, jump, fall);
	}

	public enum DamageOriginType {
		ABILITY, PASSIVE, EFFECT, MISCELLANEOUS, ATTACK, PURE
	}

	/// <summary>
	/// Tiles along one direction up to distance, keeping only those whose height from the start
	/// tile passes the jump and fall check; failing tiles are skipped, and later tiles are still
	/// checked.
	/// </summary>
	public static List<HexCoordinates> GetHexLine(BattleSerializable bs, HexCoordinates startTile, DirectionUtility.sideHexagonDirections castDirection, int jump, int fall, int distance) {
		var lineTiles = HexCoordinates.GetHexLine(startTile, castDirection, distance);
		var validTiles = new List<HexCoordinates>();
		foreach (var lineTile in lineTiles) {
			if (TileHeightOkay(bs, startTile, lineTile, jump, fall)) {
				validTiles.Add(lineTile);
			}
		}
		return validTiles;
	}

	// Returns tiles within an arc AND range AND a height check, starting with the
	// productTarget tile, until the entire arc is reached. The height data of the
	// entire arc is used
	public static List<HexCoordinates> GetAoeCoords(BattleSerializable bs, HexCoordinates startTile, int arc, int radius, DirectionUtility.sideHexagonDirections castDirection, int jump, int fall) {
		return GetAoeCoords(bs, startTile, arc, radius, castDirection, jump, fall, true);
	}

	public static List<HexCoordinates> GetAoeCoords(BattleSerializable bs, HexCoordinates startTile, int arc, int radius, DirectionUtility.sideHexagonDirections castDirection, int jump, int fall, bool useHexgrid) {
		// The arc is centred on castDirection, so the sweep starts half the arc counter to it;
		// e.g. arc 120 starts 60 degrees back.
		DirectionUtility.sideHexagonDirections startDirection = DirectionUtility.GetHexagonDirectionFromRotation((int)castDirection - (arc / 2));
		DirectionUtility.sideHexagonDirections curDirection = startDirection;
		HexCoordinates curStartTile = startTile; // In order to be symmetrical with a singular arc, add 1 to the arc value, and remove the starting position
		List<HexCoordinates> cc = new List<HexCoordinates>();
		// Ring r holds r+1 tiles per 60-degree step, so an arc of 120 at radius 2 gives 1+2 then
		// 1+4 tiles.
		for (int r = 0; r < radius; r++) { // increase the range in concentric circles
			curDirection = DirectionUtility.GetHexagonDirectionFromRotation((int)startDirection + 120); // 120 degrees because an increase in direction is 60 degrees, and the entire arc would be 3*60
			curStartTile = HexCoordinates.GetNeighborCoords(curStartTile, startDirection);
			HexCoordinates curCoords = curStartTile;
			// Height is always measured from the original start tile, not from the previous ring;
			// with useHexgrid false, every tile is taken.
			if (!useHexgrid || TileHeightOkay(bs, startTile, curCoords, jump, fall)) cc.Add(curCoords);
			// Arcs below 60 add only the first tile of each ring; integer division drops any part
			// of 60.
			for (int a = 0; a < arc / 60; a++) { // arc size increases with each concentric ring
				for (int dirCount = 0; dirCount <= r; dirCount++) { // the directional line
					curCoords = HexCoordinates.GetNeighborCoords(curCoords, curDirection);
					// Contains keeps a tile from being added twice when sweeps reach it again.
					if ((!useHexgrid || TileHeightOkay(bs, startTile, curCoords, jump, fall)) && !cc.Contains(curCoords)) cc.Add(curCoords);
				}
				curDirection = DirectionUtility.GetHexagonDirectionFromRotation((int)curDirection + 60); // only increase by 60 degrees to get a smooth arc
			}
		}
		return cc;
	}

	// DO NOT RE-SORT; REORDER; REMOVE; OR INSERT INTO THIS MIDDLE

	public enum AbilityEnum {
		/// <summary>
		/// Values may be stored as their ordinal, so only appending at the end keeps saved data and
		/// scripts matching.
		/// </summary>
		ATTACK, FEARLESSCLEAVE, RUSH, SLAM, RIP, LEAP, KIDNEYKICK,
		DOUBLEEDGE, BLINKSTRIKE, POISON, SWAP, RIPOSTE, CHOKINGCLOUD,
		THRUST, FLOURISH, DISENGAGE, SKIRMISHERATTACK, ROLL, JAVELIN,
		THROATSTRIKE, BOW, HEAVYSHOT, SMOKEBOMB, FIREBALL, METEOR,
		TELEPORT, DEFEND, PRISMRAY, GREATERHEAL, NOULTIMATE, WHIRLWIND,
		HOOKSHOT, REFLECT, ABSORB, CRUSH, RIFT, FOCUS, ATTRACT, PYROCLASM,
		WHIP, ELEPHANTGUN, BEARTRAP, HOLYWATER, PHOTON, FLASH, SUPERNOVA,
		SLEET, MIRAGE, CONTINUITY, CHAINLIGHTNING, ETHERWARP, LIGHTNINGROD,
		CLOUDKILL, SPLINTERINGDAGGER, BETRAYAL, CARESS, RAZORSEDGE, ECHOSABRE,
		FORCESTAFF, DAGON, HANDOFMIDAS
	}

	public enum PassiveEnum {
		/// <summary>
		/// Append only; the position of each entry is its stored value.
		/// </summary>
		BERSERKERPASSIVE, BRAWLERPASSIVE, ASSASSINPASSIVE, TRICKSTERPASSIVE,
		DUELISTPASSIVE, SKIRMISHERPASSIVE, ARCHERPASSIVE, REDMAGEPASSIVE,
		WHITEMAGEPASSIVE, FIGHTERPASSIVE, MAGEPASSIVE, RANGERPASSIVE,
		ROGUEPASSIVE, MALEPASSIVE, FEMALEPASSIVE, FORBIDDENPASSIVE,
		TITANPASSIVE, EXPLORERPASSIVE, TIMEWALKERPASSIVE, SILVERMAGEPASSIVE,
		COURTESANPASSIVE, SPATULAMANCERPASSIVE
	}

	// End DO NOT RE-SORT; REORDER; REMOVE; OR INSERT INTO THIS MIDDLE
}
