using System;
using System.Drawing;
using System.Windows.Forms;

namespace CoreTuning
{
	/// <summary>
	/// The assistant's question after a failure (MainForm.FailureReviewAndBoostTest AnalyseFailure): a message, a question
	/// and up to five answer buttons, of which only the enabled ones are shown. Returns the
	/// zero-based number of the answer; closing the window counts as the last enabled answer (the
	/// "ignore" one).
	/// </summary>
	internal static class AssistantDialog
	{
		public static int Ask(string message, string question, bool enabled1, string text1, bool enabled2, string text2, bool enabled3, string text3, bool enabled4, string text4, bool enabled5, string text5, int x, int y)
		{
			bool[] enabled = new bool[] { enabled1, enabled2, enabled3, enabled4, enabled5 };
			string[] texts = new string[] { text1, text2, text3, text4, text5 };
			int answer = Array.LastIndexOf(enabled, true);
			using (Form form = DialogForm.Window("HYDRA ASSISTANT", x, y, 700, 432))
			{
				form.Controls.Add(new Label { Text = message, Location = new Point(16, 16), Size = new Size(668, 48) });
				form.Controls.Add(new Label { Text = question, Font = new Font(FontFamily.GenericSansSerif, 10f, FontStyle.Bold), Location = new Point(16, 72), Size = new Size(668, 48) });
				int top = 132;
				for (int i = 0; i < texts.Length; i++)
				{
					if (!enabled[i])
					{
						continue;
					}
					Button button = new Button { Text = texts[i], Tag = i, Location = new Point(16, top), Size = new Size(668, 40) };
					button.Click += (s, e) => { answer = (int)((Button)s).Tag; form.Close(); };
					form.Controls.Add(button);
					top += 52;
				}
				form.ShowDialog();
			}
			return answer;
		}
	}

	/// <summary>The benchmark menu (MainForm.FailureReviewAndBoostTest RunSelectedAction): returns 0-2 for the three tests and 3 for cancel or a closed window.</summary>
	internal static class ChoiceMenu
	{
		public static int Ask(int x, int y)
		{
			string[] texts = new string[] { "CB23: HYBRID OC + AMD PBO2", "CB23: AMD PBO2", "BOOST TEST", "CANCEL" };
			int choice = 3;
			using (Form form = DialogForm.Window("HYDRA", x, y, 600, 200))
			{
				form.Controls.Add(new Label { Text = "Select the test.", Font = new Font(FontFamily.GenericSansSerif, 10f, FontStyle.Bold), Location = new Point(12, 12), Size = new Size(576, 40) });
				for (int i = 0; i < texts.Length; i++)
				{
					Button button = new Button { Text = texts[i], Tag = i, Location = new Point(12 + i * 146, 120), Size = new Size(136, 48) };
					button.Click += (s, e) => { choice = (int)((Button)s).Tag; form.Close(); };
					form.Controls.Add(button);
				}
				form.ShowDialog();
			}
			return choice;
		}
	}
}
