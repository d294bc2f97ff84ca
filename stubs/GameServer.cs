// Stands in for the game's server, which is not rebuilt here: it runs in the same process, with no
// sockets, and is built into host/ (it needs the battle core; Stubs.csproj leaves it out). It
// referees with the project's own BattleSimulation of the same battle, with no peer and not as a
// networked client, so its time damage kills: every connected client's deployments and queued
// moves go into that simulation, and each deployment, turn activation and death it makes goes to
// every connected peer.
using System.Collections.Generic;

public class GameServer
{
	public readonly BattleSimulation sim;
	readonly List<BattleNetPeer> peers = new List<BattleNetPeer>();
	// unit id -> the death turn already sent
	readonly Dictionary<int, int> sentDeaths = new Dictionary<int, int>();

	public GameServer(BattleSimulation sim)
	{
		this.sim = sim;
		sim.UnitDeployed += (unitId, at, facing) => peers.ForEach(peer => peer.ReceiveDeployment(sim.battleData.turnCounter, unitId, at, facing));
		sim.TurnActivated += activation => peers.ForEach(peer => peer.ReceiveActivation(activation));
	}

	public void Connect(BattleNetPeer peer)
	{
		peers.Add(peer);
		peer.DeploymentSent += (unitId, at, facing) => sim.DeployUnit(unitId, at, facing);
		// a null move is a cancelled one
		peer.PremoveSent += (unitId, move) => { if (move == null) sim.CancelPremove(unitId, true); else sim.AddToMoveQueue(unitId, move, true); };
	}

	public void Tick(float milliseconds)
	{
		sim.Tick(milliseconds);
		// every death is marked with its turn (serverDeathTurn); the clients need the ones their
		// own run does not make, as time damage, which stops at 0.1 health there
		foreach (BattleUnitSerializable unit in sim.battleData.battleUnits.Values) {
			if (unit.health <= 0 && unit.serverDeathTurn > 0
				&& !(sentDeaths.TryGetValue(unit.unitId, out int sent) && sent == unit.serverDeathTurn)) {
				sentDeaths[unit.unitId] = unit.serverDeathTurn;
				peers.ForEach(peer => peer.ReceiveDeath(unit.serverDeathTurn, unit.unitId));
			}
		}
	}
}
