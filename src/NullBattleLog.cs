/// <summary>
/// An IBattleLog that ignores all reports.
/// </summary>
public class NullBattleLog : IBattleLog {
	/// <summary>
	/// Every call is discarded, so passing this log turns battle logging off.
	/// </summary>
	public void Debug(string message) {}
	public void Event(string message) {}
	public void SaveState(BattleSerializable state) {}
}
