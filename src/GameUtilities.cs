using System;
using System.IO;

/// <summary>
/// What a highlighted tile means. Scripts see the numbers (Lua table Tile).
/// </summary>
public static class TileIndicatorUtility {

	public enum tileIndicatorType {
		MOVE,          // a tile actually stepped on
		PLAYER_BLOCK,  // where a unit blocked the step
		AUXILLIARY,    // the rest of the line past the stop
		ERROR_HEIGHT,  // a step refused by the jump or fall check
		AOE            // an area marker
	}
}

namespace TeamUtility {

	/// <summary>
	/// One member per team, up to SettingsConstants.MAX_TEAMS; team number n is (TeamType)n.
	/// </summary>
	public enum TeamType {
		RED,
		BLUE,
		GREEN,
		YELLOW
	}
}

public static class JobUtility {

	/// <summary>
	/// The jobs of the base content. Names are upper case, as script keys are; jobs added by scripts
	/// are numbered from RulesContent.FIRST_NEW_ID.
	/// </summary>
	public enum JobEnum {
		SKIRMISHER,
		ARCHER,
		MAGE,
		PRIEST
	}
}

public static class GenderUtility {

	public enum GenderEnum {
		MALE,
		FEMALE
	}
}

public static class BattleConstants {

	/// <summary>
	/// The kinds of step kept in the battle's past events.
	/// </summary>
	public enum BATTLE_EVENTS {
		DEPLOY,
		UNIT_ACTION,
		CLEAR_PREMOVE,
		UNIT_ACTION_ACTIVATION
	}
}

/// <summary>
/// Thrown when settings or a map fail to load or validate.
/// </summary>
public class SettingLoadException : Exception {

	public SettingLoadException(string message) : base(message) {
	}
}

/// <summary>
/// A reference to a sprite: the file and the index of the sprite in it. The default is empty.
/// </summary>
[Serializable]
public struct SpriteRef {

	public string file;
	public int index;

	public SpriteRef(string file, int index) {
		this.file = file;
		this.index = index;
	}
}

/// <summary>
/// A channel in progress: Item1 counts the casts since it began (1 on the first), Item2 is the move
/// it began with.
/// </summary>
[Serializable]
public class intMoveTuple {

	public int Item1;
	public Move Item2;

	public intMoveTuple() {
	}

	public intMoveTuple(int item1, Move item2) {
		Item1 = item1;
		Item2 = item2;
	}
}

public static class Utility {

	/// <summary>
	/// Deletes a folder with everything in it, read-only files included.
	/// </summary>
	public static void DeleteDirectory(string path) {
		foreach (string file in Directory.GetFiles(path)) {
			File.SetAttributes(file, FileAttributes.Normal);
			File.Delete(file);
		}
		foreach (string directory in Directory.GetDirectories(path))
			DeleteDirectory(directory);
		Directory.Delete(path, false);
	}
}
