/*
 * Holds the rules of one match, from map size and player counts through damage multipliers to the
 * ability, passive, job, gender and effect tables, and reads and writes them as XML. LoadFromXML
 * first merges in the bundled default settings and then deserializes. It then range-checks the
 * numbers against SettingsConstants and, when they all pass, rebuilds the lookup maps, applies
 * scripted content and raises the static Loaded event. Content resolves the rules content from
 * gameTypeHash, where an empty hash stands for the standard rules. MakeCurrent publishes the
 * tables through their static instance fields, so it should run after the maps are built.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

[Serializable]
[SerializeAll]
public class GameSettings : TyrantSerializable
{
    public string gameName;
    public string gamePassword;
    public bool captureGameLogs = true;
    public bool sendGameLogs = true;

    public int mapSize;
    public int pointsToWin;
    public int players;
    public int teams;
    public int unitsPerPlayer;
    public int flankingArc;
    public int visionRadius;
    public int visionOffset;
    public int ghostVisionRadius = 2;

    public float healthDrainPerSecondMultiplier;
    public float initialHealthDrainHitMultiplier;
    public float healthDrainPerSecondIncreaseMultiplier;
    public float damageHealingMultiplier;

    public float flankingMultiplier;

    public float friendlyFirePenaltyMultiplier;
    public float friendlyFireMultiplier;

    public PointSystemTypes pointAccumulation;
    public bool archetypeUnique;
    public bool classUnique;

    public bool fogOfWar;
    public bool preMoves;
    public bool friendlyFire;

    public float gameSpeed;

    public bool skipTurnWhenNoPremove;

    public AbilitiesMeta abilitiesMeta;
    public PassivesMeta passivesMeta;
    public JobsMeta jobsMeta;
    public GendersMeta gendersMeta;
    /// <summary>
    /// Not serialized. BuildMaps creates a new instance from the passive table each time it runs.
    /// </summary>
    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    public EffectsMeta effectsMeta;

    //lua scripted contents

    public string gameTypeHash = "";
    public string gameTypeName = "";

    public string baseContentHash = "";
    [XmlIgnore]
    [DoNotSerialize]
    public bool BaseContentDiffers {
      get {
        return !string.IsNullOrEmpty(baseContentHash)
          && baseContentHash != ContentSource.Base.Hash;
      }
    }

    [NonSerialized]
    [XmlIgnore]
    [DoNotSerialize]
    RulesContent content = null;
    [XmlIgnore]
    [DoNotSerialize]
    public RulesContent Content {
      get {
        // A found entry is cached. When the lookup fails, the base content is returned but not
        // cached, so the next read tries the library again.
        if (content == null) {
          content = GameTypeLibrary.Content(gameTypeHash);
          if (content == null) {
            // Missing? Then use base as a fallback.
            return RulesContent.Base;
          }
        }
        return content;
      }
      set { content = value; }
    }

    /// <summary>
    /// Drops the cached content and rebuilds every map, so the next Content read repeats the
    /// lookup.
    /// </summary>
    public void ReloadContent() {
      content = null;
      RefreshMaps();
    }

    [XmlIgnore]
    [DoNotSerialize]
    public bool ContentMissing {
      // True when a hash is set but the library holds no entry for it.
      get {
        return !string.IsNullOrEmpty(gameTypeHash)
          && GameTypeLibrary.Find(gameTypeHash) == null;
      }
    }

    /// <summary>
    /// Static, so subscribers hear about every instance whose maps are refreshed.
    /// </summary>
    public static event Action<GameSettings> Loaded;
    /// <summary>
    /// Rebuilds the maps, logs any problems the validator finds, then passes this instance to the
    /// Loaded subscribers.
    /// </summary>
    public void RefreshMaps()
    {
        BuildMaps();

        MetaValidator.LogProblems(this);

        if (Loaded != null) {
          Loaded(this);
        }
    }

    /// <summary>
    /// Jobs are built after abilities and passives because their map takes both tables. The effects
    /// table is then rebuilt from the passive table.
    /// </summary>
    public void BuildMaps()
    {
        abilitiesMeta.RefreshMap();
        passivesMeta.RefreshMap();
        jobsMeta.RefreshMap(abilitiesMeta, passivesMeta);
        gendersMeta.RefreshMap();
        effectsMeta = new EffectsMeta();
        effectsMeta.RefreshMap(passivesMeta);

        // Applied last so scripted content can override everything else.
        ScriptedContent.Apply(this);
    }

    //It may be a temporary workaround to call this after load is called on the person's settings
    public void MakeCurrent()
    {
        AbilitiesMeta.instance = abilitiesMeta;
        PassivesMeta.instance = passivesMeta;
        JobsMeta.instance = jobsMeta;
        GendersMeta.instance = gendersMeta;
        EffectsMeta.instance = effectsMeta;
    }

    /// <summary>
    /// Reads the bundled defaults resource and returns a new instance through LoadFromXML, so it is
    /// merged and validated like any other input. This instance is left unchanged.
    /// </summary>
    public GameSettings Load()
    {
        string defaultSettingsFilePath = "Settings/defaultGameSettings";
        var asset = Resources.Load(defaultSettingsFilePath) as TextAsset;
        string xml = asset.text;
        return (GameSettings)LoadFromXML(xml);
    }

    /// <summary>
    /// Parses the file with external resolution turned off, then passes the text through
    /// LoadFromXML. Any failure, whether in reading, parsing or validation, is rethrown as
    /// SettingLoadException with the same message.
    /// </summary>
    public GameSettings Load(string path)
    {
        XmlSerializer serializer = new XmlSerializer(typeof(GameSettings));
        try
        {
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                XmlDocument xmlDoc = new XmlDocument();//* create an xml document object.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(file);
                string xml = xmlDoc.InnerXml;
                return (GameSettings)LoadFromXML(xml);
            }
        }
        catch (Exception)
        {
            throw new SettingLoadException("Settings failed validation");
        }
    }

    /// <summary>
    /// Writes indented XML without a declaration. The empty prefix mapping keeps the serializer
    /// from adding its default namespace declarations to the root.
    /// </summary>
    public void Save(string path)
    {
        XmlWriterSettings ws = new XmlWriterSettings();
        ws.Indent = true;
        ws.OmitXmlDeclaration = true;
        using (XmlWriter writer = XmlWriter.Create(path, ws))
        {
            XmlSerializer serializer = new XmlSerializer(this.GetType());
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();

            ns.Add("", "");
            serializer.Serialize(writer, this, ns);
        }
    }

    /// <summary>
    /// Defaults are merged before the base deserializer runs, so elements missing from the input
    /// take the default file's values instead of the type's field defaults.
    /// </summary>
    public override object LoadFromXML(string xml)
    {
        GameSettings result = (GameSettings)base.LoadFromXML(WithDefaults(xml));
        if (!result.ValidateAgainstSettingsConstantsAndRefresh())
        {
            throw new SettingLoadException("Settings failed validation");
        }
        return result;
    }

    /// <summary>
    /// Binary input skips the defaults merge; only the range validation and the map refresh apply.
    /// </summary>
    public override object LoadFromByteArray(byte[] byteArray)
    {
        GameSettings result = (GameSettings)base.LoadFromByteArray(byteArray);
        if (!result.ValidateAgainstSettingsConstantsAndRefresh())
        {
            throw new SettingLoadException("Settings failed validation");
        }
        return result;
    }

    /// <summary>
    /// Rejects any game name containing a dot, then checks each number against inclusive bounds, so
    /// a value equal to its MIN or MAX passes. The first failure returns false before RefreshMaps
    /// runs, so that instance's maps are not built.
    /// </summary>
    public bool ValidateAgainstSettingsConstantsAndRefresh()
    {
        if (gameName.Contains(".")) { return false; }
        if ((mapSize < SettingsConstants.MIN_MAP_SIZE) || (mapSize > SettingsConstants.MAX_MAP_SIZE)) { return false; }
        if ((pointsToWin < SettingsConstants.MIN_POINTS_TO_WIN) || (pointsToWin > SettingsConstants.MAX_POINTS_TO_WIN)) { return false; }
        if ((players < SettingsConstants.MIN_PLAYERS) || (players > SettingsConstants.MAX_PLAYERS)) { return false; }
        if ((teams < SettingsConstants.MIN_TEAMS) || (teams > SettingsConstants.MAX_TEAMS)) { return false; }
        if ((unitsPerPlayer < SettingsConstants.MIN_UNITS_PER_PLAYER) || (unitsPerPlayer > SettingsConstants.MAX_UNITS_PER_PLAYER)) { return false; }
        if ((healthDrainPerSecondMultiplier < SettingsConstants.MIN_HEALTH_DRAIN_MULTIPLIER) || (healthDrainPerSecondMultiplier > SettingsConstants.MAX_HEALTH_DRAIN_MULTIPLIER)) { return false; }
        if ((damageHealingMultiplier < SettingsConstants.MIN_DAMAGE_HEALING_MULTIPLIER) || (damageHealingMultiplier > SettingsConstants.MAX_DAMAGE_HEALING_MULTIPLIER)) { return false; }
        if ((friendlyFireMultiplier < SettingsConstants.MIN_FRIENDLY_FIRE_MULTIPLIER) || (friendlyFireMultiplier > SettingsConstants.MAX_FRIENDLY_FIRE_MULTIPLIER)) { return false; }
        if ((friendlyFirePenaltyMultiplier < SettingsConstants.MIN_FRIENDLY_FIRE_PENALTY_MULTIPLIER) || (friendlyFirePenaltyMultiplier > SettingsConstants.MAX_FRIENDLY_FIRE_PENALTY_MULTIPLIER)) { return false; }
        if ((flankingMultiplier < SettingsConstants.MIN_FLANKING_MULTIPLIER) || (flankingMultiplier > SettingsConstants.MAX_FLANKING_MULTIPLIER)) { return false; }
        if ((flankingArc < SettingsConstants.MIN_FLANKING_ARC) || (flankingArc > SettingsConstants.MAX_FLANKING_ARC)) { return false; }
        if ((visionRadius < SettingsConstants.MIN_VISION_RADIUS) || (visionRadius > SettingsConstants.MAX_VISION_RADIUS)) { return false; }
        if ((visionOffset < SettingsConstants.MIN_VISION_OFFSET) || (visionOffset > SettingsConstants.MAX_VISION_OFFSET)) { return false; }
        if ((ghostVisionRadius < SettingsConstants.MIN_GHOST_VISION_RADIUS) || (ghostVisionRadius > SettingsConstants.MAX_GHOST_VISION_RADIUS)) { return false; }
        if ((initialHealthDrainHitMultiplier < SettingsConstants.MIN_IDLE_TURN_HIT_MULTIPLIER) || (initialHealthDrainHitMultiplier > SettingsConstants.MAX_IDLE_TURN_HIT_MULTIPLIER)) { return false; }
        if ((healthDrainPerSecondIncreaseMultiplier < SettingsConstants.MIN_DRAIN_GROWTH_MULTIPLIER) || (healthDrainPerSecondIncreaseMultiplier > SettingsConstants.MAX_DRAIN_GROWTH_MULTIPLIER)) { return false; }

        RefreshMaps();
        return true;
    }

    public override void PostLoadInit()
    {
        base.PostLoadInit();
        RefreshMaps();
    }

    // Defaults

    static string defaultsXml = null;
    /// <summary>
    /// Kit entries that a job takes from the defaults whenever both the input and the defaults
    /// contain them.
    /// </summary>
    private static readonly string[] KIT_ELEMENTS = new[] {
        "abilityOneId", "abilityTwoId", "abilityThreeId",
        "abilityFourId", "ultimateId", "jobPassiveId"
    };
    /// <summary>
    /// Returns the input unchanged when no defaults resource exists, when the input has no root, or
    /// when its root name differs from the defaults' root. Otherwise it fills in missing elements,
    /// aligns job kits and returns the re-serialized document. The defaults text is cached, but it
    /// is parsed again on each call, and malformed input makes LoadXml throw.
    /// </summary>
    public static string WithDefaults(string xml) {
      // The cache stays null while the resource is missing, so later calls try loading it again.
      if (defaultsXml == null) {
        var defaults = Resources.Load("Settings/defaultGameSettings") as TextAsset;
        if (defaults == null) return xml;
        defaultsXml = defaults.text;
      }
      var doc = new XmlDocument();
      doc.XmlResolver = null;
      doc.LoadXml(xml);
      var docDefaults = new XmlDocument();
      docDefaults.XmlResolver = null;
      docDefaults.LoadXml(defaultsXml);
      if (doc.DocumentElement == null || doc.DocumentElement.Name != docDefaults.DocumentElement.Name) {
        return xml;
      }
      FillMissing(doc, doc.DocumentElement, docDefaults.DocumentElement);
      UseDefaultKits(doc, docDefaults);
      return doc.OuterXml;
    }

    // Jobs can diverge from the defaults (since new ability ids can be
    // introduced), so for each job we ensure the args are equal to
    // arg names that align with the keys of the defaults.
    private static void UseDefaultKits(XmlDocument doc, XmlDocument defaultDoc) {
      var jobsXml = doc.DocumentElement["jobsMeta"];
      var defaultJobsXml = defaultDoc.DocumentElement["jobsMeta"];
      if (jobsXml == null || defaultJobsXml == null) return;

      // Jobs are matched by element name, and only jobs present in both documents change. A job
      // found only in the input keeps its own kit.
      foreach (XmlNode child in defaultJobsXml.ChildNodes) {
        var jobDefault = child as XmlElement;
        var job = jobDefault == null ? null : jobsXml[jobDefault.Name];
        if (job == null) continue;
        foreach (var element in KIT_ELEMENTS) {
          var target = job[element];
          var source = jobDefault[element];
          if (target != null && source != null) {
            target.InnerText = source.InnerText;
          }
        }
      }
    }

    // Push the defaults into every collection of sibling elements. Each
    // sibling must be unique, so that the XmlNode -> Dictionary<> that
    // we eventually create doesn't have duplicate keys. We only override when
    // the node doesn't exist.
    private static void FillMissing(XmlDocument doc, XmlElement into, XmlElement from) {
      // First pass: if any element name repeats among the defaults at this level, the whole level
      // is left alone, including any recursion below it.
      var names = new System.Collections.Generic.HashSet<string>();
      foreach (XmlNode child in from.ChildNodes) {
        var element = child as XmlElement;
        if (element != null && !names.Add(element.Name)) {
          // Key is duplicated in the defaults, abandon dict-style operations.
          return;
        }
      }
      // Second pass: a default missing from the input is copied over with all its children. One
      // already present is kept, and is only descended into when the default has child elements.
      // For example, defaults a holding b=1 and c=2, merged into an input a holding b=5, give a
      // with b=5 and c=2.
      foreach (XmlNode child in from.ChildNodes) {
        var element = child as XmlElement;
        if (element == null) continue;
        // The indexer returns the first child element with that name, so a name repeated in the
        // input is matched by its first occurrence.
        var match = into[element.Name];
        if (match == null) {
          // Direct import
          into.AppendChild(doc.ImportNode(element, true));
        } else if (element.SelectSingleNode("*") != null) {
          // There are deeper children to check if they're in the xml yet
          FillMissing(doc, match, element);
        }
      }
    }

    //Prints out all of the battle relevant fields in the battle settings. Used to show online players settings when the game begins.
    public string ToCustomGameViewString()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();

        // Lists only part of the settings. The rules line reads Standard for an empty hash;
        // otherwise it shows the game type name followed by (custom).
        sb.Append("Rules: ").Append(string.IsNullOrEmpty(gameTypeHash)
          ? "Standard"
          : gameTypeName + " (custom)").Append("\n");
        sb.Append("Map Size: ").Append(mapSize).Append("\n");
        sb.Append("Win Points: ").Append(pointsToWin).Append("\n");
        sb.Append("Point Accumulation: ").Append(pointAccumulation).Append("\n");
        sb.Append("Archetype Unique: ").Append(archetypeUnique).Append("\n");
        sb.Append("Class Unique: ").Append(classUnique).Append("\n");
        sb.Append("Units Per Player: ").Append(unitsPerPlayer).Append("\n");
        sb.Append("Health Drain Multiplier: ").Append(healthDrainPerSecondMultiplier).Append("\n");
        sb.Append("Damage/Healing Multiplier: ").Append(damageHealingMultiplier).Append("\n");
        sb.Append("Friendly Fire Multiplier: ").Append(friendlyFireMultiplier).Append("\n");
        sb.Append("Friendly Fire Penalty Multiplier: ").Append(friendlyFirePenaltyMultiplier).Append("\n");
        sb.Append("Fog of War: ").Append(fogOfWar).Append("\n");
        sb.Append("Auto Skip Turn: ").Append(skipTurnWhenNoPremove).Append("\n");
        sb.Append("Flanking Multiplier: ").Append(flankingMultiplier).Append("\n");
        return sb.ToString();
    }
}
