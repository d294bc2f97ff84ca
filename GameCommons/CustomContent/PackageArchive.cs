using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace GameCommons.CustomContent {
	/// <summary>What a path inside a package is: content to read, or something else, passed over quietly.</summary>
	public enum PathVerdict {
		Accept,
		NotContent
	}

	/// <summary>The limits an archive or folder is read (and refused) by, all checked before anything is unpacked.</summary>
	public sealed class ArchiveRules {
		/// <summary>The manifest's path, lower-case; found whatever its case.</summary>
		public string ManifestName { get; set; }
		/// <summary>The most files an archive may hold, or a folder may have accepted.</summary>
		public int MaxFiles { get; set; }
		/// <summary>The largest an archive may be.</summary>
		public long MaxArchiveBytes { get; set; }
		/// <summary>The most the accepted files may hold together, unpacked.</summary>
		public long MaxTotalBytes { get; set; }
		/// <summary>The most one accepted file may hold, unpacked, by its lower-case path.</summary>
		public Func<string, long> MaxBytesFor { get; set; }
		/// <summary>Whether a file is read, by its path: lower-case, '/'-separated, relative to the package.</summary>
		public Func<string, PathVerdict> Classify { get; set; }
	}

	/// <summary>
	/// A package as a zip (which 7-Zip and the like open) or as a folder laid out the same: a manifest
	/// and content files by relative path.
	/// </summary>
	public static class PackageArchive {
		// Fixed so that the same files always zip to the same bytes.
		private static readonly DateTimeOffset STAMP = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

		/// <summary>
		/// The accepted files of a zip, path ('/'-separated, case kept) → bytes, in the archive's order;
		/// or null, with the reason in problems, when it is refused: not a zip, too large, too many
		/// files, a file or the total over its limit. Files Classify doesn't accept are skipped. With
		/// unwrapFolder, a zip of the package's folder itself (every file under one folder holding the
		/// manifest) reads like a zip of the folder's contents.
		/// </summary>
		public static List<KeyValuePair<string, byte[]>> Read(byte[] archive, ArchiveRules rules, List<string> problems, bool unwrapFolder) {
			if (archive.LongLength > rules.MaxArchiveBytes) {
				problems.Add("it is " + Kb(archive.LongLength) + ", over the " + Kb(rules.MaxArchiveBytes) + " limit");
				return null;
			}
			try {
				using (ZipArchive zip = new ZipArchive(new MemoryStream(archive, false), ZipArchiveMode.Read)) {
					// Folder entries, and the resource forks macOS adds under __MACOSX/, are not files of the package.
					List<ZipArchiveEntry> entries = zip.Entries.Where(e => !IsFolder(e.FullName) && !e.FullName.StartsWith("__MACOSX/", StringComparison.Ordinal)).ToList();
					if (entries.Count > rules.MaxFiles) {
						problems.Add("it has " + entries.Count + " files, more than " + rules.MaxFiles);
						return null;
					}
					string prefix = unwrapFolder ? WrappingFolder(entries.Select(e => Slashed(e.FullName)).ToList(), rules.ManifestName) : "";

					var accepted = new List<KeyValuePair<string, ZipArchiveEntry>>();
					foreach (ZipArchiveEntry entry in entries) {
						string path = Slashed(entry.FullName);
						if (!path.StartsWith(prefix, StringComparison.Ordinal)) continue;
						path = path.Substring(prefix.Length);
						if (rules.Classify(path.ToLowerInvariant()) != PathVerdict.Accept) continue;
						accepted.Add(new KeyValuePair<string, ZipArchiveEntry>(path, entry));
					}
					// Every limit is checked on the sizes the archive declares before anything is unpacked.
					if (OverLimits(accepted.Select(file => new KeyValuePair<string, long>(file.Key, file.Value.Length)), rules, problems)) return null;

					// Unpacked no further than the limits, whatever sizes the archive claimed.
					var files = new List<KeyValuePair<string, byte[]>>();
					long unpacked = 0;
					foreach (KeyValuePair<string, ZipArchiveEntry> file in accepted) {
						long limit = Math.Min(rules.MaxBytesFor(file.Key.ToLowerInvariant()), rules.MaxTotalBytes - unpacked);
						byte[] bytes;
						using (Stream stream = file.Value.Open()) bytes = ReadAtMost(stream, limit);
						if (bytes == null) {
							problems.Add(file.Key + " unpacks to more than the archive says, over the limits");
							return null;
						}
						unpacked += bytes.Length;
						files.Add(new KeyValuePair<string, byte[]>(file.Key, bytes));
					}
					return files;
				}
			} catch (Exception e) when (e is InvalidDataException || e is NotSupportedException || e is IOException) {
				problems.Add("it isn't a zip archive that can be read: " + e.Message);
				return null;
			}
		}

		/// <summary>
		/// The accepted files under a folder, relative path ('/'-separated, case kept) → bytes, in
		/// ordinal path order; empty when none is accepted (neither manifest nor content); null, with
		/// the reason in problems, when over the limits. Only accepted files count towards MaxFiles.
		/// </summary>
		public static List<KeyValuePair<string, byte[]>> ReadFolder(string folder, ArchiveRules rules, List<string> problems) {
			string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			List<string> all = Directory.GetFiles(root, "*", SearchOption.AllDirectories).ToList();
			all.Sort(StringComparer.Ordinal);

			var accepted = new List<KeyValuePair<string, string>>();
			foreach (string file in all) {
				string path = Slashed(Path.GetFullPath(file).Substring(root.Length + 1));
				if (rules.Classify(path.ToLowerInvariant()) != PathVerdict.Accept) continue;
				if (accepted.Count == rules.MaxFiles) {
					problems.Add("it has more than " + rules.MaxFiles + " files");
					return null;
				}
				accepted.Add(new KeyValuePair<string, string>(path, file));
			}
			if (OverLimits(accepted.Select(file => new KeyValuePair<string, long>(file.Key, new FileInfo(file.Value).Length)), rules, problems)) return null;

			var files = new List<KeyValuePair<string, byte[]>>();
			foreach (KeyValuePair<string, string> file in accepted) files.Add(new KeyValuePair<string, byte[]>(file.Key, File.ReadAllBytes(file.Value)));
			return files;
		}

		/// <summary>A zip with one entry per file, in ordinal path order and with a fixed time, so the same files give the same bytes; Read gives each file back byte for byte.</summary>
		public static byte[] Write(IReadOnlyDictionary<string, byte[]> files) {
			List<string> paths = files.Keys.ToList();
			paths.Sort(StringComparer.Ordinal);
			using (MemoryStream memory = new MemoryStream()) {
				using (ZipArchive zip = new ZipArchive(memory, ZipArchiveMode.Create, true)) {
					foreach (string path in paths) {
						ZipArchiveEntry entry = zip.CreateEntry(path, CompressionLevel.Optimal);
						entry.LastWriteTime = STAMP;
						byte[] bytes = files[path];
						using (Stream stream = entry.Open()) stream.Write(bytes, 0, bytes.Length);
					}
				}
				return memory.ToArray();
			}
		}

		/// <summary>A size for messages, in whole kilobytes rounded up ("8,193 KB"), the same on every machine.</summary>
		public static string Kb(long bytes) {
			return ((bytes + 1023) / 1024).ToString("N0", CultureInfo.InvariantCulture) + " KB";
		}

		/// <summary>Each accepted file (path → size) against its own limit, then all of them against the total; true, with the reasons in problems, when any is over.</summary>
		private static bool OverLimits(IEnumerable<KeyValuePair<string, long>> sizes, ArchiveRules rules, List<string> problems) {
			long total = 0;
			bool refused = false;
			foreach (KeyValuePair<string, long> file in sizes) {
				long limit = rules.MaxBytesFor(file.Key.ToLowerInvariant());
				if (file.Value > limit) {
					problems.Add(file.Key + " is " + Kb(file.Value) + ", over the " + Kb(limit) + " limit");
					refused = true;
				}
				total += file.Value;
			}
			if (total > rules.MaxTotalBytes) {
				problems.Add("its files hold " + Kb(total) + " together, over the " + Kb(rules.MaxTotalBytes) + " limit");
				refused = true;
			}
			return refused;
		}

		private static bool IsFolder(string name) {
			return name.EndsWith("/", StringComparison.Ordinal) || name.EndsWith("\\", StringComparison.Ordinal);
		}

		private static string Slashed(string path) {
			return path.Replace('\\', '/');
		}

		/// <summary>"X/" when every path lies under the one folder X and X holds the manifest (in any case) while the top does not; "" otherwise.</summary>
		private static string WrappingFolder(List<string> paths, string manifest) {
			if (paths.Count == 0 || paths.Any(p => string.Equals(p, manifest, StringComparison.OrdinalIgnoreCase))) return "";
			int slash = paths[0].IndexOf('/');
			if (slash <= 0) return "";
			string prefix = paths[0].Substring(0, slash + 1);
			if (!paths.All(p => p.StartsWith(prefix, StringComparison.Ordinal))) return "";
			return paths.Any(p => string.Equals(p.Substring(prefix.Length), manifest, StringComparison.OrdinalIgnoreCase)) ? prefix : "";
		}

		/// <summary>The stream's bytes, or null when it holds more than limit.</summary>
		private static byte[] ReadAtMost(Stream stream, long limit) {
			using (MemoryStream memory = new MemoryStream()) {
				byte[] buffer = new byte[81920];
				int read;
				while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
					if (memory.Length + read > limit) return null;
					memory.Write(buffer, 0, read);
				}
				return memory.ToArray();
			}
		}
	}
}
