using System;
using System.Collections.Generic;
using System.Xml.Serialization;

[Serializable]
[SerializeAll]
public class BattlePlayerSerializable:TyrantSerializable{
	public int playerId;
	public string playerName;
	public bool hasLoadedIntoLevel;
	
	public List<BattleUnitSerializable> units;
	
	/// <summary>
	/// Never serialized or copied, so cloned battles hold no secret.
	/// </summary>
	[NonSerialized()]
	[XmlIgnore()]
	[DoNotSerialize]
	public string playerSecret;
	

	public BattlePlayerSerializable(){
		units = new List<BattleUnitSerializable>();
	}
	
	/// <summary>
	/// Chains to the parameterless constructor so the unit list exists.
	/// </summary>
	public BattlePlayerSerializable(int playerId, string playerName):this(){
		this.playerId = playerId;
		this.playerName = playerName;
	}

	public int NumberOfAliveUnits(){
		int returnValue = 0;
		for(int i=0;i<units.Count;i++){
			// Units at 0 or negative health count as dead.
			if(units[i].health > 0){
				returnValue+=1;
			}
		}
		return returnValue;
	}
}
