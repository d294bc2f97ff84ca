/// <summary>
/// An example of using <see cref="IBattleBotHands"/>. This gives bots direct access to the battle simulation.
/// </summary>
public class SimulationBotHands : IBattleBotHands {

	/// <summary>
	/// Every bot given these hands acts on this one simulation; the hands add no checks of their
	/// own.
	/// </summary>
	private readonly BattleSimulation sim;

	/// <summary>
	/// Give bots hands into the battle simulation.
	/// </summary>
	/// <param name="sim">the battle simulation the bots play in.</param>
	public SimulationBotHands(BattleSimulation sim) {

		this.sim = sim;
	}

	/// <summary>
	/// Deploy the unit to a tile in a direction.
	/// Calls <see cref="BattleSimulation.DeployUnit"/>.
	/// </summary>
	public void Deploy(int unitId, HexCoordinates tile, DirectionUtility.sideHexagonDirections facing) {
		sim.DeployUnit(unitId, tile, facing);
	}

	/// <summary>
	/// Queue the unit to start a move in a turn.
	/// Calls <see cref="BattleSimulation.AddToMoveQueue"/>.
	/// </summary>
	public void Premove(int unitId, Move move) {
		sim.AddToMoveQueue(unitId, move, true);
	}

	/// <summary>
	/// Cancel that the unit will start a move in a turn.
	/// Calls <see cref="BattleSimulation.CancelPremove"/>.
	/// </summary>
	public void CancelPremove(int unitId) {
		sim.CancelPremove(unitId, true);
	}
}
