using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameCommons;
using GameCommons.CustomContent;
using GameCommons.Lua;
using GameCommons.Unity;
using UnityEngine;

/// <summary>
/// Custom rules: Lua files (abilities, passives, effects, objects, jobs) shared as a .saltrules file, like wc3 custom maps.
///
/// A .saltrules file is a zip someone can open with 7-Zip: it has an info.txt with name/author/description, and Lua
/// files laid out as SALT_Data/StreamingAssets/Content is laid out (abilities/x.lua, jobs/marine.lua, lib/units.lua).
/// Where a file's path is one the game has, it replaces it (your combat replaces the stock one); elsewhere it is added.
///
/// Like the maps library (MapLibrary): Custom/ holds what you made (<name>.saltrules), Custom/Download/ what you got
/// from lobbies you joined, a lobby sends the rules, and a .saltrules (or a folder laid out like one) dropped in or
/// handed round by e-mail works too.
/// </summary>
public static class GameTypeLibrary
{
    /// <summary>Custom rules files are what people send each other.</summary>
    public const string EXTENSION = ".saltrules";

    /// <summary>The manifest inside one: name, author, description.</summary>
    public const string INFO = "info.txt";

    /// <summary>The library's folder, beside Play SALT.exe: Custom/ holds your own custom rules, Custom/Download/ the ones from lobbies.</summary>
    public const string FOLDER = "Custom";

    /// <summary>A note left in Custom/ explaining the layout, written when it is made, like the maps library's note; '\n' ends each line.</summary>
    public const string README_NAME = "README.txt";

    /// <summary>The largest a rules archive may be, and the most its files may hold together.</summary>
    private const long MAX_FILE_BYTES = 8L * 1024 * 1024;

    /// <summary>... and the most entries an archive may have.</summary>
    private const int MAX_ENTRIES = 2010;

    private const string README = "Custom rules and custom maps.\n\nThey work like Warcraft III or StarCraft custom maps:\n\n    Custom\\                your own rules: <name>.saltrules files, or unzipped rules folders\n    Custom\\Download\\       the rules you got from lobbies you joined\n    Custom\\Maps\\           your own maps (<name>.bfmap; the Map Editor saves here)\n    Custom\\Maps\\Download\\  the maps you played in other players' games\n\nPick rules under Custom Rules, and a map under Load Map, on Create Custom Game (Play offline tries them\nagainst bots; Open Folder opens these folders). Everyone who joins your game gets them from you, so you can\nshare rules and maps just by hosting with them.\n\nMaking rules: a .saltrules file is a zip. Open it with 7-Zip (or rename it .zip) to see inside:\n\n    info.txt              name: Glass Cannons\n                          author: you\n                          description: Everyone hits twice as hard.\n    abilities\\attack.lua  ...and any other Lua files\n\nThe Lua files are laid out as the game's own are, in SALT_Data\\StreamingAssets\\Content (abilities,\npassives, effects, objects, jobs, lib). A file at the same path as one of the game's replaces it, so\ncopying one in and editing it is the easiest start; a new file adds a new ability, effect or job.\n\nWhile you work on rules you needn't zip them: a folder in Custom\\ holding an info.txt and/or Lua files is\nlisted just like a .saltrules file, and is read again each time the list opens. Zip the folder's contents\n(or the folder) and name the zip <name>.saltrules to hand it round. Rules that can't be read are listed\nas broken: pick one to see why.\n\nThe whole guide is docs/custom-rules.md in the SALT repository, and what scripts can call is docs/lua-api.md.\n";

    /// <summary>The limits a rules archive is read (and refused) by before it is unpacked; lobby sends share them via Rules.</summary>
    public static readonly ArchiveRules Rules = new ArchiveRules
    {
        ManifestName = INFO,
        MaxFiles = MAX_ENTRIES,
        MaxArchiveBytes = MAX_FILE_BYTES,
        MaxTotalBytes = MAX_FILE_BYTES,
        // every entry, manifest or Lua, is capped at a megabyte
        MaxBytesFor = path => 1 << 20,
        Classify = path => path == INFO || path.EndsWith(".lua", StringComparison.Ordinal) ? PathVerdict.Accept : PathVerdict.NotContent,
    };

    /// <summary>
    /// Keys are compared ordinally, so a hash is found only in the same hex letter case that Hash()
    /// produced.
    /// </summary>
    private static readonly Dictionary<string, GameTypePackage> MEMORY = new Dictionary<string, GameTypePackage>(StringComparer.Ordinal);

