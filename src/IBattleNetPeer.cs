/// <summary>
/// Network side of a battle: it reports the latest server turn and replays server messages over a
/// turn range. It checks or applies server activations per unit, and receives local activations,
/// rollbacks and round starts.
/// </summary>
public interface IBattleNetPeer
{
	int LatestServerTurn { get; }

	void ReplayServerMessages(int fromTurn, int toTurn);

	bool ShouldAwaitServer(int turn, BattleUnitSerializable unit);

	bool ApplyServerActivation(int turn, BattleUnitSerializable unit);

	void OnLocalActivation(TurnActivation activation);

	void OnRolledBack();

	void OnRoundStarted(int firstTurn);
}
