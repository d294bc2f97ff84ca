using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GameCommons.CustomContent {
	/// <summary>
	/// The identity of a package: SHA-256 over its tag and its files. Every part is framed by its
	/// length (8 bytes, big-endian), tag first, then each file's path (UTF-8) and bytes, so two
	/// different packages never feed the hash the same stream. Never change this: hashes are
	/// exchanged between players and kept on disk.
	/// </summary>
	public static class PackageHash {
		/// <summary>The hash of the files at these paths, in the order given (callers sort them ordinally).</summary>
		public static Hash32 Of(string tag, IEnumerable<string> paths, Func<string, byte[]> bytesOf) {
			using (IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256)) {
				Framed(sha, Encoding.UTF8.GetBytes(tag));
				foreach (string path in paths) {
					Framed(sha, Encoding.UTF8.GetBytes(path));
					Framed(sha, bytesOf(path));
				}
				return new Hash32(sha.GetHashAndReset());
			}
		}

		/// <summary>The hash of path → bytes, whatever the dictionary's order: the paths are taken in ordinal order.</summary>
		public static Hash32 Of(string tag, IReadOnlyDictionary<string, byte[]> files) {
			List<string> paths = files.Keys.ToList();
			paths.Sort(StringComparer.Ordinal);
			return Of(tag, paths, path => files[path]);
		}

		private static void Framed(IncrementalHash sha, byte[] part) {
			byte[] length = new byte[8];
			ulong n = (ulong)part.LongLength;
			for (int i = 7; i >= 0; i--) { length[i] = (byte)n; n >>= 8; }
			sha.AppendData(length);
			sha.AppendData(part);
		}
	}

	/// <summary>A 32-byte hash (SHA-256). The default value is all zeros: no hash.</summary>
	public struct Hash32 : IEquatable<Hash32> {
		// The 32 bytes, big-endian, in four parts.
		private readonly ulong a, b, c, d;

		internal Hash32(byte[] bytes) {
			a = Part(bytes, 0); b = Part(bytes, 8); c = Part(bytes, 16); d = Part(bytes, 24);
		}

		private Hash32(ulong a, ulong b, ulong c, ulong d) {
			this.a = a; this.b = b; this.c = c; this.d = d;
		}

		private static ulong Part(byte[] bytes, int at) {
			ulong n = 0;
			for (int i = 0; i < 8; i++) n = (n << 8) | bytes[at + i];
			return n;
		}

		/// <summary>True for the default value, which no content hashes to in practice.</summary>
		public bool IsZero { get { return (a | b | c | d) == 0; } }

		/// <summary>The 64 hex digits, always lower-case.</summary>
		public string ToHex() {
			return a.ToString("x16", CultureInfo.InvariantCulture) + b.ToString("x16", CultureInfo.InvariantCulture)
				+ c.ToString("x16", CultureInfo.InvariantCulture) + d.ToString("x16", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Reads what ToHex writes: exactly 64 lower-case hex digits. Anything else (another length,
		/// other characters, upper case) is refused, so a hash is only found in the one form it is
		/// written in everywhere.
		/// </summary>
		public static bool TryParseHex(string hex, out Hash32 hash) {
			hash = default(Hash32);
			if (hex == null || hex.Length != 64) return false;
			ulong[] parts = new ulong[4];
			for (int i = 0; i < 64; i++) {
				char ch = hex[i];
				int digit = ch >= '0' && ch <= '9' ? ch - '0' : ch >= 'a' && ch <= 'f' ? ch - 'a' + 10 : -1;
				if (digit < 0) return false;
				parts[i / 16] = (parts[i / 16] << 4) | (uint)digit;
			}
			hash = new Hash32(parts[0], parts[1], parts[2], parts[3]);
			return true;
		}

		public bool Equals(Hash32 other) { return a == other.a && b == other.b && c == other.c && d == other.d; }
		public override bool Equals(object obj) { return obj is Hash32 && Equals((Hash32)obj); }
		public override int GetHashCode() { return a.GetHashCode(); }
		public static bool operator ==(Hash32 x, Hash32 y) { return x.Equals(y); }
		public static bool operator !=(Hash32 x, Hash32 y) { return !x.Equals(y); }
	}
}
