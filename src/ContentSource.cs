using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GameCommons.CustomContent;

/// <summary>
/// A content's script files: their safe relative paths and canonical text, read from a folder or
/// given as a dictionary, optionally overlaid by another content's files, with a hash over them.
/// </summary>
public sealed class ContentSource
{
    public string Label { get; private set; }
    public string Hash { get; private set; }
    public IList<string> OverlaidPaths { get; private set; }

    private ContentSource(string label, SortedDictionary<string, string> files, IList<string> overlaid)
    {
        Label = label;
        this.files = files;
        OverlaidPaths = overlaid ?? new List<string>();
        Hash = ComputeHash(files);
    }

    /// <summary>The content's relative paths (lower-case, '/'-separated).</summary>
    public IEnumerable<string> Paths { get { return files.Keys; } }
    public int Count { get { return files.Count; } }

    public bool Exists(string path) { return path != null && files.ContainsKey(path); }

    /// <summary>The text of a content file, or null.</summary>
    public string ReadText(string path)
    {
        string text;
        return files.TryGetValue(path, out text) ? text : null;
    }

    /// <summary>
    /// The file's "path" in an error: labelled with the content for an overlaid file, the plain
    /// relative path otherwise.
    /// </summary>
    public string Describe(string path)
    {
        // Only paths the overlay supplied get the prefix, e.g. "[label] units/a.lua".
        return !OverlaidPaths.Contains(path) ? path : "[" + Label + "] " + path;
    }

    /// <summary>
    /// A content path is safe (no traversal, no absolute, no double slash) and a .lua file:
    /// lower-case alphanumerics, '_', '-', '/', '.', ending in .lua, at most 160 characters. Returns the
    /// normalised path (lower-cased, '/'-separated) or null.
    /// </summary>
    public static string NormalizePath(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        // "Units\Foo.LUA" becomes "units/foo.lua". Lower-casing comes first, so the length and
        // character checks see the final form.
        string p = path.Replace('\\', '/').ToLowerInvariant();
        // ".." anywhere is refused, even inside a name such as "a..b.lua".
        if (p.StartsWith("/") || p.Contains("//") || p.Contains("..") || !p.EndsWith(".lua") || p.Length > 160) return null;
        foreach (char c in p)
            if (!(c >= 'a' && c <= 'z') && !(c >= '0' && c <= '9') && c != '_' && c != '-' && c != '/' && c != '.') return null;
        return p;
    }

    /// <summary>The canonical text form (CanonicalText).</summary>
    public static string NormalizeText(string text)
    {
        return CanonicalText.Normalize(text);
    }

    /// <summary>
    /// Canonicalises a dictionary of path:text into a ContentSource (paths safe + normalised, text
    /// canonical; no file over a size or count limit). An unsafe path or a file over the limit goes
    /// to problems (when one is given) and is left out.
    /// </summary>
    public static ContentSource FromFiles(string label, IDictionary<string, string> raw, List<string> problems)
    {
        SortedDictionary<string, string> files = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, string> kv in raw)
        {
            string path = NormalizePath(kv.Key);
            if (path == null)
            {
                if (problems != null) problems.Add(kv.Key + ": not a content path (lower-case letters, digits, '_', '-', '/', ending in .lua)");
                continue;
            }
            // A rejected path or oversized file is skipped before the count check, so it never
            // uses up one of the MaxFiles slots.
            if (kv.Value == null || kv.Value.Length > MaxFileChars)
            {
                if (problems != null) problems.Add(path + ": longer than " + MaxFileChars + " characters");
                continue;
            }
            if (files.Count >= MaxFiles)
            {
                if (problems == null) break;
                problems.Add("more than " + MaxFiles + " files");
                break;
            }
            // Two raw keys that normalise to the same path keep the later one's text.
            files[path] = NormalizeText(kv.Value);
        }

        return new ContentSource(label, files, null);
    }

    /// <summary>
    /// This content's files overlaid by another's (which win on a path); OverlaidPaths names the
    /// paths the other content supplied.
    /// </summary>
    public ContentSource Overlay(string label, ContentSource gameType)
    {
        SortedDictionary<string, string> files = new SortedDictionary<string, string>(this.files, StringComparer.Ordinal);
        List<string> overlaid = new List<string>();
        // OverlaidPaths lists every path of gameType, including ones this content lacked.
        foreach (string path in gameType.Paths)
        {
            files[path] = gameType.ReadText(path);
            overlaid.Add(path);
        }
        return new ContentSource(label, files, overlaid);
    }

    /// <summary>
    /// The content's hash: its sorted paths and CanonicalText bytes, no labels.
    /// </summary>
    public static string ComputeHash(SortedDictionary<string, string> files)
    {
        // The hash covers only paths and text, so the same files under another label, or reached
        // through an overlay, hash the same. Ordinal order keeps it independent of culture.
        List<string> paths = new List<string>(files.Keys);
        paths.Sort(StringComparer.Ordinal);
        var hash = PackageHash.Of(BaseHashTag, paths, path => CanonicalText.Encode(files[path]));
        return hash.ToHex();
    }

    /// <summary>The tag the content hash starts from.</summary>
    public const string BaseHashTag = "SALTBASE/1\n";
    /// <summary>The game's own content folder, in StreamingAssets.</summary>
    public static string BaseFolder { get { return Path.Combine(UnityEngine.Application.streamingAssetsPath, "Content"); } }

    /// <summary>The game's own content, read once from BaseFolder.</summary>
    private static ContentSource baseContent;
    public static ContentSource Base
    {
        get
        {
            // Read lazily and once. A missing folder gives an empty content with no problem
            // reported, since problems is null here.
            if (baseContent == null) baseContent = FromFolder(BaseLabel, BaseFolder, null);
            return baseContent;
        }
    }
    public const string BaseLabel = "base";

    public const int MaxFiles = 2000;
    public const int MaxFileChars = 256 * 1024;

    /// <summary>Every .lua under a content folder, its relative path and text; a missing folder goes to problems (when one is given).</summary>
    public static ContentSource FromFolder(string label, string folder, List<string> problems)
    {
        Dictionary<string, string> raw = new Dictionary<string, string>();
        if (Directory.Exists(folder))
        {
            // The trailing separator is trimmed so the +1 below skips exactly one separator: root
            // ".../Content" and file ".../Content/units/a.lua" give "units/a.lua". Backslashes are
            // left for NormalizePath.
            string root = Path.GetFullPath(folder).TrimEnd('\\', '/');
            foreach (string file in Directory.GetFiles(root, "*.lua", SearchOption.AllDirectories))
            {
                string relative = Path.GetFullPath(file).Substring(root.Length + 1);
                raw[relative] = ReadAllText(file);
            }
        }
        else if (problems != null) problems.Add("no content folder at " + folder);

        return FromFiles(label, raw, problems);
    }

    /// <summary>A file's text, read as UTF-8.</summary>
    private static string ReadAllText(string file)
    {
        // Opened read-only with FileShare.Read, so other readers may hold the file too.
        // StreamReader detects and drops a byte order mark.
        using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            return reader.ReadToEnd();
    }

    private readonly SortedDictionary<string, string> files;
}
