using System.IO;

/// <summary>
/// The bounds every GameSettings must lie within (GameSettings.ValidateAgainstSettingsConstantsAndRefresh),
/// and the size limits of maps. Bounds are inclusive.
/// </summary>
public static class SettingsConstants {

	/// <summary>
	/// A map's tiles may lie at most MAX_MAP_SIZE * 2 out on either axis, and no higher than
	/// MAX_MAP_HEIGHT.
	/// </summary>
	public const int MIN_MAP_SIZE = 1;
	public const int MAX_MAP_SIZE = 20;
	public const int MAX_MAP_HEIGHT = 10;

	public const int MIN_POINTS_TO_WIN = 1;
	public const int MAX_POINTS_TO_WIN = 100;

	/// <summary>
	/// MAX_PLAYERS * 32 spell ids and as many effect ids are available in a battle.
	/// </summary>
	public const int MIN_PLAYERS = 2;
	public const int MAX_PLAYERS = 8;

	/// <summary>
	/// One TeamUtility.TeamType per team.
	/// </summary>
	public const int MIN_TEAMS = 2;
	public const int MAX_TEAMS = 4;

	public const int MIN_UNITS_PER_PLAYER = 1;
	public const int MAX_UNITS_PER_PLAYER = 6;

	public const float MIN_HEALTH_DRAIN_MULTIPLIER = 0f;
	public const float MAX_HEALTH_DRAIN_MULTIPLIER = 10f;
	public const float MIN_DAMAGE_HEALING_MULTIPLIER = 0f;
	public const float MAX_DAMAGE_HEALING_MULTIPLIER = 10f;
	public const float MIN_FRIENDLY_FIRE_MULTIPLIER = 0f;
	public const float MAX_FRIENDLY_FIRE_MULTIPLIER = 10f;
	public const float MIN_FRIENDLY_FIRE_PENALTY_MULTIPLIER = 0f;
	public const float MAX_FRIENDLY_FIRE_PENALTY_MULTIPLIER = 10f;
	public const float MIN_FLANKING_MULTIPLIER = 0f;
	public const float MAX_FLANKING_MULTIPLIER = 10f;
	public const float MIN_IDLE_TURN_HIT_MULTIPLIER = 0f;
	public const float MAX_IDLE_TURN_HIT_MULTIPLIER = 10f;
	public const float MIN_DRAIN_GROWTH_MULTIPLIER = 0f;
	public const float MAX_DRAIN_GROWTH_MULTIPLIER = 10f;

	/// <summary>
	/// Degrees: the arc behind a unit from which hits count as flanking.
	/// </summary>
	public const int MIN_FLANKING_ARC = 0;
	public const int MAX_FLANKING_ARC = 360;

	public const int MIN_VISION_RADIUS = 0;
	public const int MAX_VISION_RADIUS = 20;
	public const int MIN_VISION_OFFSET = 0;
	public const int MAX_VISION_OFFSET = 20;
	public const int MIN_GHOST_VISION_RADIUS = 0;
	public const int MAX_GHOST_VISION_RADIUS = 20;
}

public static class DirectoryConstants {

	/// <summary>
	/// The maps packaged with the game.
	/// </summary>
	public static readonly string MAP_DIRECTORY = Path.Combine(UnityEngine.Application.streamingAssetsPath, "Maps");
}
