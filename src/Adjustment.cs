/*
 * Base of the queued battle changes: each adjustment carries its parent entity, a tileAdjustment
 * vector and a castTiles dictionary of highlighted tiles. ProcessAdjustment applies the change and
 * usually replaces castTiles with what the ability, effect or move returned, which can be null
 * from base hooks. The tier subclasses group adjustments; units accept them through
 * AddTierOneAdjustment and AddTierThreeAdjustment. Constructors start castTiles and newObjects
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

public abstract class Adjustment
{
	// Used for identifying things we are adjusting
	[NonSerialized][System.Xml.Serialization.XmlIgnore][DoNotSerialize] public EntitySerializable parent;
	[NonSerialized][System.Xml.Serialization.XmlIgnore][DoNotSerialize] public SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>> castTiles;
	public TranslatorVector tileAdjustment;
	
	public Adjustment() {
		this.castTiles = new SerializableDictionary<TileIndicatorUtility.tileIndicatorType, List<HexCoordinates>>();
	}
	
	public abstract void ProcessAdjustment(BattleSerializable bs);
}
public abstract class TierOneAdjustment : Adjustment
{
	[NonSerialized][System.Xml.Serialization.XmlIgnore][DoNotSerialize] public DirectionUtility.sideHexagonDirections? tileFacing = null;
	[NonSerialized][System.Xml.Serialization.XmlIgnore][DoNotSerialize] public List<Tuple<HexCoordinates, AbilityObjectSerializable>> newObjects;

	public TierOneAdjustment() {
		this.newObjects = new List<Tuple<HexCoordinates, AbilityObjectSerializable>>();
	}
}
public abstract class TierTwoAdjustment : Adjustment
{
	
}
public abstract class TierThreeAdjustment : Adjustment
{
}
