/*
 * Holds a map's cell list and name, and saves and loads them as XML. Both Load overloads end in
 * LoadFromXML, which parses through the base class. It then throws SettingLoadException for any
 * map whose cells exceed the size limits. Save writes a copy whose mapName comes from the file
 * name, so the saved name follows the path and this object's own mapName is left untouched.
 */
using System;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
[SerializeAll]
public class HexCellDataList : TyrantSerializable {
    [XmlArray("HexCellDataList")]
    [XmlArrayItem("HexCellData")]
    public List<HexCellData> hexCellDataList;
    public string mapName;

    public HexCellDataList() {
    }

    public HexCellDataList(List<HexCellData> hexCellDataList) {
        this.hexCellDataList = hexCellDataList;
    }

    public bool ValidateAgainstSettingsConstants() {
        // verify that no dimensions are larger than settings allow
        foreach (HexCellData hCd in hexCellDataList) {
            HexCoordinates hC = hCd.coordinates;
            // x and z are bounded at twice MAX_MAP_SIZE in either sign, but height is capped from
            // above only, so negative heights pass.
            if (Mathf.Abs(hC.x) > SettingsConstants.MAX_MAP_SIZE * 2 || 
                Mathf.Abs(hC.z) > SettingsConstants.MAX_MAP_SIZE * 2 || 
                hC.Height > SettingsConstants.MAX_MAP_HEIGHT
            ) {
                return false;
            }
        }
        return true;
    }

    // Save to xml file
    public void Save(string path) {
        HexCellDataList hCDList = new HexCellDataList(hexCellDataList);
        hCDList.mapName = Path.GetFileNameWithoutExtension(path);
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Indent = true;
        settings.OmitXmlDeclaration = true;
        // Create empty namespace
        XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
        // An empty prefix mapped to an empty namespace keeps the serializer from adding its
        // default xsi and xsd declarations to the root.
        ns.Add("", ""); 
        using (XmlWriter writer = XmlWriter.Create(path, settings)) {
			XmlSerializer serializer = new XmlSerializer(typeof(HexCellDataList));
            serializer.Serialize(writer, hCDList, ns);
        }
    }

    // Overload: Load default xml file
    public HexCellDataList Load() {
        string xml = (Resources.Load("Settings/defaultMap") as TextAsset).text;
        return (HexCellDataList)LoadFromXML(xml);
        // will throw an exception if it can't be loaded...
    }

    // Load from xml file
    public HexCellDataList Load(string path) {
        // Deserialize hexCellDataList from given path
        XmlSerializer serializer = new XmlSerializer(typeof(HexCellDataList));
        try {
            using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read)) {
                XmlDocument doc = new XmlDocument();
                // A null resolver keeps the document from fetching external entities or DTDs while
                // loading.
                doc.XmlResolver = null;
                doc.Load(fileStream);
                string xml = doc.InnerXml;
                return (HexCellDataList)LoadFromXML(xml);
            }
        } catch (Exception) {
            // Any failure here, whether a missing file, bad XML or failed validation, surfaces as
            // this one exception type and message.
            throw new SettingLoadException("Settings failed validation");
        }
    }

    public override object LoadFromXML(string xml) {
        HexCellDataList returnObj = (HexCellDataList)base.LoadFromXML(xml);
        if (!returnObj.ValidateAgainstSettingsConstants())
            throw new SettingLoadException("Settings failed validation");
        return returnObj;
    }
}