    /// <summary>false in tests, which keep them in memory.</summary>
    public static bool UseDisk = true;

    /// <summary>Set by tests only, the folder read and written then.</summary>
    public static string RootOverride;

    private static string resolvedRoot;

    /// <summary>Where the library is, resolved once: the project folder beside the editor's Assets folder, beside Play SALT.exe standalone.</summary>
    public static string Root
    {
        get
        {
            if (RootOverride != null) return RootOverride;
            if (resolvedRoot == null)
            {
                // In the editor dataPath is the Assets folder; two levels up is the folder holding
                // the project.
                string editorAbove = Application.isEditor ? Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..")) : null;
                resolvedRoot = UnityContentFolders.Root(FOLDER, editorAbove);
            }
            return resolvedRoot;
        }
    }

    /// <summary>Where downloads land, separate from your own work under Root.</summary>
    public static string DownloadFolder => Path.Combine(Root, "Download");

    /// <summary>
    /// The library on disk: <c>.saltrules</c> files and folders laid out the same, in Custom/ and Custom/Download/;
    /// a missing root is simply empty.
    /// </summary>
    private static ContentShelf<GameTypePackage> shelf;
    private static bool scanned;

    /// <summary>
    /// The shelf for the current root, made again (and unscanned) when the root moved.
    /// </summary>
    private static ContentShelf<GameTypePackage> Shelf
    {
        get
        {
            // The full path is compared so that a changed RootOverride, or a relative path, still
            // rebuilds the shelf for the new folder.
            string own = Path.GetFullPath(Root);
            if (shelf == null || shelf.OwnFolder != own)
            {
                shelf = new ContentShelf<GameTypePackage>(own, EXTENSION, ReadPackage, true, new[] { "Maps" });
                scanned = false;
            }
            return shelf;
        }
    }

    /// <summary>The custom rules for this archive, if they are here; what lobbies keep on the packages they run.</summary>
    public static GameTypePackage Find(string hash)
    {
        if (string.IsNullOrEmpty(hash)) return null;
        var found = OnDisk(hash);
        if (found != null) return found.Data;
        // Disk is looked at before memory, so a package on disk and in memory under one hash comes
        // from disk.
        return MEMORY.TryGetValue(hash, out GameTypePackage game) ? game : null;
    }

    /// <summary>The package with this hash among those in the library. The library is read first when it never was.</summary>
    private static ShelfItem<GameTypePackage> OnDisk(string hash)
    {
        // A hash that isn't valid hex returns null at once and never triggers a scan of the
        // library.
        if (!UseDisk || string.IsNullOrEmpty(hash) || !Hash32.TryParseHex(hash, out Hash32 wanted)) return null;
        ContentShelf<GameTypePackage> library = Shelf;
        if (!scanned) Rescan();
        return library.Find(wanted);
    }

    /// <summary>True when these rules are held in Custom/Download/, sent ones rather than our own, which may be told apart.</summary>
    public static bool IsDownloaded(string hash)
    {
        ShelfItem<GameTypePackage> game = OnDisk(hash);
        return game != null && game.Origin == ShelfOrigin.Download;
    }

    /// <summary>Keeps a custom rules package, saving it to Custom/Download/ when asked so it is there next time; returns its hash.</summary>
    public static string Add(GameTypePackage package, bool save)
    {
        string hash = package.Hash();
        // The package is kept in memory even if saving fails below, so Find still returns it for
        // the rest of the session.
        MEMORY[hash] = package;
        if (save && UseDisk)
        {
            try
            {
                MakeFolders();
                ShelfItem<GameTypePackage> downloaded = Shelf.SaveDownload(package.name, Archive(package));
                // SaveDownload leaves the shelf aware of the new file, so the next Find needs no
                // rescan.
                scanned = true;
                // The archive written holds author and description, but the hash covers only the
                // name and the files. A download that reads back unchanged should give the same
                // hex hash; a different one means the bytes didn't survive the round trip.
                if (downloaded == null || downloaded.Hash.ToHex() != hash)
                    Debug.LogWarning("the custom rules " + package.name + " were saved, but don't read back as the same rules" + (downloaded == null ? "" : ": " + string.Join("; ", downloaded.Problems)));
            }
            catch (Exception e)
            {
                Debug.LogWarning("couldn't save the custom rules " + package.name + ": " + e.Message);
            }
        }
        return hash;
    }

