using System;
using System.Collections.Generic;

// we control the timings of things for units, based on the choices they've made,
// and the effects those choices have had

public class BattleSimulation
{
	public BattleSerializable battleData;
	public GameSettings rules;
	public BattleMap map;
	public SimulationSettings settings;
	public IBattleLog log;
	public bool isNetworkedClient;
	public IBattleNetPeer netPeer;

	// the minimum amount of time you need to spend on an action
	public float minimumMoveTimerMax;
	// your minimum move timer is counting TOWARDS zero
	public float minimumMoveTimer;
	// your move timer is counting up to infinity
	public float moveTimer;
	public float millisecondsSinceLastFrame;
	// damage dealt to your controlled characters
	// uncapped
	public float currentHealthDrainPerSecond;
	// this turn has the token initial time burn hit penalty
	// was invoked because you went idle
	public bool initialTimeBurnHit;
	// total time damage you've dealt this round
	public float timeDamageTaken;
	public bool resetBattle;

	public event Action<float> ClockAdvanced;
	public event Action TurnTimeUp;
	public event Action StateLoaded;
	public event Action BattleRestarting;
	public event Action ScoresChanged;
	public event Action CountdownStarting;

	public event Action<BattleUnitSerializable, float> TimeDamageDealt;

	public event Action<int> ActionExecuted;

	public event Action<TurnActivation> TurnActivated;
	public event Action<int> TurnEnded;
	public event Action BattleWon;
	public event Action BattleEnding;
	public event Action<int, HexCoordinates, DirectionUtility.sideHexagonDirections> UnitDeployed;
	public event Action<int> PremoveChanged;
	public event Action<int> GhostMoved;
	public event Action<bool> RolledBack; // predicted-timeline seam; CaughtUp follows if one comes
	public event Action<RollbackResume> CaughtUp; // server-timeline resumption point

	// cosmetic mini-events of the most recently acted-for unit, for the replay
	// and for the log. one list per unit, so waiting on a moving queue doesn't
	// instantly reset what just happened
	public Dictionary<int, List<MiniEvent>> latestMiniEventsPerUnit = new Dictionary<int, List<MiniEvent>>();
	public List<MiniEvent> GetLastTurnMiniEvents()
	{
		if (!latestMiniEventsPerUnit.ContainsKey(lastActingUnitId))
		{
			return new List<MiniEvent>();
		}
		return latestMiniEventsPerUnit[lastActingUnitId];
	}

	// the cosmetic notices of the most recent action, same per-unit lifetime
	public Dictionary<int, List<BattleNotice>> latestNoticesPerUnit = new Dictionary<int, List<BattleNotice>>();
	public List<BattleNotice> GetLastTurnNotices()
	{
		if (!latestNoticesPerUnit.TryGetValue(lastActingUnitId, out List<BattleNotice> notices))
		{
			return new List<BattleNotice>();
		}
		return notices;
	}

	// how many milliseconds a turn takes
	public float stepMilliseconds = 20f;
	public int lastActingTurn = -1;

	// previous game states, latest on top, includes present
	public Dictionary<int, BattleSerializable> gameStates = new Dictionary<int, BattleSerializable>();
	public Dictionary<int, List<BattleEvent>> pastEvents = new Dictionary<int, List<BattleEvent>>();

	// what the activations look like, for each network state
	public Dictionary<int, TurnActivation> localActivations = new Dictionary<int, TurnActivation>();

	// the last server turn each local state replayed, turn -> the frontier at
	// the time
	public Dictionary<int, int> replayFloors = new Dictionary<int, int>();

	// the entity ids of units the server killed, waiting out a client lead if
	// our own simulation got there first
	private readonly HashSet<int> serverDeaths = new HashSet<int>();

	private const float AWAIT_SERVER_TIMEOUT = 1500f;
	private float awaitServerTimer;
	// turns waited on the move queue this turn, read before a state save to
	// match up with its copy on rollback
	private int chooseMoveSteps;
	private bool ghostTurnHeld;
	public bool fastForwarding;
	public int lastActingUnitId;
	public int lastReplayedTurn;
	public int roundStartTurn;
	public int rollbackCount;
	public int rollbackTurn;

	public BattleSimulation(
		BattleSerializable battleData, GameSettings rules, BattleMap map,
		SimulationSettings settings, IBattleLog log
	)
	{
		this.battleData = battleData;
		this.rules = rules;
		this.map = map;
		this.settings = settings ?? new SimulationSettings();
		this.log = log ?? new NullBattleLog();
	}

	public void LogDebug(string message)
	{
		log.Debug(message);
	}

	private void LogEvent(string message)
	{
		log.Event(message);
	}

	private void Bind(BattleSerializable bs)
	{
		bs.BindContext(rules, map, isNetworkedClient, message => LogDebug(message));
	}

	public BattleUnitSerializable ActiveUnit {
		get {
			return battleData.battleUnits[battleData.unitTurnOrder[0]];
		}
	}

	public void StartBattle()
	{
		// init the battle and scoreboard
		LogDebug("initting battle!");
		Bind(battleData);
		battleData.levelPhase = BattleSerializable.LevelPhaseType.PREBATTLE;
		initialTimeBurnHit = false;
		// set up units
		battleData.ResetBattle();
		LoadState(battleData);
		latestMiniEventsPerUnit.Clear();
		latestNoticesPerUnit.Clear();
		FullHealthEveryone();
		ActivatePassives();
		battleData.scoreboard.InitScoreboard(battleData);
	}

	// make sure all units are set to full health
	// in case the client is waiting to go from one server save to the next
	private void FullHealthEveryone()
	{
		LogDebug("setting everyone's health to full!");
		foreach (BattleUnitSerializable bus in battleData.battleUnits.Values)
		{
			bus.health = rules.jobsMeta.jobMap[bus.job].maxHealth;
		}
	}

	private void ActivatePassives()
	{
		foreach (KeyValuePair<int, BattleUnitSerializable> unit in battleData.battleUnits)
		{
			foreach (PassiveInstance passive in unit.Value.passives)
			{
				passive.parent = unit.Value;
				passive.Activate(battleData);
			}
		}
	}

	public void LoadState(BattleSerializable bs)
	{
		LogDebug("loading game state");
		battleData = bs;
		Bind(battleData);
		// prepare caches that aren't saved to disk
		bs.InitAbilitiesAndPassives();
		// reset clocks
		minimumMoveTimer = 1f;
		timeDamageTaken = 0f;
		ghostTurnHeld = false;
		serverDeaths.Clear();
		// clear past events from game state load onwards
		RemoveKeysFrom(pastEvents, bs.turnCounter);
		StateLoaded?.Invoke();
	}

	// Dictionary removal can't happen mid-iteration
	private static void RemoveKeysFrom<T>(Dictionary<int, T> dictionary, int fromKey)
	{
		List<int> remove = new List<int>();
		foreach (int key in dictionary.Keys)
		{
			if (key >=fromKey)
			{
				remove.Add(key);
			}
		}
		foreach (int key in remove)
		{
			dictionary.Remove(key);
		}
	}

