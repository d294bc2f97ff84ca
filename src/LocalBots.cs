/*
 * Lets each local bot play once per Play call, rotating which bot starts and moving bots that
 * report Hurried ahead of the rest. Each bot's Play returns the time it used, which is subtracted
 * from the budget handed to the next bot; one bot throwing is logged and the rest still play.
 */
using System;
using System.Collections.Generic;

public class LocalBots {

	public readonly List<BattleBot> bots = new List<BattleBot>();
	public float  thinkingMillisecondsPerStep = 6;

	private int firstBot = 0;

	public void Play(BattleSimulation sim, float milliseconds) {

		if (bots.Count == 0)
			return;
		SimulationBotHands hands = new SimulationBotHands(sim);

		// With three bots and firstBot at 0, this call starts at bot 1, the next at bot 2, then
		// bot 0.
		firstBot = (firstBot + 1) % bots.Count;
		List<BattleBot> hurrieds = new List<BattleBot>();
		List<BattleBot> rest = new List<BattleBot>();
		for (int i = 0; i < bots.Count; i++) {
			BattleBot bot = bots[(firstBot + i) % bots.Count];
			(bot.Hurried(sim) ? hurrieds : rest).Add(bot);
		}
		hurrieds.AddRange(rest);

		float millisecondsThisStep = thinkingMillisecondsPerStep;
		foreach (BattleBot bot in hurrieds)
			try {
				millisecondsThisStep -= bot.Play(sim, hands, milliseconds, millisecondsThisStep);
			} catch (Exception e) {
				UnityEngine.Debug.LogException(e);
			}
	}
}
