using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using GameCommons.CustomContent;
using UnityEngine;

/// <summary>The custom maps: the ones that come packaged with the game, and the ones the players make, share, and download.</summary>
public static class MapLibrary {
    /// <summary>The folder the map files are kept in.</summary>
    public const string FOLDER = "Maps";
    public const string EXTENSION = ".bfmap";

    /// <summary>The tag a map's hash is taken under.</summary>
    public const string HashTag = "SALTMAP/1\n";
    /// <summary>The name the map's bytes are hashed under.</summary>
    public const string HASHED_FILE = "map.bfmap";

    /// <summary>The biggest a map file is allowed to be.</summary>
    private const long MAX_FILE_BYTES = 16L * 1024 * 1024;

    /// <summary>
    /// Whenever shelf is rebuilt, scanned goes back to false, so the next lookup reads the disk.
    /// </summary>
    private static ContentShelf<HexCellDataList> shelf;
    private static bool scanned;
    private static List<Entry> builtIn;
    private static string defaultMapHash;

    /// <summary>Whether maps are read from and kept on disk.</summary>
    public static bool UseDisk { get { return GameTypeLibrary.UseDisk; } }
    /// <summary>The folder the map files are kept in.</summary>
    public static string Folder { get { return Path.Combine(GameTypeLibrary.Root, FOLDER); } }
    /// <summary>Where the maps the player downloaded are kept.</summary>
    public static string DownloadFolder { get { return Path.Combine(Folder, "Download"); } }
    /// <summary>The path a map of this name is kept at in the game's own folder.</summary>
    public static string OwnPathFor(string name) { return Path.Combine(Folder, SafeFiles.FileNameFor(name, EXTENSION, "map")); }

    /// <summary>The custom maps found on disk (<see cref="UseDisk"/>), the index used for the current <see cref="Folder"/>.</summary>
    private static ContentShelf<HexCellDataList> Shelf {
        get {
            string own = Path.GetFullPath(Folder);
            // Rebuilt when Folder resolves to a different full path, as after the game root
            // changes.
            if (shelf == null || shelf.OwnFolder != own) {
                shelf = new ContentShelf<HexCellDataList>(own, EXTENSION, ReadMap, false, Array.Empty<string>());
                scanned = false;
            }
            return shelf;
        }
    }

    /// <summary>The maps that come packaged with the game, read the first time anybody asks and remembered.</summary>
    public static IReadOnlyList<Entry> BuiltIn {
        get {
            // The packaged folder is read once and remembered until Clear.
            if (builtIn == null) builtIn = ReadBuiltIn(DirectoryConstants.MAP_DIRECTORY);
            return builtIn;
        }
    }

