/// <summary>
/// Holds simulation timing and life-drain values. TurnLength returns 405 when rules is null,
/// otherwise minimumTurnLength * 5 / gameSpeed, so with the default 405 a gameSpeed of 10 gives
/// 202.5.
/// </summary>
public class SimulationSettings {
	public float minimumTurnLength = 405.0f;
	public float catchupMinimumTurnLength = 405.0f;
	public float lifeDrainPerSecond;
	public float lifeDrainPerSecondIncrease;
	public float lifeDrainInitialPenalty;
	public bool captureGameLogs = false;

	public float TurnLength(GameSettings rules) {
		if (rules == null) return 405.0f;
		return minimumTurnLength * 5f / rules.gameSpeed;
	}
}