	// called every frame by someone else
	public void Tick(float milliseconds)
	{
		stepMilliseconds = milliseconds;
		if (battleData.levelPhase != BattleSerializable.LevelPhaseType.END)
		{
			minimumMoveTimerMax = settings.TurnLength(rules);
		}
		// a client catching up through a burst of old turns needs them to go
		// by fast, every one of them equally so the replay stays deterministic
		if (netPeer != null &&
			netPeer.LatestServerTurn > battleData.turnCounter + 1)
		{
			minimumMoveTimerMax = settings.catchupMinimumTurnLength;
		}
		// A reset runs alone on its frame, with no clock advance or game flow.
		if (resetBattle)
		{
			RestartBattle();
			return;
		}
		millisecondsSinceLastFrame = milliseconds;
		AdvanceClock(milliseconds);
		if (battleData.battleUnits == null)
		{
			battleData.PostLoadInit();
		}
		GameFlow();
		// apply the deaths the server reported that our own run hasn't
		ApplyServerDeaths();
	}

	// called @ start+1 of next frame when BattleSimulation.resetBattle is true.
	private void RestartBattle()
	{
		LogDebug("resetting battle");
		BattleRestarting?.Invoke();
		StartBattle();
		if (pastEvents.ContainsKey(battleData.turnCounter))
		{
			List<BattleEvent> wevents = pastEvents[battleData.turnCounter];
			string logged = "ending winning turn " + battleData.turnCounter + " last battle event \n[\n" + BattleEventsToString(wevents) + "]";
			LogDebug(logged);
			LogEvent(logged);
		}
		// The winning turn's events stay under the old counter; the new round starts one turn
		// later, and that turn becomes the rollback floor.
		battleData.turnCounter++;
		roundStartTurn = battleData.turnCounter;
		// Nothing from the new round has been replayed yet, so the next replay starts at
		// roundStartTurn.
		lastReplayedTurn = roundStartTurn - 1;
		netPeer?.OnRoundStarted(roundStartTurn);
		resetBattle = false;
	}

	public void AdvanceClock(float milliseconds)
	{
		// stopping point we might have missed
		float beforeAdvance = minimumMoveTimer;
		moveTimer += milliseconds;
		minimumMoveTimer -= milliseconds;
		ClockAdvanced?.Invoke(beforeAdvance);
		// TurnTimeUp fires once per countdown, on the step that crosses zero, and not again while
		// the timer stays at zero.
		if (minimumMoveTimer <= 0)
		{
			// keep it from ever going negative
			minimumMoveTimer = 0;
			if (beforeAdvance > 0)
			{
				// anything that needs to HAPPEN after countdown happens right at that moment
				TurnTimeUp?.Invoke();
				battleData.removedObjects.Clear();
			}
		}
	}

	// applied only if the local simulation never kills the unit, see ApplyServerDeaths
	public void FlagServerDeath(int unitId)
	{
		serverDeaths.Add(unitId);
	}

	// units the server killed, and we left standing.
	// TROUBLESHOOTING: killing triggers death things, especially scores,
	// that can really only happen once
	private void ApplyServerDeaths()
	{
		if (serverDeaths.Count == 0)
		{
			return;
		}
		foreach (KeyValuePair<int, BattleUnitSerializable> unit in battleData.battleUnits)
		{
			// Remove both consumes the id and tests it, so each server death is applied at most
			// once, and units already dead locally aren't killed twice.
			if (serverDeaths.Remove(unit.Key) && unit.Value.health > 0)
			{
				unit.Value.health = 0;
				KillUnit(unit.Key);
			}
		}
		// Ids left over match no unit present, so they are dropped rather than kept waiting.
		serverDeaths.Clear(); // nobody with that id is around any more
	}

	public void KillUnit(int unitId)
	{
		// battle data passive storage
		battleData.KillUnit(unitId);
		// apply deaths, summoned abilities etc
		BattleUnitSerializable bus = battleData.battleUnits[unitId];
		// Assumes the death key exists for every unit; it is removed after processing, so a second
		// KillUnit on the same unit would fail here.
		foreach (TierThreeAdjustment adjustment in bus.storedTierThreeAdjustments[typeof(DeathAdjustment).Name])
		{
			// in direct response to the move, your adjustments
			adjustment.ProcessAdjustment(battleData);
			List<MiniEvent> miniEvents = GetLastTurnMiniEvents();
			// Checks the key by entityId but adds by unitId; a unit whose death was already
			// recorded by ChooseMoveFlow gets no second entry.
			if (miniEvents.Count > 0 && !miniEvents[0].tierThreeAdjustments.ContainsKey(bus.entityId))
			{
				miniEvents[0].tierThreeAdjustments.Add(bus.unitId, adjustment);
			}
		}
		bus.storedTierThreeAdjustments.Remove(typeof(DeathAdjustment).Name);
	}

	private bool CheckForWin()
	{
		List<BattleTeamSerializable> teamsWithUnitsAlive = new List<BattleTeamSerializable>();
		// any team that has 1 or more players with 1 or more units are alive
		// otherwise, continue fighting
		foreach (BattleTeamSerializable bts in battleData.battleTeams)
		{
			foreach (BattlePlayerSerializable bps in bts.battlePlayers)
			{
				bool unitAlive = false;
				foreach (BattleUnitSerializable bus in bps.units)
				{
					if (bus.health > 0)
					{
						unitAlive = true;
					}
				}
				if (unitAlive)
				{
					teamsWithUnitsAlive.Add(bts);
					break;
				}
			}
		}
		if (teamsWithUnitsAlive.Count <= 1)
		{
			string logged = "win detected on turn " + battleData.turnCounter;
			LogDebug(logged);
			LogEvent(logged);
			// The win pause is four times a normal turn; EndFlow waits for it to run out before
			// moving on.
			minimumMoveTimerMax *= 4;
			minimumMoveTimer = minimumMoveTimerMax;
			// Run once more so a unit dead at the win still has its death recorded before the
			// phase locks at END; a living unit would only wait there, taking time damage.
			if (ActiveUnit.health <= 0)
			{
				ChooseMoveFlow();
			}
			BattleWon?.Invoke();
			battleData.levelPhase = BattleSerializable.LevelPhaseType.END;
			return true;
		}
		return false;
	}

