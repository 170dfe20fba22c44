// Stand-in for the JWC recent-files menu: the most recent files as numbered items under a menu item,
// kept in the running program's config (appSettings "MruFile1".."MruFile8").
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Windows.Forms;

namespace JWC {
	public class MruStripMenu {
		public delegate void ClickedHandler(int number, string filename);

		const int MAX = 8;
		readonly ToolStripMenuItem menu;
		readonly ClickedHandler handler;
		readonly List<string> files = new List<string>();

		public MruStripMenu(ToolStripMenuItem recentFileMenuItem, ClickedHandler clickedHandler) {
			menu = recentFileMenuItem;
			handler = clickedHandler;
			var settings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings;
			for (int i = 1; i <= MAX; i++) {
				var f = settings["MruFile" + i]?.Value;
				if (!string.IsNullOrEmpty(f)) files.Add(f);
			}
			rebuild();
		}

		public void AddFile(string filename) {
			files.RemoveAll(f => string.Equals(f, filename, StringComparison.OrdinalIgnoreCase));
			files.Insert(0, filename);
			if (files.Count > MAX) files.RemoveRange(MAX, files.Count - MAX);
			rebuild();
		}

		public void RemoveFile(string filename) {
			files.RemoveAll(f => string.Equals(f, filename, StringComparison.OrdinalIgnoreCase));
			rebuild();
		}

		public void SaveToAppSettings() {
			var cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
			// Mono saves only the settings marked modified, so the others are marked to keep them.
			foreach (KeyValueConfigurationElement e in cfg.AppSettings.Settings) e.Value = e.Value;
			for (int i = 1; i <= MAX; i++) {
				cfg.AppSettings.Settings.Remove("MruFile" + i);
				if (i <= files.Count) cfg.AppSettings.Settings.Add("MruFile" + i, files[i - 1]);
			}
			cfg.Save();
		}

		void rebuild() {
			menu.DropDownItems.Clear();
			for (int i = 0; i < files.Count; i++) {
				int number = i + 1;
				string file = files[i];
				menu.DropDownItems.Add(new ToolStripMenuItem(number + " " + file, null, (s, e) => handler(number, file)));
			}
		}
	}
}
