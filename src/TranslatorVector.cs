/*
 * Serializable set of fields that sum up one move: the applied force, the resulting movement, the
 * move type, jump and fall limits, and tiles per turn.
 */
using System;
using System.Xml.Serialization;
using Serialization;

/// <summary>
/// Directional summary of a move.
/// </summary>
[Serializable]
[SerializeAll]
public class TranslatorVector : TyrantSerializable {
	public MoveDirection force;
	public MoveDirection actualMovement;
	public MoveType moveType;
	public int jump;
	public int fall;
	public int tilesPerTurn;
	public bool showRestOfLine;
}