	public void GameFlow()
	{
		if (battleData.levelPhase == BattleSerializable.LevelPhaseType.PREBATTLE)
		{
			PreBattleFlow();
		}
		if (battleData.levelPhase == BattleSerializable.LevelPhaseType.PRECOUNTDOWN)
		{
			PreCountDownFlow();
		}
		if (battleData.levelPhase == BattleSerializable.LevelPhaseType.COUNTDOWN)
		{
			CountDownFlow();
		}
		// players have to choose their starting locations out of the available ones
		if (battleData.levelPhase == BattleSerializable.LevelPhaseType.DEPLOYMENT)
		{
			DeploymentFlow();
		}
		// visual warning phase about to start move
		if (battleData.levelPhase == BattleSerializable.LevelPhaseType.PRECHOOSEMOVE)
		{
			PreChooseMoveFlow();
		}
		// wait for unit to get queue popped
		if (battleData.levelPhase == BattleSerializable.LevelPhaseType.CHOOSEMOVE)
		{
			ChooseMoveFlow();
		}
		// wait for the server to either confirm this client's activation, or
		// overrule it, before committing to either
		if (battleData.levelPhase == BattleSerializable.LevelPhaseType.AWAITSERVER)
		{
			AwaitServerFlow();
		}
		// once we push moves until it ends, next step
		if (battleData.levelPhase == BattleSerializable.LevelPhaseType.PREMOVE)
		{
			PremoveFlow();
		}
		// execute effects of active unit's move, then stop
		if (battleData.levelPhase == BattleSerializable.LevelPhaseType.POSTMOVE)
		{
			PostMoveFlow();
		}
		if (battleData.levelPhase == BattleSerializable.LevelPhaseType.END)
		{
			EndFlow();
		}
		if (battleData.levelPhase == BattleSerializable.LevelPhaseType.POSTEND)
		{
			PostEndFlow();
		}
	}

	private void PreBattleFlow()
	{
		ScoresChanged?.Invoke();
		SetLevelPhase(BattleSerializable.LevelPhaseType.PRECOUNTDOWN);
	}

	private void PreCountDownFlow()
	{
		// anything that needs to HAPPEN before countdown happens right at that moment
		minimumMoveTimer = 100;
		CountdownStarting?.Invoke();
		SetLevelPhase(BattleSerializable.LevelPhaseType.COUNTDOWN);
	}

	// count down every unit to 0, which indicates player deployment phase
	// if they have a starting unit
	private void CountDownFlow()
	{
		if (minimumMoveTimer <= 0)
		{
			minimumMoveTimer = 0;
			if (battleData.unitTurnOrder.Count > 0)
			{
				SetLevelPhase(BattleSerializable.LevelPhaseType.PRECHOOSEMOVE);
			}
			else
			{
				SetLevelPhase(BattleSerializable.LevelPhaseType.DEPLOYMENT);
				// for giving client whatever the state now is
				SaveGameState();
				ReplayCachedMessages();
			}
		}
	}

	// in deployment phase, burn the time clocks of units left in the starting area
	// on depletion
	private void DeploymentFlow()
	{
		bool allLeftUnitsDeathbound = true;
		foreach (KeyValuePair<int, BattleUnitSerializable> unit in battleData.battleUnits)
		{
			if (!battleData.unitTurnOrder.Contains(unit.Key) && unit.Value.health > 0)
			{
				// hold them in starting area
				float timeSinceFrame = millisecondsSinceLastFrame / 1000;
				float perUnitLoss = settings.lifeDrainPerSecond * rules.healthDrainPerSecondMultiplier * timeSinceFrame
					/ (battleData.battleUnits.Count - battleData.unitTurnOrder.Count);
				float beforeDamage = unit.Value.health;
				DoInvisiblePureDamage(perUnitLoss, unit.Value, false, true);
				battleData.scoreboard.unitData[unit.Key].timeDamageTaken += (beforeDamage - unit.Value.health);
				allLeftUnitsDeathbound = false;
			}
		}
		// turn order may be unchanged but some are deathbound
		if (allLeftUnitsDeathbound)
		{
			if (pastEvents.ContainsKey(battleData.turnCounter))
			{
				List<BattleEvent> devents = pastEvents[battleData.turnCounter];
				string logged = "ending deployment turn " + battleData.turnCounter + " last battle event \n[\n" + BattleSimulation.BattleEventsToString(devents) + "]";
				LogDebug(logged);
				LogEvent(logged);
			}
			ScoresChanged?.Invoke();
			battleData.turnCounter++;
			SetLevelPhase(BattleSerializable.LevelPhaseType.PRECOUNTDOWN);
		}
	}

	// if you get a move, you need to execute it
	private List<MiniEvent> ActuallyActivateMove(Move move, int unitId)
	{
		BattleUnitSerializable activeUnit = battleData.battleUnits[unitId];
		LogDebug("activating move [" + move.ToString() + "] for unit id " + activeUnit.unitId + " on turn: " + battleData.turnCounter);
		List<MiniEvent> actionInfo = battleData.ExecuteAction(move, unitId);
		AddToPastEvents(activeUnit.unitId, BattleConstants.BATTLE_EVENTS.UNIT_ACTION_ACTIVATION, move);
		LogDebug("what happened: ");
		for (int i = 0; i < actionInfo.Count; i++)
		{
			LogDebug("mini Event " + i + ": " + actionInfo[i].ToString());
		}
		return actionInfo;
	}

	// if there is a unit up, the top of its move queue is taken
	private void DrainMoveQueueForActiveUnit()
	{
		BattleUnitSerializable activeUnit = ActiveUnit;
		Tuple<BattleUnitSerializable.UnitAction, AbilityInstance> channeled = activeUnit.currentlyChanneledAbility();
		Move move = new Move();
		// An existing channel continues only when no new premove is set; a new premove replaces it
		// unless it is the same action or a release.
		if (channeled != null && activeUnit.premove == null)
		{
			// hold onto the button to keep channeling...
			LogDebug("Continuing channel...");
			move.action = channeled.Item1;
			move.moveDirection = channeled.Item2.channel.Item2.moveDirection;
		}
		else
		{
			move = activeUnit.premove;
			// null: the turn began without a premove - the unit passes
			if (move == null)
			{
				LogDebug("unit " + activeUnit.unitId + " is acting with no premove and no channel, skipping. PROBABLY A PROBLEM");
				// A missing premove becomes a SKIP facing the unit's current direction.
				move = new Move(BattleUnitSerializable.UnitAction.SKIP, new MoveDirection(activeUnit.hexDirection));
			}
			// taken action out of a channel loop - cancel, it turns off the channel
			if (channeled != null
				&& channeled.Item1 != move.action
				&& move.action != BattleUnitSerializable.UnitAction.RELEASECHANNEL)
			{
				LogDebug("Replacing channel " + channeled.Item1 + " with " + move.action);
				activeUnit.currentlyChanneledAbility().Item2.clearState();
			}
			// resolve this cast first, starting the last state
			if (move.action == BattleUnitSerializable.UnitAction.RELEASECHANNEL
				&& channeled != null)
			{
				channeled.Item2.releasingChannelThisCast = true;
			}
		}
		activeUnit.lastAction = move;
		List<MiniEvent> actionEvents = ActuallyActivateMove(move, activeUnit.unitId);
		// Stored per entity, so a later wait by another unit leaves this unit's action events in
		// place.
		latestMiniEventsPerUnit[activeUnit.entityId] = actionEvents;
		latestNoticesPerUnit[activeUnit.entityId] = battleData.notices;
		// Both premoves are cleared after the action, so the next turn needs a fresh choice or
		// counts as idle.
		activeUnit.premove = activeUnit.confirmedPremove = null;
		ActionExecuted?.Invoke(activeUnit.unitId);
	}

