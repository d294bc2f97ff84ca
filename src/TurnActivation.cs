/// <summary>
/// Records one unit's activation in a turn, including its premove, status flags and prediction
/// checks.
/// </summary>
public class TurnActivation {
	public int turn;
	public int unitId;
	public Move premove;
	public bool stunned;
	public bool ghost;
	public float healthBefore;
	public string syncSummary;

	public bool predicted;
	public bool verified;
}
