using System;
using System.Collections.Generic;

[Serializable]
[SerializeAll]
public class BattleTeamSerializable:TyrantSerializable{
	public TeamUtility.TeamType teamType;
	public List<BattlePlayerSerializable> battlePlayers;

	public BattleTeamSerializable(){
		battlePlayers = new List<BattlePlayerSerializable>();
	}

	/// <summary>
	/// A team with no players or units counts as dead.
	/// </summary>
	public bool teamDead(){
		foreach(var player in battlePlayers){
			foreach(var unit in player.units){
				if(unit.health > 0){
					return false;
				}
			}
		}
		return true;
	}
}
