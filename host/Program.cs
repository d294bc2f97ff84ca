using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// The stand-in for the engine's frame loop: plays an offline game against bots ("Play offline"),
/// calling the game's classes each frame as the engine would.
/// Arguments, all optional: [custom rules name] [map name] [EASY|NORMAL|HARD] [online]; with
/// "online" the same battle is played by networked clients and the server stand-in (OnlineGame).
/// </summary>
public static class Program
{
	public const float FRAME_MILLISECONDS = 50f;
	public const int MAX_FRAMES = 400000;

	public static int Main(string[] args)
	{
		string rulesName = args.Length > 0 ? args[0] : null;
		string mapName = args.Length > 1 ? args[1] : null;
		BotDifficulty difficulty = BotDifficulty.NORMAL;
		if (args.Length > 2 && !Enum.TryParse(args[2], true, out difficulty)) {
			return Refuse("difficulty", args[2], Enum.GetNames(typeof(BotDifficulty)));
		}
		bool online = args.Length > 3 && string.Equals(args[3], "online", StringComparison.OrdinalIgnoreCase);
		if (args.Length > 3 && !online) return Refuse("mode", args[3], new[] { "online" });

		GameSettings rules = new GameSettings().Load();
		if (!string.IsNullOrEmpty(rulesName)) {
			var all = GameTypeLibrary.All();
			var found = all.FirstOrDefault(p => string.Equals(p.Value.name, rulesName, StringComparison.OrdinalIgnoreCase));
			if (found.Value == null) return Refuse("custom rules", rulesName, all.Select(p => p.Value.name));
			rules.gameTypeHash = found.Key;
			rules.gameTypeName = found.Value.name;
			rules.ReloadContent();
		}
		rules.MakeCurrent();
		Console.Write(rules.ToCustomGameViewString());

		var maps = MapLibrary.All().Where(m => m.Usable).ToList();
		MapLibrary.Entry map = string.IsNullOrEmpty(mapName) ? maps.FirstOrDefault()
			: maps.FirstOrDefault(m => string.Equals(m.Name, mapName, StringComparison.OrdinalIgnoreCase));
		if (map == null) return Refuse("map", mapName ?? "", maps.Select(m => m.Name));
		Console.WriteLine("Map: " + map.Name + ", bots: " + difficulty);

		string logsRoot = Path.Combine(AppContext.BaseDirectory, "logs");
		if (online) return PlayOnline(OnlineGame.Create(rules, map.Load(), difficulty, logsRoot));
		OfflineGame game = OfflineGame.Create(rules, map.Load(), difficulty, logsRoot);
		PrintTurns(game.sim);
		if (!game.Run(MAX_FRAMES)) {
			Console.WriteLine("No winner after " + MAX_FRAMES + " frames.");
			return 1;
		}
		Console.WriteLine("Winner: " + game.Winner());
		foreach (string line in game.ScoreLines()) Console.WriteLine(line);
		return 0;
	}

	static int PlayOnline(OnlineGame game)
	{
		PrintTurns(game.server.sim);
		if (!game.Run(MAX_FRAMES)) {
			Console.WriteLine("No winner after " + MAX_FRAMES + " frames.");
			return 1;
		}
		Console.WriteLine("Winner: " + OfflineGame.Winner(game.server.sim.battleData));
		string serverState = game.server.sim.battleData.BuildSyncSummary();
		for (int c = 0; c < game.clients.Count; c++) {
			BattleSimulation client = game.clients[c].sim;
			Console.WriteLine("client " + (c + 1) + ": winner " + game.clients[c].Winner() + ", rollbacks " + client.rollbackCount
				+ ", final state equals the server's: " + (client.battleData.BuildSyncSummary() == serverState));
		}
		return 0;
	}

	static void PrintTurns(BattleSimulation sim)
	{
		sim.TurnActivated += a => {
			var unit = sim.battleData.battleUnits[a.unitId];
			Console.WriteLine("turn " + a.turn + ": unit " + a.unitId + " (" + unit.job + ") " + Move.Describe(a.premove) + ", health " + unit.health);
		};
	}

	static int Refuse(string what, string name, IEnumerable<string> names)
	{
		Console.Error.WriteLine("No " + what + " named '" + name + "'. There are: " + string.Join(", ", names));
		return 2;
	}
}

/// <summary>
/// An offline battle: the battle the rules ask for on the given map, a simulation and one bot per
/// player, ticked frame by frame until a team has won.
/// </summary>
public class OfflineGame
{
	public BattleSimulation sim;
	public LocalBots bots;

	public static OfflineGame Create(GameSettings rules, HexCellDataList mapData, BotDifficulty difficulty, string logsRoot)
	{
		return Create(rules, mapData, difficulty, logsRoot, string.IsNullOrEmpty(rules.gameName) ? "offline" : rules.gameName, p => true, false);
	}

