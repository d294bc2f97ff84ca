/// <summary>
/// Lets a bot act directly on a local battle simulation.
/// </summary>
public class SimulationBotHands : IBattleBotHands {
	private readonly BattleSimulation sim;
	public SimulationBotHands(BattleSimulation sim) { this.sim = sim; }

	public void Deploy(int unitId, HexCoordinates tile, DirectionUtility.sideHexagonDirections facing) {
		// Bot actions go straight into the simulation; the trailing true in the calls below is
		// passed on as given.
		sim.DeployUnit(unitId, tile, facing);
	}
	public void Premove(int unitId, Move move) {
		sim.AddToMoveQueue(unitId, move, true);
	}
	public void CancelPremove(int unitId) {
		sim.CancelPremove(unitId, true);
	}
}
