using System;
using System.Xml;
using System.Xml.Serialization;
using GameCommons.CustomContent;
using UnityEngine;

[Serializable]
[SerializeAll]
public class HexCellData : TyrantSerializable {
    public HexCoordinates coordinates;
    public int red;
    public int blue;
    public int green;

    // Xml.Serialize ignore this because it can't serialize Color
    [XmlIgnore]
    public Color color {
        // Each channel is kept as a whole percentage, so 0.5 is stored as 50 and finer detail is
        // rounded away.
        get { return new Color(red/100f, green/100f, blue/100f); } // 'f' is 0-1 system in Unity, exploit to transfer color to xml
        set { // used in editor
            red = Mathf.RoundToInt(value.r*100);
            blue = Mathf.RoundToInt(value.b*100);
            green = Mathf.RoundToInt(value.g*100);
        }
    }

    /// <summary>
    /// Runs the loaded percentages back through the setter, rounding them to whole numbers again.
    /// </summary>
    public override void PostLoadInit() {
        base.PostLoadInit();
        color = new Color(red/100f, green/100f, blue/100f);
    }
}
