using System.Drawing;
using System.Windows.Forms;

namespace Galsanor.WinUtils {
	/// <summary>
	/// Shows a long text in a plain editor-like window that can be read, selected and copied.
	/// </summary>
	public static class NotepadHelper {
		public static Form ShowMessage(string text, string title) {
			var f = new Form { Text = title, Width = 800, Height = 600 };
			f.Controls.Add(new TextBox {
				Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
				Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9), Text = text
			});
			f.Show();
			return f;
		}
	}
}
