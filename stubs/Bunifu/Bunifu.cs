// Stand-in for Bunifu.UI.WinForms (a commercial UI library, not served by any registry): only the
// types and members the program uses, each a thin WinForms subclass doing the real work.
using System.Windows.Forms;

namespace Bunifu.UI.WinForms
{
	/// <summary>The pages control; the program casts it to TabControl.</summary>
	public class BunifuPages : TabControl
	{
	}

	/// <summary>The window effect: when FadeWhenInactive is set, the form fades while it is not active.</summary>
	public class BunifuFormDock : System.ComponentModel.Component
	{
		private Form form;
		private double inactiveOpacity = 0.85;

		public Form ContainerControl
		{
			get { return form; }
			set
			{
				form = value;
				form.Activated += (s, e) => form.Opacity = 1.0;
				form.Deactivate += (s, e) => { if (FadeWhenInactive) form.Opacity = inactiveOpacity; };
			}
		}

		public bool FadeWhenInactive { get; set; }
	}

	/// <summary>The button the program reaches through ((Control)x).Enabled; PerformClick clicks it even while its page is hidden.</summary>
	public class BunifuButton : Button
	{
		public new void PerformClick()
		{
			this.OnClick(System.EventArgs.Empty);
		}
	}
}
