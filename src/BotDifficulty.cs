/// <summary>
/// Three bot difficulty levels, declared as EASY, NORMAL, HARD, so their underlying values are 0, 1
/// and 2.
/// </summary>
public enum BotDifficulty
{
	EASY,
	NORMAL,
	HARD
}