	// ending your move flow handles moving the timeline
	// then starting your next turn's move flow and consuming/executing
	// whatever move the unit you're looking at has queued up, then starts waiting
	// for the next move via ChooseMoveFlow()
	private void EndFlow()
	{
		if (minimumMoveTimer <= 0)
		{
			minimumMoveTimer = minimumMoveTimerMax = 10000;
			// animation continues beyond battle end restart, no more unit turns
			BattleEnding?.Invoke();
			// remove objects here because animation continues past the battle end restart
			battleData.removedObjects.Clear();
			SetLevelPhase(BattleSerializable.LevelPhaseType.POSTEND);
		}
	}

	// catch any animations/stuff you missed
	private void PostEndFlow()
	{
		if (minimumMoveTimer <= 0)
		{
			resetBattle = true;
		}
	}

	public void ReplayCachedMessages()
	{
		// the turn we're about to start. lastReplayedTurn is the last
		// one delivered, from any path
		int from = lastReplayedTurn + 1;
		int to = battleData.turnCounter;
		lastReplayedTurn = to;
		if (netPeer == null)
		{
			return;
		}
		netPeer.ReplayServerMessages(from, to);
	}

	// this is how "rollback" works... well, sorta like a rollback, when things
	// don't work out we go back to the last state and play it forward from there
	// so client and server sync up
	private void SaveGameState()
	{
		BattleSerializable bsCopy = (BattleSerializable)battleData.CreateCopy();
		// make a new state or overwrite existing state
		if (gameStates.ContainsKey(battleData.turnCounter))
		{
			gameStates.Remove(battleData.turnCounter);
		}
		gameStates.Add(battleData.turnCounter, bsCopy);
		// The replay frontier is kept with each state so a rollback to it replays from the same
		// point.
		replayFloors[battleData.turnCounter] = lastReplayedTurn;
		if (settings.captureGameLogs && rules.captureGameLogs)
		{
			log.SaveState(bsCopy);
		}
	}

	// prepare current state for a unit deciding what to do
	// returning false means a rollback happened while replaying - the caller's own
	// clock state belongs to a timeline that's gone, so it drops out
	private bool PreChooseMoveFlow()
	{
		currentHealthDrainPerSecond = settings.lifeDrainPerSecond * rules.healthDrainPerSecondMultiplier;
		chooseMoveSteps = 0;
		// add one state to list of game states
		// all previous events that happened last turn are stored with key gameState.turn
		// makes current state history, var gstate, represent end of last turn
		SaveGameState();
		// in case the server validations already arrived
		int rollbacksBefore = rollbackCount;
		ReplayCachedMessages();
		if (rollbackCount != rollbacksBefore)
		{
			return false;
		}
		BattleUnitSerializable activeUnit = ActiveUnit;
		// A dead unit still takes turns as a ghost, but never runs OnTurnBegin or its move queue.
		if (activeUnit.health <= 0)
		{
			activeUnit.isStunned = false;
			// a ghost turn's move depends on the field, so wait for the server's
			// word before committing, falling back to our own calculation if it's
			// late or silent
			if (netPeer != null && netPeer.ShouldAwaitServer(battleData.turnCounter, activeUnit))
			{
				// Remembered so AwaitServerFlow ends in GhostTurn rather than StartTurn for this
				// unit.
				ghostTurnHeld = true;
				awaitServerTimer = AWAIT_SERVER_TIMEOUT;
				SetLevelPhase(BattleSerializable.LevelPhaseType.AWAITSERVER);
				return true;
			}
			GhostTurn(activeUnit);
			return true;
		}
		// a unit's turn can begin by dying
		activeUnit.OnTurnBegin(battleData);
		if (activeUnit.health <= 0)
		{
			SetLevelPhase(BattleSerializable.LevelPhaseType.CHOOSEMOVE);
			return true;
		}
		// once the queue is empty for a unit, server will validate a turn for this unit
		// and only then will the unit execute actions from queue
		if (netPeer != null && netPeer.ShouldAwaitServer(battleData.turnCounter, activeUnit))
		{
			awaitServerTimer = AWAIT_SERVER_TIMEOUT;
			SetLevelPhase(BattleSerializable.LevelPhaseType.AWAITSERVER);
			return true;
		}
		StartTurn(activeUnit);
		return true;
	}

	// first hit nothing, then hit token free time burn, budget for multiple moves in a queue
	private void StartTurn(BattleUnitSerializable bus)
	{
		// the server validated it: go with its choice instead
		bool overridden = netPeer != null
			&& netPeer.ApplyServerActivation(battleData.turnCounter, bus);
		// Only a unit with no premove, no channel, no stun and no server override counts as idle.
		if (bus.premove == null && bus.currentlyChanneledAbility() == null && !bus.isStunned && !overridden)
		{
			// you did nothing, you're idle
			if (rules.skipTurnWhenNoPremove)
			{
				bus.premove = new Move(BattleUnitSerializable.UnitAction.SKIP, new MoveDirection(bus.hexDirection));
				SetLevelPhase(BattleSerializable.LevelPhaseType.PREMOVE);
			}
			else
			{
				// With skipping off, an idle unit takes a one-off hit and waits in CHOOSEMOVE,
				// draining each frame until a move arrives.
				float pessimistHit = settings.lifeDrainInitialPenalty * rules.initialHealthDrainHitMultiplier;
				DoTimeDamage(pessimistHit);
				initialTimeBurnHit = true;
				SetLevelPhase(BattleSerializable.LevelPhaseType.CHOOSEMOVE);
			}
		}
		else
		{
			SetLevelPhase(BattleSerializable.LevelPhaseType.PREMOVE);
		}
	}

	// give the network time to tell us what the server decided about the
	// upcoming turn, or go ahead on our own once the timeout runs out
	private void AwaitServerFlow()
	{
		// Counts down in real frame time; 1500 ms after entering the phase the client gives up and
		// uses its own premove.
		awaitServerTimer -= millisecondsSinceLastFrame;
		BattleUnitSerializable active = ActiveUnit;
		if (ghostTurnHeld)
		{
			// a ghost turn holds as long as the server might decide it differently
			if (netPeer != null && netPeer.ShouldAwaitServer(battleData.turnCounter, active)
				&& awaitServerTimer > 0)
			{
				return;
			}
			if (awaitServerTimer <= 0)
			{
				LogDebug("no word from the server about ghost turn " + battleData.turnCounter + ", going with our own premove");
			}
			GhostTurn(active);
			return;
		}
		// died while waiting: a dead unit goes to choosing
		if (active.health <= 0)
		{
			SetLevelPhase(BattleSerializable.LevelPhaseType.CHOOSEMOVE);
			return;
		}
		if (netPeer == null || !netPeer.ShouldAwaitServer(battleData.turnCounter, active))
		{
			StartTurn(active);
			return;
		}
		if (awaitServerTimer <= 0)
		{
			LogDebug("no word from the server about turn " + battleData.turnCounter + ", going with our own premove");
			StartTurn(active);
		}
	}