    /// <summary>The file a name is saved as.</summary>
    public static string FileName(string name) => SafeFiles.FileNameFor(name, EXTENSION, "rules");

    /// <summary>What is held and usable: hash → custom rules; from memory, sorted by name, when the disk isn't used.</summary>
    public static List<KeyValuePair<string, GameTypePackage>> All()
    {
        var rules = new List<KeyValuePair<string, GameTypePackage>>();
        if (UseDisk)
        {
            foreach (ShelfItem<GameTypePackage> item in Items())
            {
                if (item.Usable) rules.Add(new KeyValuePair<string, GameTypePackage>(item.Hash.ToHex(), item.Data));
            }
            return rules;
        }
        rules.AddRange(MEMORY);
        // On disk the shelf's own order is used. In memory the list is sorted by name with case
        // ignored, so "alpha" comes before "Beta".
        rules.Sort((a, b) => string.Compare(a.Value.name, b.Value.name, StringComparison.OrdinalIgnoreCase));
        return rules;
    }

    /// <summary>
    /// The library: what you carry, own (Custom/) or downloaded (Custom/Download/), whole.
    /// Read again each time asked, so a file added or deleted (or one of your own Lua edited) shows up next time without a restart.
    /// </summary>
    public static List<ShelfItem<GameTypePackage>> Items()
    {
        if (!UseDisk) return new List<ShelfItem<GameTypePackage>>();
        Rescan();
        return Shelf.All.ToList();
    }

    public static void Rescan()
    {
        if (!UseDisk) return;
        MakeFolders();
        var library = Shelf;    // fixes the own folder, and clears the cache when it moved, before looking
        // The flag is set before the rescan, so a lookup made during it does not start another
        // rescan.
        scanned = true;
        library.Rescan();
    }

    /// <summary>The library's folders are made to fit in: our own beside the executable, the downloads folder under it; ones that failed are logged.</summary>
    public static void MakeFolders()
    {
        if (!UseDisk) return;
        // This stays null if Root itself throws, and then the message names FOLDER instead.
        string placing = null;
        try
        {
            placing = Root;
            if (!Shelf.EnsureFolders()) throw new IOException("it can't be written");
            ContentRoot.EnsureReadme(placing, README_NAME, README);
        }
        catch (Exception e)
        {
            Debug.LogWarning("couldn't make " + (placing ?? FOLDER) + ": " + e.Message);
        }
        // The maps library's folders are made even when ours could not be.
        MapLibrary.MakeFolders();
    }

    /// <summary>Read from a .saltrules file, or a folder with rules loose in it, laid out as in the note.</summary>
    public static GameTypePackage Read(string file)
    {
        ShelfRead<GameTypePackage> result = ReadPackage(file, Directory.Exists(file));
        if (result == null) throw new InvalidDataException(file + " has no " + INFO + " or Lua files");
        if (result.Data == null) throw new InvalidDataException(string.Join("; ", result.Problems));
        return result.Data;
    }

    /// <summary>Reads one entry in the library: a <c>.saltrules</c> file, or a folder of Lua in it.</summary>
    private static ShelfRead<GameTypePackage> ReadPackage(string path, bool isFolder)
    {
        var result = new ShelfRead<GameTypePackage>();
        List<KeyValuePair<string, byte[]>> files;
        if (isFolder)
        {
            files = PackageArchive.ReadFolder(path, Rules, result.Problems);
            // An empty list means the folder held neither info.txt nor Lua. Returning null keeps
            // it off the shelf entirely, rather than listing it as broken.
            if (files != null && files.Count == 0) return null; // neither scripts nor a manifest: a folder like any other, not a package at all
        }
        else
        {
            long length = new FileInfo(path).Length;
            // The length is checked before ReadAllBytes, so an archive over MaxArchiveBytes (8 MB,
            // 8,388,608 bytes) is never loaded into memory.
            files = length > Rules.MaxArchiveBytes ? null : PackageArchive.Read(File.ReadAllBytes(path), Rules, result.Problems, true);
            // A null result with no problems listed can only be the size check above, so that
            // reason is supplied here.
            if (files == null && result.Problems.Count == 0)
                result.Problems.Add("it is " + PackageArchive.Kb(length) + ", over the " + PackageArchive.Kb(Rules.MaxArchiveBytes) + " limit");
        }

        if (files != null)
        {
            string fallback = isFolder ? Path.GetFileName(path.TrimEnd('\\', '/')) : Path.GetFileNameWithoutExtension(path);
            GameTypePackage game = FromFiles(files, fallback, result.Problems);
            result.Name = game.name;
            result.Data = game;
            string trouble = game.Problem();
            if (trouble != null) result.Problems.Add(trouble);
            // Only a package with no problems gets a hash. A broken one stays listed but cannot be
            // found by hash.
            if (result.Problems.Count == 0) result.Hash = game.HashOf();
        }

        if (result.Problems.Count > 0) Debug.LogWarning("custom rules " + path + " can't be used: " + string.Join("; ", result.Problems));
        return result;
    }

