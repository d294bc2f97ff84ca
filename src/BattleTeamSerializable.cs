using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// Battle team serializable, a meta class that represents a team in battle.
/// Contains a type/enum and a list of player serializables, usually that list will be 1 just
/// for the AI.
/// </summary>
[Serializable]
[SerializeAll]
public class BattleTeamSerializable : TyrantSerializable {

	/// <summary>
	/// The team type.
	/// </summary>
	public TeamUtility.TeamType teamType;

	/// <summary>
	/// List of battle players.
	/// </summary>
	public List<BattlePlayerSerializable> battlePlayers;

	public BattleTeamSerializable() {
		battlePlayers = new List<BattlePlayerSerializable>();
	}

	/// <summary>
	/// Check if a team is dead. If there exist units left alive, then the team is not dead.
	/// </summary>
	public bool teamDead() {

		// Alive means health above 0. A team with no players or no units counts as dead.
		foreach (BattlePlayerSerializable bp in battlePlayers)
			foreach (BattleUnitSerializable bus in bp.units)
				if (bus.health > 0)
					return false;
		return true;
	}
}