	private void ChooseMoveFlow()
	{
		BattleUnitSerializable bus = ActiveUnit;
		// Reached both for units killed by the drain and for units that died in OnTurnBegin; the
		// turn then ends through POSTMOVE without acting.
		if (bus.health <= 0)
		{
			LogDebug("unit " + bus.entityId + " died to time damage");
			SetLevelPhase(BattleSerializable.LevelPhaseType.POSTMOVE);
			bus.debuffs.Clear();
			bus.buffs.Clear();
			bus.storedTierTwoAdjustments.Clear();
			// record the death as this unit's latest mini event
			MiniEvent miniEvent = new MiniEvent();
			miniEvent.tierThreeAdjustments = new Dictionary<int, TierThreeAdjustment>();
			// The death is keyed by entityId so KillUnit's check on miniEvents[0] finds this entry
			// and adds no second one.
			miniEvent.tierThreeAdjustments.Add(bus.entityId, new DeathAdjustment { parent = bus });
			if (!latestMiniEventsPerUnit.ContainsKey(bus.entityId))
			{
				latestMiniEventsPerUnit[bus.entityId] = new List<MiniEvent>();
			}
			latestMiniEventsPerUnit[bus.entityId].Add(miniEvent);
			latestNoticesPerUnit.Remove(bus.entityId);
		}
		// if you have something to do besides the default wait, or you have moved far enough, pop the queue
		else if (bus.premove != null || bus.currentlyChanneledAbility() != null || bus.isStunned)
		{
			SetLevelPhase(BattleSerializable.LevelPhaseType.PREMOVE);
		}
		else
		{
			// Counted per frame so a rollback can replay the same number of drain steps; see
			// ResumeTurn.
			chooseMoveSteps++;
			float timeSinceFrame = millisecondsSinceLastFrame / 1000;
			// The drain rate grows each frame while the unit waits, and the damage uses the grown
			// rate: the cost of idling rises faster than linearly with time. With a 1000 ms frame,
			// increase 2 and rate 5, the rate becomes 7 and 7 health is lost.
			float drainMultipliedPerSecond = settings.lifeDrainPerSecondIncrease * rules.healthDrainPerSecondIncreaseMultiplier * timeSinceFrame;
			currentHealthDrainPerSecond += drainMultipliedPerSecond;
			float totalDamage = currentHealthDrainPerSecond * timeSinceFrame;
			DoTimeDamage(totalDamage);
		}
	}

	// once the battle has ended, only the post-end phase may follow
	private void SetLevelPhase(BattleSerializable.LevelPhaseType levelPhase)
	{
		// Blocks every phase change after END except to POSTEND, so the flow calls made during win
		// handling, like ChooseMoveFlow, can't pull the battle back into play.
		if (battleData.levelPhase != BattleSerializable.LevelPhaseType.END
			|| levelPhase == BattleSerializable.LevelPhaseType.POSTEND)
		{
			battleData.levelPhase = levelPhase;
		}
	}

	private void PremoveFlow()
	{
		BattleUnitSerializable activeUnit = ActiveUnit;
		// the server's activation, if it has arrived, overrules our own premove
		bool overridden = netPeer != null
			&& netPeer.ApplyServerActivation(battleData.turnCounter, activeUnit);
		currentHealthDrainPerSecond = settings.lifeDrainPerSecond * rules.healthDrainPerSecondMultiplier;
		TurnActivation activation = new TurnActivation();
		activation.turn = battleData.turnCounter;
		activation.unitId = activeUnit.unitId;
		// Copied before the move runs, since DrainMoveQueueForActiveUnit clears the unit's
		// premove.
		activation.premove = Move.CopyOf(activeUnit.premove);
		activation.stunned = activeUnit.isStunned;
		activation.healthBefore = activeUnit.health;
		activation.predicted = netPeer != null && !overridden;
		if (activeUnit.isStunned)
		{
			latestMiniEventsPerUnit[activeUnit.entityId] = new List<MiniEvent>();
			latestNoticesPerUnit.Remove(activeUnit.entityId);
		}
		// don't execute for killed units (they have passives, abilities, and have to stay alive to do so)
		// direct from a stun to the end-of-turn clear
		if (activeUnit.health > 0 && !activeUnit.isStunned)
		{
			DrainMoveQueueForActiveUnit();
		}
		// the local state after the committed move
		activation.syncSummary = battleData.BuildSyncSummary();
		localActivations[activation.turn] = activation;
		TurnActivated?.Invoke(activation);
		netPeer?.OnLocalActivation(activation);
		if (pastEvents.ContainsKey(battleData.turnCounter))
		{
			List<BattleEvent> turnEvents = pastEvents[battleData.turnCounter];
			string logged = "ending " + activeUnit.unitId + "'s turn " + battleData.turnCounter + " last battle event \n[\n" + BattleEventsToString(turnEvents) + "]";
			LogEvent(logged);
			LogDebug("unit " + activeUnit.entityId + "'s health is " + activeUnit.health);
			LogDebug(logged);
		}
		// The turn counter rises here, before POSTMOVE; PostMoveFlow rotates the order after the
		// clock runs out.
		battleData.turnCounter++;
		SetLevelPhase(BattleSerializable.LevelPhaseType.POSTMOVE);
	}

	// report events that happened last turn
	public static string BattleEventsToString(
		List<BattleEvent> battleEvents)
	{
		string logged = "";
		foreach (BattleEvent bevent in battleEvents)
		{
			logged += "[" + bevent.ToString() + "]\n";
		}
		return logged;
	}

	private void PostMoveFlow()
	{
		if (minimumMoveTimer > 0)
		{
			return;
		}
		minimumMoveTimer = 0;
		ScoresChanged?.Invoke();
		// The acting unit is still at the head of the order, because PremoveFlow doesn't rotate
		// it.
		int lastActingUnitIdLocal = battleData.unitTurnOrder[0];
		lastActingUnitId = lastActingUnitIdLocal;
		// Records the last replayed server turn, not the local counter; Rollback compares it
		// against the target turn to decide whether the last actor's events survive.
		lastActingTurn = lastReplayedTurn;
		battleData.battleUnits[lastActingUnitIdLocal].OnTurnEnd(battleData);
		// end turn for first unit in line, putting them at end of the queue
		battleData.unitTurnOrder.RemoveAt(0);
		battleData.unitTurnOrder.Add(lastActingUnitIdLocal);
		TurnEnded?.Invoke(lastActingUnitIdLocal);
		// The next turn's countdown starts here, so PRECHOOSEMOVE runs right away while the
		// animation time is still counting.
		minimumMoveTimer = minimumMoveTimerMax;
		moveTimer = 0;
		timeDamageTaken = 0;
		if (CheckForWin())
		{
			return;
		}
		// if unit has no actions left, prechoosemove for next unit
		SetLevelPhase(BattleSerializable.LevelPhaseType.PRECHOOSEMOVE);
	}