    /// <summary>A manifest and lua files in, the package; the same whether they came from a folder or an archive.</summary>
    private static GameTypePackage FromFiles(List<KeyValuePair<string, byte[]>> files, string fallbackName, List<string> problems)
    {
        var manifest = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, byte[]> entry in files)
        {
            // Paths are lower-cased before comparing, so "INFO.TXT" is still read as the manifest.
            // Two entries differing only in case end up under one key, and the later one wins.
            string path = entry.Key.Replace('\\', '/').ToLowerInvariant();
            string text;
            try { text = CanonicalText.Decode(entry.Value, true); }
            catch (ArgumentException) { problems.Add(entry.Key + " is not UTF-8 text"); continue; }
            if (path == INFO)
            {
                foreach (string line in text.Split('\n'))
                {
                    int at = line.IndexOf(':');
                    // A line is split at its first colon, so a description may itself hold colons.
                    // Lines with no colon, or one at the start, are skipped. Keys ignore case, a
                    // repeated key keeps its last value, and Trim drops a trailing '\r'.
                    if (at > 0) manifest[line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
                }
            }
            else
            {
                texts[path] = text; // the path already passed classification as lua: lower-cased in place
            }
        }

        manifest.TryGetValue("name", out string name);
        manifest.TryGetValue("author", out string author);
        manifest.TryGetValue("description", out string description);
        // An empty or missing name falls back to the file or folder name, e.g. "Glass
        // Cannons.saltrules" is called "Glass Cannons".
        if (string.IsNullOrEmpty(name)) name = fallbackName; // a folder left with no manifest at all is still worth offering
        return new GameTypePackage(name, description ?? "", author ?? "", texts);
    }

    /// <summary>Bytes in the one shape: an info.txt manifest and the package's lua entries, those whose paths are content paths.</summary>
    public static byte[] Archive(GameTypePackage package)
    {
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // OneLine removes line breaks so a name or description cannot add lines, and thereby keys,
        // to the manifest it is written into.
        files[INFO] = CanonicalText.Encode("name: " + OneLine(package.name) + "\nauthor: " + OneLine(package.author)
            + "\ndescription: " + OneLine(package.description) + "\n");
        foreach (KeyValuePair<string, string> file in package.Files())
        {
            string normal = ContentSource.NormalizePath(file.Key);
            // Paths that NormalizePath refuses are left out of the archive rather than failing the
            // write.
            if (normal != null) files[normal] = CanonicalText.Encode(file.Value);
        }
        return PackageArchive.Write(files);
    }

    private static string OneLine(string text) => (text ?? "").Replace('\r', ' ').Replace('\n', ' ');

    /// <summary>Saves a custom rules package to a file, replacing it whole.</summary>
    public static void Write(string file, GameTypePackage package) => SafeFiles.WriteAtomic(file, Archive(package));

    /// <summary>The content a game starts on for a rules hash: "" means the base rules, an unknown hash null.</summary>
    public static RulesContent Content(string hash)
    {
        // An empty or null hash means the game's own rules. A hash not held here gives null, which
        // callers must handle.
        if (string.IsNullOrEmpty(hash)) return RulesContent.Base;
        GameTypePackage custom = Find(hash);
        return custom == null ? null : RulesContent.For(custom.Source());
    }

    public static void Clear()
    {
        MEMORY.Clear();
        // Dropping the shelf makes the next access build a fresh one for the current root, and
        // unscanned.
        shelf = null;
        scanned = false;
        MapLibrary.Clear();
    }
}

/// <summary>
/// Custom rules on the wire and on disk: a manifest (name, author, description) and any number of Lua files by path,
/// one shared shape: paths are the game's (SALT_Data/StreamingAssets/Content/abilities/marine.lua is "abilities/marine.lua"), the game's own Content is
/// the base set, each path either replacing or extending what is there.
/// </summary>
[Serializable]
[SerializeAll]
public class GameTypePackage : TyrantSerializable
{
    /// <summary>The most Lua held in one custom rules package together.</summary>
    public const int MAX_CHARS = 2 * 1024 * 1024;
    /// <summary>Longest name a custom rules package may have: what lobbies show.</summary>
    public const int MAX_NAME = 40;
    public string name;
    public string description;
    public string author;
    /// <summary>The tag this package's inner hash is taken under.</summary>
    public const string HashTag = "SALTRULES/1\n";