    private static List<Entry> ReadBuiltIn(string folder) {
        List<Entry> found = new List<Entry>();
        if (!Directory.Exists(folder)) return found;
        // Sorted case-insensitively so the packaged list keeps a stable order.
        foreach (string file in Directory.GetFiles(folder, "*.bfmap").Where(f => f.EndsWith(EXTENSION, StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase)) {
            ShelfRead<HexCellDataList> read;
            // Errors that ReadMap lets through, such as file access failures, become a problem on
            // the entry, so one bad file does not stop the list.
            try { read = ReadMap(file, false); } catch (Exception e) { read = new ShelfRead<HexCellDataList>(); read.Problems.Add("it can't be read: " + e.Message); }
            found.Add(new Entry {
                Name = Path.GetFileNameWithoutExtension(file),
                Path = Path.GetFullPath(file),
                Hash = read.Hash.IsZero ? "" : read.Hash.ToHex(),
                BuiltIn = true,
                Problems = read.Problems
            });
        }
        return found;
    }

    /// <summary>Every map on this computer: the ones that came packaged with the game, then the ones in the game's own folder, leaving out usable copies
    /// of packaged maps.</summary>
    public static List<Entry> All() {
        // Packaged maps come first, and without disk use they are the whole list.
        List<Entry> all = new List<Entry>(BuiltIn);
        if (!UseDisk) return all;
        Rescan();
        // Only usable packaged maps hide disk copies, and only usable disk entries get hidden, so
        // a broken file always shows.
        HashSet<string> packagedHashes = new HashSet<string>(BuiltIn.Where(e => e.Usable).Select(e => e.Hash));
        foreach (ShelfItem<HexCellDataList> item in Shelf.All) {
            Entry entry = ToEntry(item);
            if (entry.Usable && packagedHashes.Contains(entry.Hash)) continue; // the copy that came packaged, not this one
            all.Add(entry);
        }
        return all;
    }

    private static Entry ToEntry(ShelfItem<HexCellDataList> item) {
        return new Entry {
            Name = item.Name,
            Path = item.Path,
            Hash = item.Usable ? item.Hash.ToHex() : "",
            Downloaded = item.Origin == ShelfOrigin.Download,
            Problems = item.Problems
        };
    }

    /// <summary>The map with this hash, packaged or in the game's own folder.</summary>
    /// <returns>The entry, or nothing when no map has this hash.</returns>
    public static Entry Find(string hash) {
        if (string.IsNullOrEmpty(hash)) return null;
        // A packaged map wins over a disk copy with the same hash.
        Entry packaged = BuiltIn.FirstOrDefault(e => e.Usable && e.Hash == hash);
        if (packaged != null) return packaged;
        Hash32 wanted;
        // A hash that isn't valid hex matches nothing on disk.
        if (!UseDisk || !Hash32.TryParseHex(hash, out wanted)) return null;
        // Shelf is read before scanned is tested because its getter resets scanned when the folder
        // changed. The other order could skip a needed scan.
        ContentShelf<HexCellDataList> files = Shelf;
        // Scans at most once; later finds use what that scan saw until Rescan, Clear or a folder
        // change.
        if (!scanned) Rescan();
        ShelfItem<HexCellDataList> item = files.Find(wanted);
        return item == null ? null : ToEntry(item);
    }

    /// <summary>Whether the map's hash is the default map's or a map this computer has.</summary>
    public static bool IsKnown(string hash) {
        // The default map counts as known even when no entry lists it.
        return !string.IsNullOrEmpty(hash) && (hash == DefaultMapHash || Find(hash) != null);
    }

    /// <summary>The hash of the map the game's settings start with before anything loads them.</summary>
    private static string DefaultMapHash {
        get {
            // Worked out once and never reset, not even by Clear. A failure is remembered as
            // empty, which matches no hash since empty hashes are rejected first.
            if (defaultMapHash == null) {
                try { defaultMapHash = Hash(new HexCellDataList().Load()); } catch (Exception e) { Debug.LogWarning("couldn't read the default map: " + e.Message); defaultMapHash = ""; }
            }
            return defaultMapHash;
        }
    }

    /// <summary>Looks in the game's own folder again, and makes its folders when they aren't there.</summary>
    public static void Rescan() {
        if (!UseDisk) return;
        MakeFolders();
        // Same order as in Find: Shelf, which may reset scanned, is fetched before scanned is set.
        ContentShelf<HexCellDataList> files = Shelf;
        scanned = true;
        files.Rescan();
    }

    /// <summary>Makes the map folder and its subfolders, when they are not there.</summary>
    public static void MakeFolders() {
        if (!UseDisk) return;
        try {
            if (!Shelf.EnsureFolders()) Debug.LogWarning("couldn't make " + Shelf.DownloadFolder);
        } catch (Exception e) { Debug.LogWarning("couldn't make the custom maps folder: " + e.Message); }
    }

    /// <summary>Keeps a map that another computer sent in the download folder, under the name it was sent with, unless a map with the same hash is
    /// already known or the map fails its checks.</summary>
    /// <returns>The map's hash, or nothing when it could not be handled.</returns>
    public static string KeepReceived(HexCellDataList map) {
        // Returns the hash whenever one could be taken, even when nothing is saved (no disk,
        // already known, or failed checks). It returns null only for a null map or an exception.
        if (map == null) return null;
        try {
            string hash = Hash(map);
            if (!UseDisk) return hash;
            // Rescanning first lets a file added since the last scan count as known, so it isn't
            // saved twice.
            Rescan();
            if (IsKnown(hash)) return hash;
            List<string> problems = new List<string>();
            Check(map, problems);
            if (problems.Count > 0) {
                Debug.LogWarning("not keeping the map " + map.mapName + ": " + string.Join("; ", problems.ToArray()));
                return hash;
            }
            // Unnamed maps are named from the first 8 hash characters.
            string name = string.IsNullOrWhiteSpace(map.mapName) ? "map " + hash.Substring(0, 8) : map.mapName.Trim();
            // Saved in the Bytes form, so reading the file back should give the same hash. A
            // mismatch is only logged.
            ShelfItem<HexCellDataList> kept = Shelf.SaveDownload(name, Bytes(map));
            if (kept == null || !kept.Usable || kept.Hash.ToHex() != hash)
                Debug.LogWarning("the map " + name + " was saved, but doesn't read back as the same map" + (kept == null ? "" : ": " + string.Join("; ", kept.Problems.ToArray())));
            else Debug.Log("kept the map " + name + " in " + kept.Path);
            return hash;
        } catch (Exception e) {
            Debug.LogWarning("couldn't keep the map " + map.mapName + ": " + e.Message);
            return null;
        }
    }

    /// <summary>Reads one map file: its hash, or the reasons it can't be used. A file not readable as a map comes
    /// back carrying the reason rather than spoiling the rest of the folder.</summary>
    public static ShelfRead<HexCellDataList> ReadMap(string path, bool isFolder) {
        // A folder gives null, not an empty result.
        if (isFolder) return null; // a map is a file, a stray folder is not one
        ShelfRead<HexCellDataList> result = new ShelfRead<HexCellDataList>();
        result.Name = Path.GetFileNameWithoutExtension(path);
        // Size is checked before reading, so an oversize file is never loaded. A missing file
        // throws here instead of becoming a problem.
        long length = new FileInfo(path).Length;
        if (length > MAX_FILE_BYTES) {
            result.Problems.Add("it is " + PackageArchive.Kb(length) + ", over the " + PackageArchive.Kb(MAX_FILE_BYTES) + " limit");
        } else {
            HexCellDataList map = null;
            // Only these three kinds of failure count as not a map; anything else goes to the
            // caller.
            try { map = Parse(File.ReadAllBytes(path)); } catch (Exception e) when (e is InvalidOperationException || e is XmlException || e is ArgumentException) {
                result.Problems.Add("it isn't a map: " + (e.InnerException ?? e).Message);
            }
            if (map != null) {
                Check(map, result.Problems);
                // The hash is set only for a map with no problems.
                if (result.Problems.Count == 0) result.Hash = HashOf(map);
            }
        }
        if (result.Problems.Count > 0) Debug.LogWarning("map " + path + " can't be used: " + string.Join("; ", result.Problems.ToArray()));
        return result;
    }

    /// <summary>Adds what is wrong with the map's tiles to the reasons.</summary>
    public static void Check(HexCellDataList map, List<string> problems) {
        // Stops here because the size check would dereference the missing parts.
        if (map.hexCellDataList == null || map.hexCellDataList.Any(cell => cell == null || cell.coordinates == null)) { problems.Add("its tiles are missing or damaged"); return; }
        if (!map.ValidateAgainstSettingsConstants())
            problems.Add("it has tiles further out than the largest map (" + SettingsConstants.MAX_MAP_SIZE + ") or higher than " + SettingsConstants.MAX_MAP_HEIGHT);
    }

    /// <summary>Reads the map inside an XML document.</summary>
    public static HexCellDataList Parse(byte[] bytes) {
        // No DTDs and no resolver: nothing is fetched while reading.
        XmlReaderSettings settings = new XmlReaderSettings();
        settings.DtdProcessing = DtdProcessing.Prohibit;
        settings.XmlResolver = null;
        using (StringReader text = new StringReader(CanonicalText.Decode(bytes, true)))
        using (XmlReader reader = XmlReader.Create(text, settings)) {
            HexCellDataList map = (HexCellDataList)Serializer.Deserialize(reader);
            // XmlSerializer does not call PostLoadInit, so it runs here.
            map.PostLoadInit();
            return map;
        }
    }


    /// <summary>The map as text, in the one form that goes into its hash: unindented XML with LF line endings, as <see cref="CanonicalText"/> encodes it.</summary>
    public static byte[] Bytes(HexCellDataList map) {
        // These settings shape the bytes that are hashed. Changing any of them, or the
        // serializer's output, changes every map's hash, and stored hashes stop matching.
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Indent = false;
        settings.OmitXmlDeclaration = true;
        settings.NewLineChars = "\n";
        settings.NewLineHandling = NewLineHandling.Replace;
        StringBuilder text = new StringBuilder();
        // Invariant culture keeps the text independent of the machine's settings.
        using (StringWriter writer = new StringWriter(text, CultureInfo.InvariantCulture))
        using (XmlWriter xml = XmlWriter.Create(writer, settings)) {
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");
            Serializer.Serialize(xml, map, ns);
        }
        return CanonicalText.Encode(text.ToString());
    }

    /// <summary>The hash of the map's bytes, taken under <see cref="HashTag"/> as <see cref="HASHED_FILE"/>.</summary>
    public static Hash32 HashOf(HexCellDataList map) {
        // Changing HashTag or HASHED_FILE likewise changes every map's hash.
        Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        files.Add(HASHED_FILE, Bytes(map));
        return PackageHash.Of(HashTag, files);
    }
    public static string Hash(HexCellDataList map) { return HashOf(map).ToHex(); }

    private static XmlSerializer Serializer {
        get {
            // Built once and reused for every parse and write.
            if (serializer == null) serializer = new XmlSerializer(typeof(HexCellDataList));
            return serializer;
        }
    }
    private static XmlSerializer serializer;

    /// <summary>Forgets what has been found, so the next time anybody asks for a map or a list the disk is asked afresh.</summary>
    public static void Clear() {
        // The default map's hash and the serializer are kept.
        shelf = null;
        scanned = false;
        builtIn = null;
    }

    /// <summary>A map the game can see: its name, where it is, its hash and whether it can be used.</summary>
    public sealed class Entry {
        public string Name;
        public string Path;
        /// <summary>The map's hash, or empty when something is wrong with its file.</summary>
        public string Hash;
        /// <summary>True for the ones that come packaged with the game.</summary>
        public bool BuiltIn;
        /// <summary>True when it is kept in the download folder.</summary>
        public bool Downloaded;
        /// <summary>Why a map's file can't be used as it is (none when it can).</summary>
        public IReadOnlyList<string> Problems;
        /// <summary>
        /// Needs both an empty problem list and a hash.
        /// </summary>
        public bool Usable { get { return Problems.Count == 0 && !string.IsNullOrEmpty(Hash); } }
        /// <summary>What the editor's file windows show for this map, so every window names one the same way.</summary>
        public string Label { get { return Name + (!Usable ? " (broken)" : Downloaded ? " (downloaded)" : ""); } }

        /// <summary>
        /// Goes through HexCellDataList.Load, which reads the file its own way and turns any
        /// failure into a SettingLoadException.
        /// </summary>
        public HexCellDataList Load() { return new HexCellDataList().Load(Path); }
    }
}