	// the turn of a dead unit: the battle data moves the ghost
	private void GhostTurn(BattleUnitSerializable ghost)
	{
		ghostTurnHeld = false;
		int ghostTurn = battleData.turnCounter;
		// go with the server's activation if it has arrived
		bool overridden = netPeer != null
			&& netPeer.ApplyServerActivation(ghostTurn, ghost);
		TurnActivation activation = new TurnActivation();
		activation.turn = ghostTurn;
		activation.unitId = ghost.unitId;
		activation.ghost = true;
		// Only a ghost-type premove is reported; anything else a dead unit has queued is left out
		// of the activation.
		activation.premove = Move.IsGhostMove(ghost.premove) ? Move.CopyOf(ghost.premove) : null;
		activation.healthBefore = ghost.health;
		activation.predicted = netPeer != null && !overridden;
		bool moved = battleData.MoveGhost(ghost);
		AddToPastEvents(ghost.unitId, BattleConstants.BATTLE_EVENTS.UNIT_ACTION_ACTIVATION, activation.premove);
		if (moved)
		{
			LogDebug("ghost " + ghost.unitId + " walks to (" + ghost.gridX + ", " + ghost.gridZ + ") on turn " + ghostTurn);
		}
		activation.syncSummary = battleData.BuildSyncSummary();
		localActivations[ghostTurn] = activation;
		TurnActivated?.Invoke(activation);
		// the two-way check covers ghost turns too
		netPeer?.OnLocalActivation(activation);
		string logged = "ending " + ghost.unitId + "'s turn " + ghostTurn + " last battle event \n[\nGHOST " + Move.Describe(activation.premove) + "]";
		LogDebug(logged);
		LogEvent(logged);
		// A ghost turn skips PREMOVE and POSTMOVE, so it rotates the order and raises the counter
		// itself, with no wait for the clock.
		battleData.unitTurnOrder.RemoveAt(0);
		battleData.unitTurnOrder.Add(ghost.unitId);
		battleData.turnCounter++;
		SetLevelPhase(BattleSerializable.LevelPhaseType.PRECHOOSEMOVE);
		if (moved)
		{
			GhostMoved?.Invoke(ghost.unitId);
		}
	}

	// time damage against the active unit, adjusted by ObjectTimeDamage
	private void DoTimeDamage(float damage)
	{
		BattleUnitSerializable defender = ActiveUnit;
		damage = ObjectTimeDamage.Apply(battleData, defender, damage);
		timeDamageTaken += damage;
		TimeDamageDealt?.Invoke(defender, damage);
		float beforeDamage = defender.health;
		DoInvisiblePureDamage(damage, defender, false, true);
		if (defender.health <= 0)
		{
			LogDebug("unit " + defender.entityId + " died to time damage");
		}
		battleData.scoreboard.unitData[defender.entityId].timeDamageTaken += (beforeDamage - defender.health);
	}

	private void DoInvisiblePureDamage(float damage, BattleUnitSerializable defender, bool canKill, bool flagServerDeath)
	{
		defender.health -= damage;
		if (defender.health <= 0)
		{
			defender.health = 0;
			// With canKill false a networked client stops at 0.1 health and leaves the kill to the
			// server, which reports it through FlagServerDeath.
			if (isNetworkedClient && !canKill)
			{
				// a networked client leaves this kill to the server
				defender.health = 0.1f;
				return;
			}
			KillUnit(defender.entityId);
			if (flagServerDeath)
			{
				// mark the turn this death came from
				defender.serverDeathTurn = battleData.turnCounter;
				LogDebug("flagging unit " + defender.unitId + " and flagging for server death");
			}
			else
			{
				LogDebug("killing unit " + defender.unitId + " but not flagging for server death");
			}
		}
	}

	// undone on load... we will be loading a previous state here
	// we will destroy/save alternative states and start playing after the save
	public bool Rollback(int turnNumber, bool catchUp = true)
	{
		// States before the current round belong to a battle that has been reset, so going back
		// past roundStartTurn is refused.
		if (turnNumber < roundStartTurn)
		{
			LogDebug("can't roll back to turn " + turnNumber + ", its round is over. PROBABLY A PROBLEM");
			return false;
		}
		// Picks the earliest saved state at or after the asked-for turn, never past the present
		// turn, so a missing exact state falls forward to the nearest one kept.
		int targetTurn = -1;
		foreach (int turn in gameStates.Keys)
		{
			if (turn >= turnNumber && turn <= battleData.turnCounter)
			{
				if (targetTurn == -1 || turn < targetTurn)
				{
					targetTurn = turn;
				}
			}
		}
		if (targetTurn == -1)
		{
			LogDebug("can't roll back to turn " + turnNumber + ", no saved state at or after it. PROBABLY A PROBLEM");
			return false;
		}
		BattleSerializable.LevelPhaseType rollbackPhase = battleData.levelPhase;
		// at PRECHOOSEMOVE the state itself marks the turn it's about to
		// start; everywhere else resume at the last replayed turn
		int resumeTurn = rollbackPhase == BattleSerializable.LevelPhaseType.PRECHOOSEMOVE
			? battleData.turnCounter
			: lastReplayedTurn;
		float animationElapsed = moveTimer;
		bool mid = rollbackPhase == BattleSerializable.LevelPhaseType.PRECHOOSEMOVE
			|| rollbackPhase == BattleSerializable.LevelPhaseType.CHOOSEMOVE
			|| rollbackPhase == BattleSerializable.LevelPhaseType.AWAITSERVER
			|| rollbackPhase == BattleSerializable.LevelPhaseType.PREMOVE
			|| rollbackPhase == BattleSerializable.LevelPhaseType.POSTMOVE;
		// Only a rollback that lands after PRECHOOSEMOVE had run for this turn has a turn in
		// progress to resume; at PRECHOOSEMOVE itself nothing has happened yet.
		bool hadActed = mid && rollbackPhase != BattleSerializable.LevelPhaseType.PRECHOOSEMOVE;
		// The number of waiting frames only means something while in CHOOSEMOVE; ResumeTurn
		// replays exactly this many ChooseMoveFlow steps so the time damage matches.
		int waitedSteps = rollbackPhase == BattleSerializable.LevelPhaseType.CHOOSEMOVE ? chooseMoveSteps : 0;
		// The last actor's cosmetic events are kept only if its last action is older than the
		// target turn and no later local activation of that unit exists, which the replay would
		// redo.
		bool hasActedLongSince = lastActingTurn >= 0 && lastActingTurn < targetTurn;
		foreach (TurnActivation earlier in localActivations.Values)
		{
			if (earlier.unitId == lastActingUnitId && earlier.turn > lastActingTurn)
			{
				hasActedLongSince = false;
			}
		}
		string logged = "Rolling back to turn " + targetTurn + (targetTurn != turnNumber ? " (asked for " + turnNumber + ")" : "");
		rollbackTurn = targetTurn;
		rollbackCount++;
		LogEvent(logged);
		LogDebug(logged);
		// States after the target go, the target itself stays; activations go from the target on,
		// since its turn gets replayed and re-activated.
		RemoveKeysFrom(gameStates, targetTurn + 1);
		RemoveKeysFrom(replayFloors, targetTurn + 1);
		RemoveKeysFrom(localActivations, targetTurn);
		// The floor is the frontier saved with the target state, capped to targetTurn - 1 so the
		// target turn's own server messages are always replayed again after the load.
		lastReplayedTurn = replayFloors.TryGetValue(targetTurn, out int floor) ? Math.Min(floor, targetTurn - 1) : targetTurn - 1;
		LoadState((BattleSerializable)gameStates[targetTurn].CreateCopy());
		// A skewed resume is needed only when the rollback cut into a turn and the loaded state
		// sits at PRECHOOSEMOVE, the point FastForward can step from.
		bool resumeSkew = catchUp && mid && battleData.levelPhase == BattleSerializable.LevelPhaseType.PRECHOOSEMOVE;
		RolledBack?.Invoke(resumeSkew);
		netPeer?.OnRolledBack();
		// Deployment has no turns in flight, so the cached server messages are simply replayed.
		if (battleData.levelPhase == BattleSerializable.LevelPhaseType.DEPLOYMENT)
		{
			// nothing time-sensitive in flight, so just replay it, no
			// fast-forward, no elapsed hand-off
			ReplayCachedMessages();
		}
		// a rollback in the middle of a move fast-forwards back to the resume
		// turn and hands the elapsed clock over to whoever resumes the view
		else if (resumeSkew)
		{
			if (!hasActedLongSince)
			{
				if (latestMiniEventsPerUnit.ContainsKey(lastActingUnitId))
				{
					latestMiniEventsPerUnit[lastActingUnitId] = new List<MiniEvent>();
				}
				latestNoticesPerUnit.Remove(lastActingUnitId);
				lastActingTurn = -1;
			}
			// FastForward can itself trigger another rollback through replayed server messages; if
			// so the nested call already finished the job and this one must not touch the state.
			int firedBefore = rollbackCount;
			FastForward(resumeTurn);
			// the advance served a rewind of its own: this timeline is done
			if (rollbackCount != firedBefore)
			{
				return true;
			}
			RollbackResume served = new RollbackResume { sim = this, animationElapsed = animationElapsed };
			// a rollback that hit after the unit had acted resumes its turn
			if (hadActed && battleData.levelPhase == BattleSerializable.LevelPhaseType.PRECHOOSEMOVE)
			{
				served.resumeTurn = () => ResumeTurn(waitedSteps, animationElapsed);
			}
			CaughtUp?.Invoke(served);
			// Seek runs only once, so a CaughtUp handler that already seeked with its own step
			// callbacks makes this call a no-op; otherwise the clock is walked here with none.
			served.Seek(null, null);
			LogDebug("caught back up to turn " + battleData.turnCounter + " (" + battleData.levelPhase + "), view resumed " + animationElapsed + "ms into unit " + lastActingUnitId + "'s action" + (waitedSteps > 0 ? ", " + chooseMoveSteps + " of " + waitedSteps + " frames into the wait for a move" : ""));
		}
		return true;
	}