    /// <summary>The Lua files: what the game's own are, lower case with '/' separators, and the matching contents; kept in two lists rather than dictionaries for the serializer's sake.</summary>
    public List<string> paths = new List<string>();
    public List<string> texts = new List<string>();

    public GameTypePackage() { }

    public GameTypePackage(string name, string description, string author, IDictionary<string, string> files)
    {
        this.name = name; this.description = description; this.author = author;
        // Copying into an ordinal SortedDictionary fixes the order of paths and texts whatever
        // order the files arrive in. Two packages built from the same files therefore serialize
        // alike. Each text is normalized once here, so Files(), HashOf() and Archive() all see the
        // same text.
        foreach (KeyValuePair<string, string> file in new SortedDictionary<string, string>(new Dictionary<string, string>(files), StringComparer.Ordinal))
        {
            paths.Add(file.Key);
            texts.Add(ContentSource.NormalizeText(file.Value));
        }
    }

    /// <summary>The files, keyed by path, ready for ContentSource.FromFiles (which rejects ones that aren't content).</summary>
    public Dictionary<string, string> Files()
    {
        var all = new Dictionary<string, string>();
        // The loop stops at the shorter list, so lists of different lengths cannot throw here;
        // Problem() reports the mismatch instead.
        for (int i = 0; i < paths.Count && i < texts.Count; i++) all[paths[i]] = texts[i];
        return all;
    }

    /// <summary>What custom rules are called by every lobby: the contents' hash with the name inside, so different rules carrying the same Lua still differ.</summary>
    public string Hash() => HashOf().ToHex();

    /// <summary>The contents' hash with the name inside, so the same Lua under different names still differs. The same shape in memory and on disk.</summary>
    public Hash32 HashOf()
    {
        var all = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, string> file in Files()) all[ContentSource.NormalizePath(file.Key) ?? file.Key] = CanonicalText.Encode(file.Value);
        // Only the name goes into the hashed manifest, not the author or description. Editing
        // those two keeps the hash, so lobbies still match the package, while renaming it gives a
        // new hash.
        all[GameTypeLibrary.INFO] = CanonicalText.Encode("name: " + name + "\n");
        return PackageHash.Of(HashTag, all);
    }

    /// <summary>An entry's bounds: a readable name, few enough files, and their Lua in a size the game will hold at once.</summary>
    public string Problem()
    {
        if (string.IsNullOrEmpty(name) || name.Length > MAX_NAME) return "custom rules need a name of 1 to " + MAX_NAME + " characters";
        if (paths == null || texts == null || paths.Count != texts.Count) return "the package is damaged";
        if (paths.Count > 2000) return "more than " + 2000 + " files";
        long chars = 0;
        foreach (string path in paths)
            if (ContentSource.NormalizePath(path) == null) return path + " is not a content path (lower-case letters, digits, '_', '-', '/', ending in .lua)";
        // This counts UTF-16 chars, not bytes. Two files of 1,500,000 chars each make 3,000,000,
        // which is over MAX_CHARS (2,097,152).
        foreach (string text in texts) chars += text == null ? 0 : text.Length;
        if (chars > MAX_CHARS) return "its files are longer than " + MAX_CHARS + " characters together";
        return null;
    }

    /// <summary>The base content with these rules' own files laid over it.</summary>
    public ContentSource Source()
    {
        var own = ContentSource.FromFiles(name, Files(), null);
        return ContentSource.Base.Overlay(name, own);
    }

    /// <summary>What is wrong with these rules, found by loading them afresh: empty when taking them is safe.</summary>
    public List<string> Validate()
    {
        var problems = new List<string>();
        string shape = Problem();
        // A package that fails the shape checks is not loaded into Lua at all; only its shape
        // problem is returned.
        if (shape != null) { problems.Add(shape); return problems; }
        var log = new CollectingLuaLog();
        var content = RulesContent.LoadUncached(Source(), log);
        problems.AddRange(content.Problems);
        if (content.Lua.Health.Faulted) problems.Add("the scripts were stopped: " + content.Lua.Health.Fault);
        return problems;
    }
}