	/// <summary>The battle with bots for the players botFor picks only; logs under logsRoot/gameName.</summary>
	public static OfflineGame Create(GameSettings rules, HexCellDataList mapData, BotDifficulty difficulty, string logsRoot,
		string gameName, Func<int, bool> botFor, bool networkedClient)
	{
		BattleSerializable battle = new BattleSerializable();
		battle.battleTeams = new List<BattleTeamSerializable>();
		List<JobUtility.JobEnum> jobs = rules.jobsMeta.jobMap.Keys.ToList();
		int unitId = 0;
		for (int t = 0; t < rules.teams; t++) {
			battle.battleTeams.Add(new BattleTeamSerializable { teamType = (TeamUtility.TeamType)t });
		}
		for (int p = 0; p < rules.players; p++) {
			BattlePlayerSerializable player = new BattlePlayerSerializable(p, "Bot " + (p + 1));
			for (int u = 0; u < rules.unitsPerPlayer; u++) {
				BattleUnitSerializable unit = new BattleUnitSerializable();
				unit.unitId = unitId;
				unit.job = jobs[unitId % jobs.Count];
				unit.gender = unitId % 2 == 0 ? GenderUtility.GenderEnum.MALE : GenderUtility.GenderEnum.FEMALE;
				unitId++;
				player.units.Add(unit);
			}
			battle.battleTeams[p % rules.teams].battlePlayers.Add(player);
		}

		OfflineGame game = new OfflineGame();
		SimulationSettings settings = new SimulationSettings {
			lifeDrainPerSecond = 1f, lifeDrainPerSecondIncrease = 0.1f, lifeDrainInitialPenalty = 5f,
			captureGameLogs = true
		};
		BattleLogs logs = BattleLogs.Create(logsRoot, gameName, true, true, false, false);
		logs.debugLog.writeToConsole = false;
		game.sim = new BattleSimulation(battle, rules, BattleMap.FromCellData(mapData), settings, logs);
		game.sim.isNetworkedClient = networkedClient;
		game.bots = new LocalBots();
		for (int p = 0; p < rules.players; p++) if (botFor(p)) game.bots.bots.Add(new BattleBot(p, p + 1, difficulty));
		game.sim.StartBattle();
		return game;
	}

	/// <summary>Ticks until the battle has been won and reached POSTEND; false when maxFrames pass first.</summary>
	public bool Run(int maxFrames)
	{
		for (int frame = 0; frame < maxFrames; frame++) {
			bots.Play(sim, Program.FRAME_MILLISECONDS);
			sim.Tick(Program.FRAME_MILLISECONDS);
			if (sim.battleData.levelPhase == BattleSerializable.LevelPhaseType.POSTEND) return true;
		}
		return false;
	}

	public string Winner()
	{
		return Winner(sim.battleData);
	}

	public static string Winner(BattleSerializable battle)
	{
		BattleTeamSerializable team = battle.battleTeams.FirstOrDefault(t => !t.teamDead());
		return team == null ? "none" : team.teamType.ToString();
	}

	public IEnumerable<string> ScoreLines()
	{
		foreach (var entry in sim.battleData.scoreboard.unitData) {
			float dealt = entry.Value.damageHistory.Values.Sum(v => v.damage);
			BattleUnitSerializable unit = sim.battleData.battleUnits[entry.Key];
			yield return "unit " + entry.Key + " (" + unit.job + ", " + sim.battleData.GetTeamFromUnit(unit) + "): dealt " + dealt
				+ ", kills " + entry.Value.kills.Count + ", time damage " + entry.Value.timeDamageTaken + ", health " + unit.health;
		}
	}
}

/// <summary>
/// An online battle: the battle OfflineGame builds, played by one networked client a team (each with
/// the bots of its own players and a BattleNetPeer) and refereed by the server stand-in
/// (stubs/GameServer.cs). In each frame every client's bots play first, so their input reaches the
/// server and the other clients before any of them ticks; then the server ticks, then each client.
/// </summary>
public class OnlineGame
{
	public GameServer server;
	public readonly List<OfflineGame> clients = new List<OfflineGame>();

	public static OnlineGame Create(GameSettings rules, HexCellDataList mapData, BotDifficulty difficulty, string logsRoot)
	{
		OnlineGame game = new OnlineGame();
		game.server = new GameServer(OfflineGame.Create(rules, mapData, difficulty, logsRoot, "server", p => false, false).sim);
		for (int t = 0; t < rules.teams; t++) {
			int team = t;
			Func<int, bool> ofTeam = p => p % rules.teams == team;
			OfflineGame client = OfflineGame.Create(rules, mapData, difficulty, logsRoot, "client " + (t + 1), ofTeam, true);
			game.server.Connect(new BattleNetPeer(client.sim, Enumerable.Range(0, rules.players).Where(ofTeam)));
			game.clients.Add(client);
		}
		return game;
	}

	/// <summary>Ticks until the server and every client have reached POSTEND; false when maxFrames pass first.</summary>
	public bool Run(int maxFrames)
	{
		for (int frame = 0; frame < maxFrames; frame++) {
			if (Ended(server.sim) && clients.All(c => Ended(c.sim))) return true;
			foreach (OfflineGame client in clients) if (!Ended(client.sim)) client.bots.Play(client.sim, Program.FRAME_MILLISECONDS);
			if (!Ended(server.sim)) server.Tick(Program.FRAME_MILLISECONDS);
			foreach (OfflineGame client in clients) if (!Ended(client.sim)) client.sim.Tick(Program.FRAME_MILLISECONDS);
		}
		return false;
	}

	static bool Ended(BattleSimulation sim)
	{
		return sim.battleData.levelPhase == BattleSerializable.LevelPhaseType.POSTEND;
	}
}
