/*
 * Joins bytes as decimal numbers, so {1, 255} with "-" gives "1-255".
 */
using System.Linq;

namespace Galsanor.Utils {
	public static class Conversions {
		public static string ArrayToString(byte[] data, string separator) {
			return string.Join(separator, data.Select(b => b.ToString()));
		}
	}
}
