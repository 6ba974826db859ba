using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CoreTuning
{
	/// <summary>The program's small modal dialogs, each placed at the point its caller gives.</summary>
	internal static class DialogForm
	{
		/// <summary>An empty fixed-size dialog window with that caption, placed at x, y.</summary>
		internal static Form Window(string caption, int x, int y, int width, int height)
		{
			Form form = new Form();
			form.FormBorderStyle = FormBorderStyle.FixedDialog;
			form.StartPosition = FormStartPosition.Manual;
			form.Location = new Point(x, y);
			form.ClientSize = new Size(width, height);
			form.Text = caption;
			form.MaximizeBox = false;
			form.MinimizeBox = false;
			return form;
		}

		internal static Form Create(string title, string text, int x, int y, params string[] buttons)
		{
			Form form = DialogForm.Window("HYDRA", x, y, 600, 200);
			form.Controls.Add(new Label { Text = title, Font = new Font(FontFamily.GenericSansSerif, 10f, FontStyle.Bold), Location = new Point(12, 12), Size = new Size(576, 40) });
			form.Controls.Add(new Label { Text = text, Location = new Point(12, 56), Size = new Size(576, 80) });
			for (int i = 0; i < buttons.Length; i++)
			{
				Button button = new Button { Text = buttons[i], Tag = (i + 1).ToString(), Location = new Point(600 - (buttons.Length - i) * 110, 156), Size = new Size(100, 30) };
				button.Click += (s, e) => { form.Tag = ((Button)s).Tag; form.Close(); };
				form.Controls.Add(button);
			}
			return form;
		}
	}

	internal static class MessageDialog
	{
		public static void ShowMessage(string title, string text, int x, int y)
		{
			using (Form form = DialogForm.Create(title, text, x, y, "OK"))
			{
				form.ShowDialog();
			}
		}

	}

	internal static class ChoiceDialog
	{
		/// <summary>Returns "1" for the first button, "2" for the second, "0" when closed without a choice.</summary>
		public static string Ask(string title, string text, string button1, string button2, int x, int y)
		{
			using (Form form = DialogForm.Create(title, text, x, y, button1, button2))
			{
				form.ShowDialog();
				return (string)form.Tag ?? "0";
			}
		}

	}

	internal static class DeviceSelector
	{
		/// <summary>Lists the devices that have a label other than "N/A"; the one chosen is written to selected.</summary>
		public static void Select(string[] labels, ref int selected, int x, int y)
		{
			using (Form form = DialogForm.Create("Select the device", "", x, y, "OK"))
			{
				ComboBox list = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(12, 56), Width = 576 };
				int[] indices = Enumerable.Range(0, labels.Length).Where(i => labels[i] != "N/A").ToArray();
				foreach (int index in indices)
				{
					list.Items.Add(labels[index]);
				}
				list.SelectedIndex = Math.Max(0, Array.IndexOf(indices, selected));
				form.Controls.Add(list);
				form.ShowDialog();
				if (indices.Length > 0 && list.SelectedIndex >= 0)
				{
					selected = indices[list.SelectedIndex];
				}
			}
		}

	}
}
