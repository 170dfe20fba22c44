using System;
using System.ComponentModel;
using System.Linq;

namespace Galsanor.Utils {
	public static class EnumExtensions {
		/// <summary>
		/// The value's [Description] text; its name where it has none, its number in hex where it
		/// has no name.
		/// </summary>
		public static string GetDescription(this Enum value) {
			var field = value.GetType().GetField(value.ToString());
			if (field == null) return "0x" + Convert.ToInt64(value).ToString("X2");
			var d = field.GetCustomAttributes(typeof(DescriptionAttribute), false).Cast<DescriptionAttribute>().FirstOrDefault();
			return d?.Description ?? value.ToString();
		}
	}
}
