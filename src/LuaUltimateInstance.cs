using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using MoonSharp.Interpreter;

/// <summary>
/// An ultimate whose behaviour is a Lua content entry (abilities/ with ultimate = true). The same
/// hooks as LuaAbilityInstance, plus onUnleash for the turn it goes off; the ultimate's own aiming
/// stays in the default onMiniExecute.
/// </summary>
[Serializable]
[SerializeAll]
public class LuaUltimateInstance : UltimateInstance, ILuaAbility
{
	/// <summary>
	/// The content key; when null, the key of id in the content given to Bind.
	/// </summary>
	public string scriptKey;
	public LuaState state;

	[NonSerialized][XmlIgnore][DoNotSerialize] private ContentScript script;

	[XmlIgnore][DoNotSerialize] public string ScriptKey { get { return scriptKey ?? (script == null ? null : script.Key); } }
	[XmlIgnore][DoNotSerialize] public LuaState State { get { return state; } }
	[XmlIgnore][DoNotSerialize] public ContentScript Script { get { return script; } }

	/// <summary>
	/// Safe to repeat: finds the script again, keeps the state and its vars.
	/// </summary>
	public void Bind(RulesContent content) {
		script = content.Find(RulesContent.ABILITY, scriptKey ?? content.Key(RulesContent.ABILITY, (int) id));
		if (state == null)
			state = new LuaState();
		if (script != null)
			LuaAbilityHooks.ReadMoveType(this, script);
	}

	public override void GrabProperties(GameSettings rules) {
		base.GrabProperties(rules);
		Bind(rules.Content);
		if (script != null)
			LuaAbilityHooks.Init(this);
	}

	public override void clearState() {
		base.clearState();
		LuaAbilityHooks.Clear(this);
	}

	public override bool CanRecast() {
		return LuaAbilityHooks.CanRecast(this, base.CanRecast);
	}

	public override void OnTurnBegin(BattleSerializable bs) {
		if (!LuaAbilityHooks.TurnBegin(this, bs))
			base.OnTurnBegin(bs);
	}

	/// <summary>
	/// A channel's later casts go through the channel trio, which keeps the channel bookkeeping;
	/// HandleChannelLogic has set the flags for this cast (a recast skips it, so its flags are old).
	/// </summary>
	protected override void KickOffInternal(Move move, BattleSerializable bs, bool showFullDisplay) {
		if (!recastingThisCast && releasingChannelThisCast)
			ReleaseChannel(move, bs, showFullDisplay);
		else if (!recastingThisCast && fizzlingChannelThisCast)
			FizzleChannel(move, bs, showFullDisplay);
		else if (!recastingThisCast && continuingChannelThisCast)
			ContinueChannel(move, bs, showFullDisplay);
		else
			Cast(move, bs);
	}

	// Each channel hook falls back to the plain cast, where self.releasing/fizzling/continuing
	// tell the casts apart.
	protected override void ReleaseChannelInternal(Move move, BattleSerializable bs, bool showFullDisplay) {
		if (!LuaAbilityHooks.Move(this, "onReleaseChannel", move, bs))
			Cast(move, bs);
	}

	protected override void FizzleChannelInternal(Move move, BattleSerializable bs, bool showFullDisplay) {
		if (!LuaAbilityHooks.Move(this, "onFizzleChannel", move, bs))
			Cast(move, bs);
	}

	protected override void ContinueChannelInternal(Move move, BattleSerializable bs, bool showFullDisplay) {
		if (!LuaAbilityHooks.Move(this, "onContinueChannel", move, bs))
			Cast(move, bs);
	}

	private void Cast(Move move, BattleSerializable bs) {
		if (!LuaAbilityHooks.Move(this, "onCast", move, bs))
			BaseCast(move, bs);
	}

	public void BaseCast(Move move, BattleSerializable bs) {
		base.KickOffInternal(move, bs, false);
	}

	public override SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> OnMiniExecute(AbilityAdjustment unitAdjustment, BattleSerializable bs) {
		return LuaAbilityHooks.Adjust(this, "onMiniExecute", unitAdjustment, bs, base.OnMiniExecute);
	}

	public override SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> NextTurnExecute(AbilityAdjustment unitAdjustment, BattleSerializable bs) {
		return LuaAbilityHooks.Adjust(this, "onNextTurn", unitAdjustment, bs, base.NextTurnExecute);
	}

	public override SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> PostNextTurnExecute(AbilityAdjustment unitAdjustment, BattleSerializable bs) {
		return LuaAbilityHooks.Adjust(this, "onPostNextTurn", unitAdjustment, bs, base.PostNextTurnExecute);
	}

	public override SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> OnPostMovementExecute(PostMovementAdjustment unitAdjustment, BattleSerializable bs) {
		return LuaAbilityHooks.Adjust(this, "onPostMovement", unitAdjustment, bs, base.OnPostMovementExecute);
	}

	/// <summary>
	/// The game's code for an adjust hook, by the hook's name.
	/// </summary>
	public SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> BaseAdjust(string hook, Adjustment adjustment, BattleSerializable bs) {
		switch (hook) {
		case "onMiniExecute":
			return base.OnMiniExecute((AbilityAdjustment) adjustment, bs);
		case "onNextTurn":
			return base.NextTurnExecute((AbilityAdjustment) adjustment, bs);
		case "onPostNextTurn":
			return base.PostNextTurnExecute((AbilityAdjustment) adjustment, bs);
		case "onPostMovement":
			return base.OnPostMovementExecute((PostMovementAdjustment) adjustment, bs);
		default:
			throw new ScriptRuntimeException("defaultAdjust: no adjust hook '" + hook + "' (onMiniExecute, onNextTurn, onPostNextTurn, onPostMovement)");
		}
	}

	protected override bool TileHeightOkayWalk(BattleSerializable bs, HexCoordinates startPos, HexCoordinates endPos) {
		return HeightOkay(false, bs, startPos, endPos);
	}

	protected override bool TileHeightOkayCast(BattleSerializable bs, HexCoordinates startPos, HexCoordinates endPos) {
		return HeightOkay(true, bs, startPos, endPos);
	}

	public bool HeightOkay(bool cast, BattleSerializable bs, HexCoordinates a, HexCoordinates b) {
		return LuaAbilityHooks.Height(this, cast ? "heightOkayCast" : "heightOkayWalk", bs, a, b,
			(x, y, z) => BaseHeightOkay(cast, x, y, z));
	}

	public bool BaseHeightOkay(bool cast, BattleSerializable bs, HexCoordinates a, HexCoordinates b) {
		return cast ? base.TileHeightOkayCast(bs, a, b) : base.TileHeightOkayWalk(bs, a, b);
	}

	/// <summary>
	/// onUnleash(self, battle) returns the tiles; no hook, no tiles.
	/// </summary>
	protected override SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> Unleash(BattleSerializable bs) {
		if (script == null || !script.Has("onUnleash"))
			return null;
		BattleLua battle = new BattleLua(script.Lua, bs);
		return TilesLua.FromHook(script.Call("onUnleash", UserData.Create(new AbilityLua(battle, this)),
			UserData.Create(battle)));
	}
}