	// drop into the resumed phase and walk it down to where the clock left off
	private void ResumeTurn(int waitedSteps, float turnElapsed)
	{
		// Resumed steps use the saved step length, the same one SeekClock uses.
		millisecondsSinceLastFrame = stepMilliseconds;
		GameFlow();
		ApplyServerDeaths();
		if (battleData.levelPhase == BattleSerializable.LevelPhaseType.AWAITSERVER)
		{
			// The server wait picks up where the live wait left off; if it had already run out,
			// one more flow step lets it time out right away.
			awaitServerTimer = AWAIT_SERVER_TIMEOUT - turnElapsed;
			if (awaitServerTimer <= 0)
			{
				GameFlow();
				ApplyServerDeaths();
			}
		}
		// every frame the live game spent waiting on the move queue
		while (battleData.levelPhase == BattleSerializable.LevelPhaseType.CHOOSEMOVE && chooseMoveSteps < waitedSteps)
		{
			ChooseMoveFlow();
		}
	}

	// walk the clock from the reset point down to where the paused
	// clock left off, step by step as a live advance would
	private void SeekClock(float elapsed, Action beforeEachStep, Action<float> afterEachStep, Action afterFirstStep)
	{
		moveTimer = 0;
		minimumMoveTimer = minimumMoveTimerMax;
		float step = stepMilliseconds;
		// a phase can't legitimately outlast its own maximum by much - anything
		// past that is a corrupt elapsed value, and an uncapped loop would just
		// hang the handler instead
		float capped = Math.Min(elapsed, minimumMoveTimerMax + step);
		for (float t = step; t <= capped; t += step)
		{
			beforeEachStep?.Invoke();
			AdvanceClock(step);
			afterEachStep?.Invoke(step);
			// The resume runs right after the first step, so the resumed turn sees the clock
			// already counting.
			if (afterFirstStep != null)
			{
				afterFirstStep();
				afterFirstStep = null;
			}
		}
		// no step was taken, so the callback never fired - fire it here
		afterFirstStep?.Invoke();
		// Restores the real elapsed time, including any remainder below a whole step or past the
		// cap.
		moveTimer = elapsed;
	}

	// keep stepping the game flow until the local run reaches a resting phase
	// at or past the resume turn, or until another rollback takes over
	private void FastForward(int resumeTurn)
	{
		int firedBefore = rollbackCount;
		fastForwarding = true;
		try
		{
			// The loop is bounded at 10000 steps so a flow that never reaches a resting phase
			// can't hang.
			for (int safety = 0; safety < 10000; safety++)
			{
				BattleSerializable.LevelPhaseType phase = battleData.levelPhase;
				// Stops at the first PRECHOOSEMOVE at or past the resume turn; the view-driven
				// resume takes over from there.
				if (phase == BattleSerializable.LevelPhaseType.PRECHOOSEMOVE && battleData.turnCounter >= resumeTurn)
				{
					return;
				}
				// only these phases are stepped through here
				if (phase != BattleSerializable.LevelPhaseType.PRECHOOSEMOVE
					&& phase != BattleSerializable.LevelPhaseType.PREMOVE
					&& phase != BattleSerializable.LevelPhaseType.POSTMOVE)
				{
					return;
				}
				if (phase == BattleSerializable.LevelPhaseType.POSTMOVE)
				{
					// POSTMOVE waits on the clock, so the timer is forced to zero to let the turn
					// end at once.
					minimumMoveTimer = 0;
				}
				GameFlow();
				ApplyServerDeaths();
				if (rollbackCount != firedBefore)
				{
					return; // a rewind got here first and owns the rewrite
				}
			}
		}
		finally
		{
			fastForwarding = false;
		}
	}

	// potential problem: if two moves get added to the same unit on same frame? how?
	// AddToMoveQueue done first
	// mass deployment on same frame unlikely
	public void AddToPastEvents(int unitId, BattleConstants.BATTLE_EVENTS action, Move move)
	{
		BattleEvent battleEvent = new BattleEvent();
		battleEvent.action = action;
		battleEvent.move = move;
		battleEvent.unitId = unitId;
		battleEvent.moveTimer = moveTimer;
		battleEvent.turnCounter = battleData.turnCounter;
		if (!pastEvents.TryGetValue(battleData.turnCounter, out List<BattleEvent> pastEvent))
		{
			pastEvent = new List<BattleEvent>();
			pastEvents.Add(battleData.turnCounter, pastEvent);
		}
		pastEvent.Add(battleEvent);
	}

