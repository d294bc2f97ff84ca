/*
 * Holds the data for one heal: the healer, the target, the amount, the origin kind and an integer
 * heal type. The public cancelled field starts false.
 */
using MoonSharp.Interpreter;

public class HealEvent {
	public BattleUnitSerializable healer;
	public BattleUnitSerializable target;
	public float amount;
	public AbilityUtility.DamageOriginType originType;
	public int healType;
	public bool cancelled = false;

	public HealEvent(BattleUnitSerializable healer, BattleUnitSerializable target, float amount, AbilityUtility.DamageOriginType originType, int healType) {
		this.healer = healer;
		this.target = target;
		this.amount = amount;
		this.originType = originType;
		this.healType = healType;
	}
}
