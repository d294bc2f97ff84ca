/// <summary>
/// Output for a battle: debug text, event text and BattleSerializable state snapshots.
/// </summary>
public interface IBattleLog
{
	void Debug(string message);

	void Event(string message);

	void SaveState(BattleSerializable state);
}
