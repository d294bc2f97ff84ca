/// <summary>
/// Lua-scripted ability that exposes base versions of casting, adjustment and height checks
/// alongside HeightOkay. BaseAdjust takes a hook string and returns, for each tile indicator type,
/// a list of hex coordinates. Both height checks compare two coordinates, with a flag for whether
/// the check is for a cast.
/// </summary>
public interface ILuaAbility : ILuaScripted
{
	void BaseCast(Move move, BattleSerializable bs);

	SerializableDictionary<TileIndicatorUtility.tileIndicatorType, System.Collections.Generic.List<HexCoordinates>> BaseAdjust(string hook, Adjustment adjustment, BattleSerializable bs);

	bool BaseHeightOkay(bool cast, BattleSerializable bs, HexCoordinates a, HexCoordinates b);

	bool HeightOkay(bool cast, BattleSerializable bs, HexCoordinates a, HexCoordinates b);
}
