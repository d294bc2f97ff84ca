/// <summary>
/// Commands a bot issues for a unit id: deploy it on a tile with a facing, or set or cancel a
/// premove.
/// </summary>
public interface IBattleBotHands
{
	void Deploy(int unitId, HexCoordinates tile, DirectionUtility.sideHexagonDirections facing);

	void Premove(int unitId, Move move);

	void CancelPremove(int unitId);
}
