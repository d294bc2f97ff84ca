using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The client side of one networked BattleSimulation, for the players this client controls: it
/// forwards their deployments and queued moves to the server, and keeps what the server sends by
/// the server's turn number, to be delivered into the simulation as it reaches each turn and to
/// check the simulation's own run against.
/// </summary>
public class BattleNetPeer : IBattleNetPeer
{
	private readonly BattleSimulation sim;
	private readonly HashSet<int> players;

	// the server's activation of each turn it has decided
	private readonly Dictionary<int, TurnActivation> serverActivations = new Dictionary<int, TurnActivation>();
	// the rest of the server's word, by turn: other clients' deployments, and deaths
	private readonly Dictionary<int, List<Action>> serverWords = new Dictionary<int, List<Action>>();
	// unit id -> the turn the server killed it on
	private readonly Dictionary<int, int> serverDeathTurns = new Dictionary<int, int>();

	// this client's own input, on its way to the server
	public event Action<int, HexCoordinates, DirectionUtility.sideHexagonDirections> DeploymentSent;
	public event Action<int, Move> PremoveSent;

	public int LatestServerTurn { get; private set; } = -1;

	public BattleNetPeer(BattleSimulation sim, IEnumerable<int> playerIds)
	{
		this.sim = sim;
		players = new HashSet<int>(playerIds);
		sim.netPeer = this;
		sim.UnitDeployed += (unitId, at, facing) => {
			if (Owns(unitId)) DeploymentSent?.Invoke(unitId, at, facing);
		};
		sim.PremoveChanged += unitId => {
			if (Owns(unitId)) PremoveSent?.Invoke(unitId, Move.CopyOf(sim.battleData.battleUnits[unitId].premove));
		};
	}

	private bool Owns(int unitId)
	{
		BattlePlayerSerializable player = sim.battleData.GetPlayerFromUnit(unitId);
		return player != null && players.Contains(player.playerId);
	}

	public void ReceiveDeployment(int turn, int unitId, HexCoordinates at, DirectionUtility.sideHexagonDirections facing)
	{
		if (!Owns(unitId)) Receive(turn, () => sim.DeployUnit(unitId, at, facing));
	}

	public void ReceiveDeath(int turn, int unitId)
	{
		serverDeathTurns[unitId] = turn;
		Receive(turn, () => sim.FlagServerDeath(unitId));
		// a death that comes with no activation (time damage) overrules a prediction of that turn
		// that the server's activation hasn't settled
		if (sim.localActivations.TryGetValue(turn, out TurnActivation local) && local.predicted && !local.verified) {
			sim.Rollback(turn);
		}
	}

	private void Receive(int turn, Action word)
	{
		if (!serverWords.TryGetValue(turn, out List<Action> words)) serverWords[turn] = words = new List<Action>();
		words.Add(word);
		// a turn the simulation has already reached takes the word at once
		if (turn <= sim.lastReplayedTurn) word();
	}

	public void ReceiveActivation(TurnActivation activation)
	{
		serverActivations[activation.turn] = activation;
		LatestServerTurn = Math.Max(LatestServerTurn, activation.turn);
		if (sim.localActivations.ContainsKey(activation.turn)) {
			Check(activation.turn);
		}
		// waiting on a move for the unit the server has already moved: that turn went on without
		// the server, so it is played again with its word
		else if (activation.turn <= sim.lastReplayedTurn
			&& sim.battleData.levelPhase == BattleSerializable.LevelPhaseType.CHOOSEMOVE
			&& sim.ActiveUnit.unitId == activation.unitId) {
			sim.Rollback(activation.turn);
		}
	}

	// the turn's local activation against the server's: a prediction that went otherwise is played
	// again from that turn
	private void Check(int turn)
	{
		TurnActivation local = sim.localActivations[turn];
		if (Verify(local)) {
			return;
		}
		if (local.predicted) {
			sim.Rollback(turn);
		} else {
			sim.LogDebug("turn " + turn + " took the server's activation and still ends otherwise. PROBABLY A PROBLEM");
		}
	}

	public void ReplayServerMessages(int fromTurn, int toTurn)
	{
		int rollbacks = sim.rollbackCount;
		for (int turn = fromTurn; turn <= toTurn && sim.rollbackCount == rollbacks; turn++) {
			if (serverWords.TryGetValue(turn, out List<Action> words)) words.ForEach(word => word());
			if (serverActivations.ContainsKey(turn) && sim.localActivations.ContainsKey(turn)) Check(turn);
		}
	}

	public bool ShouldAwaitServer(int turn, BattleUnitSerializable unit)
	{
		// a unit the server has killed waits for that death instead of acting
		if (unit.health > 0 && serverDeathTurns.TryGetValue(unit.unitId, out int died) && died <= turn) return true;
		return !serverActivations.ContainsKey(turn)
			&& (unit.health <= 0 || unit.premove == null || !Owns(unit.unitId));
	}

	public bool ApplyServerActivation(int turn, BattleUnitSerializable unit)
	{
		if (!serverActivations.TryGetValue(turn, out TurnActivation server) || server.unitId != unit.unitId) return false;
		unit.premove = unit.confirmedPremove = Move.CopyOf(server.premove);
		unit.isStunned = server.stunned;
		unit.health = server.healthBefore;
		return true;
	}

	// a local activation that ends as the server's is marked verified
	private bool Verify(TurnActivation local)
	{
		local.verified = serverActivations.TryGetValue(local.turn, out TurnActivation server) && server.syncSummary == local.syncSummary;
		return local.verified;
	}

	public void OnLocalActivation(TurnActivation activation)
	{
		// the server's word came first; a difference is left to its check, which can't roll back
		// in the middle of this turn
		Verify(activation);
	}

	// the peer keeps only the server's word, which the replay after a rollback delivers again
	public void OnRolledBack()
	{
	}

	// the words of the round that ended are forgotten
	public void OnRoundStarted(int firstTurn)
	{
		foreach (int turn in serverActivations.Keys.Where(turn => turn < firstTurn).ToList()) serverActivations.Remove(turn);
		foreach (int turn in serverWords.Keys.Where(turn => turn < firstTurn).ToList()) serverWords.Remove(turn);
		foreach (int unitId in serverDeathTurns.Where(death => death.Value < firstTurn).Select(death => death.Key).ToList()) serverDeathTurns.Remove(unitId);
	}
}
