using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// Player serializable.
/// A representation of a player playing a team. Can be replaed with the AI.
/// </summary>
[Serializable]
[SerializeAll]
public class BattlePlayerSerializable : TyrantSerializable {

	public int playerId;
	public string playerName;

	/// <summary>
	/// This player's secret, known only by them.
	/// Used to authenticate their requests.
	/// Never transmitted or communicated.
	/// </summary>
	[NonSerialized]
	[XmlIgnore]
	[DoNotSerialize]
	public string playerSecret;

	public bool hasLoadedIntoLevel;

	/// <summary>
	/// Units for player.
	/// </summary>
	public List<BattleUnitSerializable> units;

	/// <summary>
	/// BattleCloner calls this constructor. Fields marked DoNotSerialize, such as the secret, stay
	/// null on a copy.
	/// </summary>
	public BattlePlayerSerializable() {
		units = new List<BattleUnitSerializable>();
	}

	public BattlePlayerSerializable(int playerId, string playerName): this() {
		this.playerId   = playerId;
		this.playerName = playerName;
	}

	/// <summary>
	/// Number of alive units.
	/// </summary>
	public int NumberOfAliveUnits() {
		int aliveCount = 0;
		// Only health above 0 counts as alive; zero or negative counts as dead.
		for (int i = 0; i < units.Count; i++)
			if (units[i].health > 0)
				aliveCount++;
		return aliveCount;
	}
}
