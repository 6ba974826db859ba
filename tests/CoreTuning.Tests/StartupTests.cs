/*
 * One xUnit test writes an INI settings file, builds the main window and reads its members and
 * controls by name through FormAccess to check the detected hardware and the loaded settings.
 */
using System.Windows.Forms;
using Xunit;

namespace CoreTuning.Tests
{
	public class StartupTests
	{
		// the window opens on the stand-in CPU and GPU with the settings the INI file holds.
		[Fact]
		public void FormDetectsStandInHardwareAndLoadsSettings()
		{
			// The settings are written before the form is built so that its constructor has them
			// to load.
			FormAccess.WriteSettings("[SETTINGS]", "FIRST_START=True", "AUTO_APPLY=True", "LOGGING=False");

			// The using block disposes the form even when an assertion fails.
			using (MainForm form = new MainForm())
			{
				Assert.NotEqual(MainForm.CpuModel.Undefined, FormAccess.Get<MainForm.CpuModel>(form, "DetectedCpu"));
				Assert.StartsWith("AMD Radeon RX 6", FormAccess.Get<string>(form, "GpuName"));
				Assert.True(FormAccess.Get<Button>(form, "cpuDiagnosticButton").Enabled);
				Assert.True(FormAccess.Get<Button>(form, "profilesButton").Enabled);
				Assert.True(FormAccess.Get<Button>(form, "rxTunerButton").Enabled);
				Assert.True(FormAccess.Get<CheckBox>(form, "autoApplyCheckBox").Checked);
				Assert.False(FormAccess.Get<CheckBox>(form, "loggingCheckBox").Checked);
				Assert.True(FormAccess.Get<bool>(form, "FirstStartDone"));
			}
		}
	}
}
