/*
 * Holds the data for one instance of damage: who deals it, who takes it, how much, from which hex
 * and origin kind, and whether it flanks. The public cancelled field starts false and any holder
 * of the event may set it.
 */
using MoonSharp.Interpreter;

public class DamageEvent {
	public BattleUnitSerializable attacker;
	public BattleUnitSerializable defender;
	public float amount;
	public HexCoordinates origin;
	public bool flanking;
	public AbilityUtility.DamageOriginType originType;
	public int damageType;
	public bool cancelled = false;

	public DamageEvent(BattleUnitSerializable attacker, BattleUnitSerializable defender, float amount, HexCoordinates origin, bool flanking, AbilityUtility.DamageOriginType originType, int damageType) {
		this.attacker = attacker;
		this.defender = defender;
		this.amount = amount;
		this.origin = origin;
		this.flanking = flanking;
		this.originType = originType;
		this.damageType = damageType;
	}
}
