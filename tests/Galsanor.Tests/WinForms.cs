using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Galsanor.Tests {
	/// <summary>
	/// Driving a window as a person would: its handlers, its fields, and answers to the modal dialogs
	/// it opens.
	/// </summary>
	static class WinForms {
		const BindingFlags ALL = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		public static object Call(object o, string method, params object[] args) {
			try {
				return o.GetType().GetMethod(method, ALL).Invoke(o, args);
			} catch (TargetInvocationException e) {
				throw e.InnerException;
			}
		}

		public static void Handler(object o, string method) { Call(o, method, null, EventArgs.Empty); }

		public static T Field<T>(object o, string name) => (T) o.GetType().GetField(name, ALL).GetValue(o);

		public static IEnumerable<Control> All(Control c) {
			foreach (Control x in c.Controls) {
				yield return x;
				foreach (var y in All(x)) yield return y;
			}
		}

		public static void Pump(int ms = 200) {
			var end = DateTime.Now.AddMilliseconds(ms);
			while (DateTime.Now < end) {
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		/// <summary>
		/// When the next modal dialog whose type name contains the text opens, hands it to answer.
		/// </summary>
		public static void Answer(string typeName, Action<Form> answer) {
			var t = new System.Windows.Forms.Timer { Interval = 50 };
			var until = DateTime.Now.AddSeconds(30);
			t.Tick += (s, e) => {
				var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible && x.GetType().FullName.Contains(typeName));
				if (f == null && DateTime.Now < until) return;
				t.Stop();
				t.Dispose();
				if (f == null) return;
				try {
					answer(f);
				} catch {
					f.DialogResult = DialogResult.Cancel;
				}
			};
			t.Start();
		}

		/// <summary>
		/// Answers the next message box with the button, keeping its text.
		/// </summary>
		public static Func<string> AnswerMessage(DialogResult result) {
			string text = null;
			Answer("MessageBox", f => {
				text = Field<string>(f, "msgbox_text");
				f.DialogResult = result;
			});
			return () => text;
		}
	}
}
