using System;
using System.Text;

namespace GameCommons.CustomContent {
	/// <summary>
	/// The one form content text is hashed, stored and sent in: UTF-8 with no byte order mark and
	/// '\n' line ends, so the same text gives the same bytes on every machine.
	/// </summary>
	public static class CanonicalText {
		private static readonly UTF8Encoding STRICT = new UTF8Encoding(false, true);
		private static readonly UTF8Encoding LENIENT = new UTF8Encoding(false, false);

		/// <summary>The text with a leading byte order mark dropped and "\r\n" and lone '\r' made '\n'; null is "".</summary>
		public static string Normalize(string text) {
			if (string.IsNullOrEmpty(text)) return "";
			if (text[0] == '\uFEFF') text = text.Substring(1);
			if (text.IndexOf('\r') < 0) return text;
			return text.Replace("\r\n", "\n").Replace('\r', '\n');
		}

		/// <summary>The canonical bytes of the text: normalized, then UTF-8 without a byte order mark.</summary>
		public static byte[] Encode(string text) {
			return STRICT.GetBytes(Normalize(text));
		}

		/// <summary>
		/// The canonical text of UTF-8 bytes (a byte order mark is dropped). Strict: bytes that are not
		/// UTF-8 throw an ArgumentException (DecoderFallbackException); otherwise they become U+FFFD.
		/// </summary>
		public static string Decode(byte[] bytes, bool strict) {
			return Normalize((strict ? STRICT : LENIENT).GetString(bytes));
		}
	}
}
