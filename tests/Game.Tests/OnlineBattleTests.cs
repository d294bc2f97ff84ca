using System;
using System.IO;
using System.Linq;
using Xunit;
using Phase = BattleSerializable.LevelPhaseType;
using Facing = DirectionUtility.sideHexagonDirections;

/// <summary>The start program's online battle (OnlineGame): two networked clients with their BattleNetPeers and the server stand-in.</summary>
public class OnlineBattleTests : TempFolder
{
	OnlineGame Game()
	{
		return OnlineGame.Create(new GameSettings().Load(), MapLibrary.BuiltIn.Single(m => m.Name == "arena").Load(), BotDifficulty.NORMAL, root);
	}

	const string TimeDeath = "flagging for server death";

	string DebugLog(string gameName)
	{
		return File.ReadAllText(Path.Combine(root, gameName, "debug.log"));
	}

	static void PlayUntil(OnlineGame game, Func<bool> until)
	{
		for (int frame = 0; frame < 5000 && !until(); frame++) game.Run(1);
		Assert.True(until());
	}

	// Plays on until server and client 1 have ended a turn and the next one is of a unit of the
	// player that suits; returns that unit's id.
	static int PlayUntilTheTurnBefore(OnlineGame game, int playerId, Func<BattleUnitSerializable, bool> suits)
	{
		BattleSimulation server = game.server.sim, client = game.clients[0].sim;
		PlayUntil(game, () => server.battleData.levelPhase == Phase.POSTMOVE && client.battleData.levelPhase == Phase.POSTMOVE
			&& client.battleData.battleUnits[client.battleData.unitTurnOrder[1]] is BattleUnitSerializable next
			&& suits(next) && client.battleData.GetPlayerFromUnit(next.unitId).playerId == playerId);
		return client.battleData.unitTurnOrder[1];
	}

	[Fact]
	public void BothClientsEndAsTheServerWithTheTimeDamageDeathsItReports()
	{
		OnlineGame game = Game();
		PlayUntil(game, () => game.server.sim.battleData.levelPhase == Phase.PRECHOOSEMOVE);
		// Client 1's player stops once deployed: its units wait out their turns, so time damage,
		// which only the server deals in full, kills the ones the other team leaves standing.
		game.clients[0].bots.bots.Clear();

		Assert.True(game.Run(40000));
		BattleSerializable server = game.server.sim.battleData;
		// the server's time damage killed, the clients' own never did
		Assert.Contains(TimeDeath, DebugLog("server"));
		for (int c = 0; c < game.clients.Count; c++) {
			Assert.DoesNotContain(TimeDeath, DebugLog("client " + (c + 1)));
			Assert.Equal(OfflineGame.Winner(server), game.clients[c].Winner());
			Assert.Equal(server.BuildSyncSummary(), game.clients[c].sim.battleData.BuildSyncSummary());
		}
	}

	[Fact]
	public void AClientWhosePredictionTheServerOverrulesRollsBackToThatTurnAndEndsAsTheServer()
	{
		OnlineGame game = Game();
		BattleSimulation server = game.server.sim, client = game.clients[0].sim;
		// On to the moment before a turn of one of client 1's units that has its move queued.
		int unitId = PlayUntilTheTurnBefore(game, 0, next => next.premove != null);
		int turn = client.battleData.turnCounter;
		// The client plays that turn first, on its own prediction.
		game.clients[0].PlayUntil(() => client.localActivations.ContainsKey(turn));
		Assert.True(client.localActivations[turn].predicted);
		string predicted = client.localActivations[turn].syncSummary;
		// The server takes another move for the unit: to face away from where the client has it face.
		Facing away = client.battleData.battleUnits[unitId].hexDirection == Facing.east ? Facing.west : Facing.east;
		Assert.True(server.AddToMoveQueue(unitId, new Move(BattleUnitSerializable.UnitAction.FACE, new MoveDirection(away)), true));
		for (int frame = 0; frame < 200 && !server.localActivations.ContainsKey(turn); frame++) game.server.Tick(Program.FRAME_MILLISECONDS);
		Assert.NotEqual(predicted, server.localActivations[turn].syncSummary);

		Assert.Equal(1, client.rollbackCount);
		Assert.Equal(turn, client.rollbackTurn);
		Assert.Equal(server.localActivations[turn].syncSummary, client.localActivations[turn].syncSummary);
		Assert.Equal(away, client.battleData.battleUnits[unitId].hexDirection);
		Assert.True(game.Run(20000));
		Assert.Equal(server.battleData.BuildSyncSummary(), client.battleData.BuildSyncSummary());
	}

	[Fact]
	public void ATurnTheServerSentFirstStartsFromTheServersHealth()
	{
		OnlineGame game = Game();
		BattleSimulation server = game.server.sim, client = game.clients[0].sim;
		// On to the moment before a turn of one of client 2's units, which client 1 plays on the server's word.
		int unitId = PlayUntilTheTurnBefore(game, 1, next => next.health > 10);
		int turn = client.battleData.turnCounter;
		// Client 1's copy of the unit has drifted from the server's.
		client.battleData.battleUnits[unitId].health -= 7;
		PlayUntil(game, () => client.localActivations.ContainsKey(turn) && server.localActivations.ContainsKey(turn));

		Assert.False(client.localActivations[turn].predicted);
		Assert.Equal(server.localActivations[turn].healthBefore, client.localActivations[turn].healthBefore);
	}

	[Fact]
	public void AMoveAClientCancelsIsCancelledOnTheServer()
	{
		OnlineGame game = Game();
		BattleSimulation server = game.server.sim, client = game.clients[0].sim;
		Func<BattleUnitSerializable> queued = () => client.battleData.battleUnits.Values.FirstOrDefault(u => u.premove != null
			&& client.battleData.GetPlayerFromUnit(u.unitId).playerId == 0 && server.battleData.battleUnits[u.unitId].premove != null
			&& u.unitId != client.ActiveUnit.unitId && u.unitId != server.ActiveUnit.unitId);
		PlayUntil(game, () => server.battleData.levelPhase == Phase.POSTMOVE && queued() != null);
		int unitId = queued().unitId;

		Assert.True(client.CancelPremove(unitId, true));
		Assert.Null(server.battleData.battleUnits[unitId].premove);
	}
}