	public bool DeployUnit(int unitId, HexCoordinates gridPos, DirectionUtility.sideHexagonDirections hexDirection)
	{
		Dictionary<HexCoordinates, List<int>> playerCells = battleData.playerPositions;
		HexCoordinates lowestPos = map.GetLowestTile(gridPos);
		HexCoordinates highestPos = map.GetHighestTile(gridPos);
		bool unitExists = battleData.battleUnits.ContainsKey(unitId);
		// Deployment needs the right phase, a known and not yet deployed unit, a tile at most
		// height 4 and no player already on the lowest tile.
		if (battleData.levelPhase == BattleSerializable.LevelPhaseType.DEPLOYMENT
			&& unitExists
			&& !(highestPos == null || highestPos.Height > 4)
			&& !battleData.unitTurnOrder.Contains(unitId)
			&& !playerCells.ContainsKey(lowestPos))
		{
			battleData.DeployUnit(unitId, gridPos, hexDirection);
			UnitDeployed?.Invoke(unitId, gridPos, hexDirection);
			Move placeMove = new Move(BattleUnitSerializable.UnitAction.EMPTY, (sbyte)gridPos.x, (sbyte)gridPos.z, hexDirection);
			AddToPastEvents(unitId, BattleConstants.BATTLE_EVENTS.DEPLOY, placeMove);
			LogDebug("unit " + unitId + " successfully deployed");
			return true;
		}
		LogDebug("deployment failed. PROBABLY A PROBLEM");
		LogDebug("battleData.levelPhase " + battleData.levelPhase);
		LogDebug("unit exists " + unitExists);
		LogDebug("gridPos " + gridPos);
		LogDebug("battleData.unitTurnOrder contains " + battleData.unitTurnOrder.Contains(unitId));
		LogDebug("playerCells contains " + playerCells.ContainsKey(lowestPos));
		return false;
	}

	public bool CancelPremove(int unitId, bool confirmCancel)
	{
		BattleUnitSerializable bus = battleData.battleUnits[unitId];
		if (bus.premove != null)
		{
			BattleUnitSerializable activeUnit = ActiveUnit;
			// The active unit's premove can't change on a frame where its timer hits zero outside
			// PRECHOOSEMOVE and DEPLOYMENT, since it is about to be taken.
			if (minimumMoveTimer == 0
				&& bus.unitId == activeUnit.unitId
				&& battleData.levelPhase != BattleSerializable.LevelPhaseType.PRECHOOSEMOVE && battleData.levelPhase != BattleSerializable.LevelPhaseType.DEPLOYMENT)
			{
				// this only happens with 2 frame-perfect actions on 1 frame with 0 timer left
				LogDebug("premove is about to activate. only happens when we get 2 actions on same frame. PROBABLY A PROBLEM");
				return false;
			}
			if (battleData.levelPhase == BattleSerializable.LevelPhaseType.END || battleData.levelPhase == BattleSerializable.LevelPhaseType.POSTEND)
			{
				LogDebug("game is ending. blocking input");
				return false;
			}
			if (!battleData.unitTurnOrder.Contains(bus.unitId))
			{
				LogDebug("unit hasn't deployed PROBABLY A PROBLEM");
				return false;
			}
			LogDebug("battlemanager removed premove " + bus.premove + " successfully");
			// outside networked play the cancel confirms automatically
			if (confirmCancel || !isNetworkedClient)
			{
				bus.confirmedPremove = null;
			}
			bus.clientPremove = null;
			AddToPastEvents(unitId, BattleConstants.BATTLE_EVENTS.CLEAR_PREMOVE, null);
			PremoveChanged?.Invoke(unitId);
			return true;
		}
		return false;
	}

	public bool AddToMoveQueue(int unitId, Move move, bool confirmMove)
	{
		// A unit that already acted this turn can't queue on the same turn.
		if (pastEvents.ContainsKey(battleData.turnCounter))
		{
			foreach (BattleEvent battleEvent in pastEvents[battleData.turnCounter])
			{
				// the unit already activated on this turn: queueing now would
				// land on the same frame as its activation
				if (battleEvent.action == BattleConstants.BATTLE_EVENTS.UNIT_ACTION_ACTIVATION && battleEvent.unitId == unitId)
				{
					LogDebug("MAYBE A PROBLEM: trying to activate and queue move on the same frame");
					return false;
				}
			}
		}
		BattleUnitSerializable bus = battleData.battleUnits[unitId];
		Move moveCopy = new Move(move.action, move.moveDirection);
		if (bus.premove != null)
		{
			BattleUnitSerializable activeUnit = ActiveUnit;
			if (minimumMoveTimer == 0
				&& bus.unitId == activeUnit.unitId
				&& battleData.levelPhase != BattleSerializable.LevelPhaseType.PRECHOOSEMOVE && battleData.levelPhase != BattleSerializable.LevelPhaseType.DEPLOYMENT)
			{
				// this only happens with 2 frame-perfect actions on 1 frame with 0 timer left
				LogDebug("premove is about to activate. only happens when we get 2 actions on same frame. PROBABLY A PROBLEM");
				return false;
			}
			// Compared against a fresh copy of action and direction only, so resending the same
			// move is refused.
			if (bus.premove.Equals(moveCopy))
			{
				LogDebug("premove is the same PROBABLY A PROBLEM");
				return false;
			}
		}
		// add move pending validation, or for network games await validation
		if (!battleData.AddToMoveQueue(unitId, move, confirmMove))
		{
			LogDebug("battleData returning false");
			return false;
		}
		// The premove is set only after battleData accepts the move.
		bus.premove = move;
		AddToPastEvents(unitId, BattleConstants.BATTLE_EVENTS.UNIT_ACTION, move);
		PremoveChanged?.Invoke(unitId);
		LogDebug("battlemanager added premove [" + move.ToString() + "] for unit " + unitId + " successfully");
		return true;
	}

	// the handle a rollback gives whoever called it: the elapsed clock to
	// seek back to, and the resuming of the interrupted turn
	public class RollbackResume
	{
		public BattleSimulation sim;
		public float animationElapsed;
		// resumes the interrupted turn once the clock seek takes its first step
		public Action resumeTurn;

		/// <summary>
		/// Both flags make Seek and the resume one-shot, so neither the clock walk nor the resumed
		/// turn can run twice.
		/// </summary>
		private bool seeked;
		private bool resumed;

		// walks the simulation clock back up to the elapsed time; runs only
		// on the first call
		public void Seek(Action beforeEachStep, Action<float> afterEachStep)
		{
			if (seeked)
			{
				return;
			}
			seeked = true;
			sim.SeekClock(animationElapsed, beforeEachStep, afterEachStep, ResumeTurn);
		}

		private void ResumeTurn()
		{
			if (resumed)
			{
				return;
			}
			resumed = true;
			resumeTurn?.Invoke();
		}
	}
}
