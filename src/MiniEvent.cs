/*
 * Groups tiered adjustments keyed by unit id. Tier two holds a list per unit, while tiers one and
 * three hold at most one per unit. ToString reports only the tier-one entries, one line per unit
 * with the adjustment's type and XML.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

public class MiniEvent
{
	public Dictionary<int, TierOneAdjustment> tierOneAdjustments;
	public Dictionary<int, List<TierTwoAdjustment>> tierTwoAdjustments;
    public Dictionary<int, TierThreeAdjustment> tierThreeAdjustments;

	public MiniEvent() {
        tierOneAdjustments = new Dictionary<int, TierOneAdjustment>();
        tierTwoAdjustments = new Dictionary<int, List<TierTwoAdjustment>>();
        tierThreeAdjustments = new Dictionary<int, TierThreeAdjustment>();
    }

    public override string ToString() {
        string str = "";
		foreach(KeyValuePair<int, TierOneAdjustment> kvp in tierOneAdjustments) {
            str += "unit " + kvp.Key + " gets adjusted by " + kvp.Value.GetType() + " " + kvp.Value.tileAdjustment.ToXML() + "\n";
        }
        return str;
    }
}
