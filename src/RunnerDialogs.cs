/*
 * Builds the CPU and GPU diagnostics dialogs on one shared form that lays out a seven-column grid.
 * Each Row call opens a row with its label in column 0. The Check, Number, TextField, Radio and
 * Note calls after it fill that row's columns 1 to 6 in call order. Each Configure method builds
 * its rows, shows the form modally and, only when the form closed through START, copies every
 * control's value back into its ref parameters and returns 0. Any other close returns 1. The
 * form's Name equals its title, which is how the tests find the open dialog.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CoreTuning
{
	/// <summary>Building blocks of the two diagnostics dialogs: a form with a grid of labelled fields and OK / CANCEL.</summary>
	internal sealed class RunnerForm : Form
	{
		/// <summary>
		/// Column 0 holds the row labels and columns 1-6 the fields; Row adds the rows one at a
		/// time.
		/// </summary>
		private readonly TableLayoutPanel table;
		/// <summary>
		/// Count of rows opened so far; Row and Place use row - 1 as the current row's index.
		/// </summary>
		private int row;

		/// <summary>True when the dialog was closed with START.</summary>
		public bool Accepted;

		/// <summary>
		/// x and y are screen coordinates, because StartPosition is Manual.
		/// </summary>
		public RunnerForm(string title, int x, int y, int width, int height)
		{
			this.Text = title;
			this.Name = title;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.StartPosition = FormStartPosition.Manual;
			this.Location = new Point(x, y);
			this.ClientSize = new Size(width, height);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.AutoScroll = true;
			this.table = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 7 };
			FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
			Button cancel = new Button { Text = "CANCEL", Name = "cancelButton", Size = new Size(100, 30) };
			Button start = new Button { Text = "START", Name = "startButton", Size = new Size(100, 30) };
			// Closing through the title bar runs neither handler, so Accepted keeps its default
			// false and both Configure methods treat that close like CANCEL.
			cancel.Click += delegate { this.Accepted = false; this.Close(); };
			start.Click += delegate { this.Accepted = true; this.Close(); };
			buttons.Controls.Add(cancel);
			buttons.Controls.Add(start);
			// Enter presses START and Escape presses CANCEL.
			this.AcceptButton = start;
			this.CancelButton = cancel;
			// The fill table is added before the button strip, so the strip sits later in the
			// collection and is docked first. It keeps its 40 pixels at the bottom and the table
			// takes the rest.
			this.Controls.Add(this.table);
			this.Controls.Add(buttons);
		}

		/// <summary>Starts a new row of the grid with a label in the first column.</summary>
		public void Row(string label)
		{
			// RowCount grows by one per call, so the grid is exactly as tall as the rows opened.
			this.row++;
			this.table.RowCount = this.row;
			// A label ending in a colon marks a section heading and is drawn bold. The empty
			// labels of continuation rows leave column 0 blank.
			this.table.Controls.Add(new Label { Text = label, AutoSize = true, Font = label.EndsWith(":") ? new Font(this.Font, FontStyle.Bold) : this.Font, Margin = new Padding(3, 6, 3, 3) }, 0, this.row - 1);
		}

		/// <summary>
		/// Column that the last field of the current row went into; the value carries over between
		/// rows until Place restarts it.
		/// </summary>
		private int column;

		private void Place(Control control)
		{
			// An empty column 1 means this is the row's first field, so placing restarts at column
			// 1; otherwise the field takes the next column. Example: in a test row the ON box
			// lands in column 1 and the SMT box, the sixth field, in column 6.
			this.column = this.table.GetControlFromPosition(1, this.row - 1) == null ? 1 : this.column + 1;
			this.table.Controls.Add(control, this.column, this.row - 1);
		}

		public CheckBox Check(string name, string text, bool value)
		{
			CheckBox box = new CheckBox { Name = name, Text = text, Checked = value, AutoSize = true };
			this.Place(box);
			return box;
		}

		public NumericUpDown Number(string name, int value, int min, int max, int step)
		{
			// The bounds are put in order first, so a caller that passes them reversed still gets
			// a valid range. This includes -maxPowerOffset and maxPowerOffset when the offset is
			// negative.
			NumericUpDown number = new NumericUpDown { Name = name, Minimum = Math.Min(min, max), Maximum = Math.Max(min, max), Increment = step, Width = 80 };
			// NumericUpDown throws on a Value outside its range, so the start value is clamped
			// first. For example, a saved sampling interval of 0 opens as 50 and one of 5000 as
			// 2000.
			number.Value = Math.Max(number.Minimum, Math.Min(number.Maximum, value));
			this.Place(number);
			return number;
		}

		public TextBox TextField(string name, string value)
		{
			// A null value shows as an empty box, so a test name that was never set comes back as
			// an empty string.
			TextBox box = new TextBox { Name = name, Text = value ?? "", Width = 160 };
			this.Place(box);
			return box;
		}

		public RadioButton Radio(string name, string text, bool value)
		{
			// Radio buttons placed in the same grid share one parent, so checking one clears the
			// other.
			RadioButton radio = new RadioButton { Name = name, Text = text, Checked = value, AutoSize = true };
			this.Place(radio);
			return radio;
		}

		public Label Note(string text)
		{
			Label label = new Label { Text = text, AutoSize = true, ForeColor = Color.DarkRed, Margin = new Padding(3, 6, 3, 3) };
			this.Place(label);
			// The note spans six columns, so its long text runs across the field columns instead
			// of widening one of them.
			this.table.SetColumnSpan(label, 6);
			return label;
		}
	}

	/// <summary>
	/// The CPU diagnostics dialog: which stages run, the tested cores, the Curve Optimizer search
	/// options, the limits the stages set and the six Prime95 tests (1-3 for the Curve Optimizer
	/// search, 4-6 for Hybrid OC). START writes the values back and returns 0; CANCEL returns 1
	/// and leaves them as they were.
	/// </summary>
	internal static class BenchmarkRunner
	{
		/// <summary>
		/// testEnabled, fftMin, fftMax, durations, modes and smt are read and written at indexes
		/// 0-5, so each needs at least six entries. Every coreOrder entry that is used must be a
		/// core number below cores.
		/// </summary>
		public static int Configure(bool pro, bool quick, string model, int cores, int threads, int[] coreOrder,
			ref bool coreStage, ref bool cinebenchPhase, ref int coStepDown, ref bool[] testedCores,
			ref bool allCorePhase, ref bool skipHocPhase, ref bool coreSweepPhase, ref bool hybridStage, ref int sampleIntervalMs,
			ref bool profileStage, ref bool autoVid, ref int ppt, ref int edc,
			ref int tdc, ref int thm, ref int fmax, ref int thm2,
			ref bool[] testEnabled, ref int[] fftMin, ref int[] fftMax, ref int[] durations, ref int[] modes, ref bool[] smt,
			int x, int y)
		{
			// A missing or wrongly sized selection is replaced with one that tests every core. The
			// new array reaches the caller through ref even when the dialog is then cancelled.
			if (testedCores == null || testedCores.Length != cores)
			{
				testedCores = Enumerable.Repeat(true, cores).ToArray();
			}
			using (RunnerForm form = new RunnerForm("CPU diagnostics", x, y, 968, 666))
			{
				form.Row("CPU:");
				form.Note(model + "    " + cores + " cores / " + threads + " threads");
				form.Row("Stages:");
				CheckBox stage1 = form.Check("coreStage", "1: Curve Optimizer search", coreStage);
				CheckBox stage2 = form.Check("hybridStage", "2: Hybrid OC", hybridStage);
				CheckBox stage3 = form.Check("profileStage", "3: profiles", profileStage);
				if (quick)
				{
					stage2.Enabled = false;
					stage3.Enabled = false;
					form.Note("QUICK mode: only stage 1 runs.");
				}
				form.Row("Tested cores (CPPC order):");
				// The CPPC order is used only when it has at least one entry per core, and only
				// its first cores entries are taken. Otherwise cores are listed as 0, 1, 2 and so
				// on.
				int[] order = coreOrder != null && coreOrder.Length >= cores ? coreOrder.Take(cores).ToArray() : Enumerable.Range(0, cores).ToArray();
				CheckBox[] coreBoxes = new CheckBox[cores];
				for (int i = 0; i < order.Length; i++)
				{
					// Each row holds six core boxes: 16 cores fill rows of 6, 6 and 4, and the
					// later rows get blank labels.
					if (i % 6 == 0 && i > 0)
					{
						form.Row("");
					}
					int core = order[i];
					// Boxes are stored by core number, not by display position, so the write-back
					// matches each box to its own core. Labels count from 1, so core 0 shows as
					// C01.
					coreBoxes[core] = form.Check("core" + core, "C" + (core + 1).ToString("00"), testedCores[core]);
				}
				form.Row("Curve Optimizer search:");
				CheckBox cinebench = form.Check("cinebenchPhase", "phase 2: Cinebench per core", cinebenchPhase);
				CheckBox allCore = form.Check("allCorePhase", "phase 3: all cores", allCorePhase);
				CheckBox skipHoc = form.Check("skipHocPhase", "skip phase 4", skipHocPhase);
				CheckBox sweep = form.Check("coreSweepPhase", "phase 6: report vs CO 0", coreSweepPhase);
				form.Row("CO step after a clean pass");
				NumericUpDown step = form.Number("coStepDown", coStepDown, 1, 10, 1);
				form.Row("Sampling interval, ms");
				NumericUpDown interval = form.Number("sampleInterval", sampleIntervalMs, 50, 2000, 50);
				form.Row("Limits (0 = no limit):");
				CheckBox vid = form.Check("autoVid", "Auto VID (profiles)", autoVid);
				form.Row("PPT W / EDC A / TDC A");
				NumericUpDown pptBox = form.Number("ppt", ppt, 0, 1000, 1);
				NumericUpDown edcBox = form.Number("edc", edc, 0, 1000, 1);
				NumericUpDown tdcBox = form.Number("tdc", tdc, 0, 1000, 1);
				form.Row("THM / THM2 C, Fmax MHz");
				NumericUpDown thmBox = form.Number("thm", thm, 0, 115, 1);
				NumericUpDown thm2Box = form.Number("thm2", thm2, 0, 115, 1);
				NumericUpDown fmaxBox = form.Number("fmax", fmax, 0, 6000, 25);
				form.Row("Prime95 tests:");
				form.Note("ON / FFT MIN K / FFT MAX K / DURATION s / MODE (0 all, 1 SSE, 2 AVX, 3 AVX2) / SMT");
				CheckBox[] onBoxes = new CheckBox[6];
				NumericUpDown[] minBoxes = new NumericUpDown[6];
				NumericUpDown[] maxBoxes = new NumericUpDown[6];
				NumericUpDown[] durationBoxes = new NumericUpDown[6];
				NumericUpDown[] modeBoxes = new NumericUpDown[6];
				CheckBox[] smtBoxes = new CheckBox[6];
				for (int test = 0; test < 6; test++)
				{
					// Indexes 0-2 are labelled CO search tests 1-3 and indexes 3-5 Hybrid OC tests
					// 4-6. Each row has exactly six fields, which fill columns 1 to 6.
					form.Row((test < 3 ? "CO search test " : "Hybrid OC test ") + (test + 1));
					onBoxes[test] = form.Check("test" + test + "On", "", testEnabled[test]);
					minBoxes[test] = form.Number("test" + test + "FftMin", fftMin[test], 4, 32768, 4);
					maxBoxes[test] = form.Number("test" + test + "FftMax", fftMax[test], 4, 32768, 4);
					durationBoxes[test] = form.Number("test" + test + "Duration", durations[test], 0, 86400, 10);
					modeBoxes[test] = form.Number("test" + test + "Mode", modes[test], 0, 3, 1);
					smtBoxes[test] = form.Check("test" + test + "Smt", "", smt[test]);
				}
				// ShowDialog blocks until the form closes; Accepted tells START apart from every
				// other way of closing.
				form.ShowDialog();
				if (!form.Accepted)
				{
					return 1;
				}
				coreStage = stage1.Checked;
				hybridStage = stage2.Checked;
				profileStage = stage3.Checked;
				for (int core = 0; core < cores; core++)
				{
					// A core with no box counts as tested. This happens when the order repeats one
					// core and leaves another out.
					testedCores[core] = coreBoxes[core] == null || coreBoxes[core].Checked;
				}
				cinebenchPhase = cinebench.Checked;
				allCorePhase = allCore.Checked;
				skipHocPhase = skipHoc.Checked;
				coreSweepPhase = sweep.Checked;
				coStepDown = (int)step.Value;
				sampleIntervalMs = (int)interval.Value;
				autoVid = vid.Checked;
				ppt = (int)pptBox.Value;
				edc = (int)edcBox.Value;
				tdc = (int)tdcBox.Value;
				thm = (int)thmBox.Value;
				thm2 = (int)thm2Box.Value;
				fmax = (int)fmaxBox.Value;
				for (int test = 0; test < 6; test++)
				{
					testEnabled[test] = onBoxes[test].Checked;
					fftMin[test] = (int)minBoxes[test].Value;
					// The stored maximum is never below the minimum: FFT MIN 128 with FFT MAX 64
					// is saved as 128 to 128.
					fftMax[test] = Math.Max(fftMin[test], (int)maxBoxes[test].Value);
					durations[test] = (int)durationBoxes[test].Value;
					modes[test] = (int)modeBoxes[test].Value;
					smt[test] = smtBoxes[test].Checked;
				}
				return 0;
			}
		}
	}

	/// <summary>
	/// The GPU diagnostics dialog: undervolting or overclocking, the two Kombustor tests, the
	/// comparison benchmark, the pre-steps and the start values and steps of the search, each
	/// bounded by the card's limits. START writes the values back and returns 0; CANCEL returns 1.
	/// </summary>
	internal static class TuningRunner
	{
		public static int Configure(bool pro, bool powerPlayNotRestored, int gpu, string[] labels, bool[] skipped,
			ref int test1Duration, ref int test2Duration, ref bool undervolting, ref bool compare, ref bool resetCurve, ref bool vramFromMax,
			ref int uvStep, ref int ocStep, ref int uvPower, ref int ocVid, ref int ocPower,
			ref int uvMaxFrequency, ref string test1Name, ref int coreClockLimit, ref int vramClock, ref string test2Name, ref int vramClockLimit,
			ref int powerLimit, ref int coreClockFloor, ref int vramClockFloor, ref int uvStartOffset, ref int ocStartOffset,
			ref int vidMax, ref int vidMin, ref int fanLimit,
			int minMemClock, int maxPowerOffset, int maxMemClock, int maxCoreClock, int minCoreClock,
			int tableMemMin, int tableMemMax, int tableCoreMin, int tableCoreMax, int maxFanSpeed, int maxVoltage, int minVoltage,
			int x, int y)
		{
			// Each usable range is the tighter of the card's limits and the table's, and a table
			// maximum of 0 sets no upper bound. Example: a card maximum of 2150 with a table
			// maximum of 2100 gives 2100, and with a table maximum of 0 it gives 2150.
			int memMin = Math.Max(minMemClock, tableMemMin);
			int memMax = tableMemMax > 0 ? Math.Min(maxMemClock, tableMemMax) : maxMemClock;
			int coreMin = Math.Max(minCoreClock, tableCoreMin);
			int coreMax = tableCoreMax > 0 ? Math.Min(maxCoreClock, tableCoreMax) : maxCoreClock;
			using (RunnerForm form = new RunnerForm("GPU diagnostics", x, y, 968, 650))
			{
				form.Row("GPU:");
				// The GPU line always shows the index. It adds the label only when labels has that
				// index, and the skipped-channel mark only when skipped flags it.
				form.Note(gpu + ": " + (labels != null && gpu < labels.Length ? labels[gpu] : "") + (skipped != null && gpu < skipped.Length && skipped[gpu] ? "  (skipped channel)" : ""));
				if (powerPlayNotRestored)
				{
					form.Row("");
					form.Note("The PowerPlay table was not restored to the default state: the results may be wrong.");
				}
				form.Row("Mode:");
				RadioButton uv = form.Radio("undervolting", "UNDERVOLTING", undervolting);
				// The two radios start as opposite states of undervolting, so exactly one of them
				// is checked.
				RadioButton oc = form.Radio("overclocking", "OVERCLOCKING", !undervolting);
				form.Row("Test #1 (max. frequencies): name, s");
				TextBox name1 = form.TextField("test1Name", test1Name);
				NumericUpDown duration1 = form.Number("test1Duration", test1Duration, 0, 86400, 10);
				form.Row("Test #2 (min. frequencies): name, s");
				TextBox name2 = form.TextField("test2Name", test2Name);
				NumericUpDown duration2 = form.Number("test2Duration", test2Duration, 0, 86400, 10);
				form.Row("Before the search:");
				// Without PRO the box starts unchecked and cannot be changed, so compare is
				// written back as false.
				CheckBox compareBox = form.Check("compare", "comparative benchmark before / after" + (pro ? "" : " (PRO)"), compare && pro);
				compareBox.Enabled = pro;
				CheckBox resetBox = form.Check("resetCurve", "start from the factory curve", resetCurve);
				CheckBox vramBox = form.Check("vramFromMax", "VRAM search from the highest clock", vramFromMax);
				form.Row("VRAM clock, MHz");
				// A saved clock of 0 or less opens at the top of the range; a saved clock outside
				// the range is clamped by Number.
				NumericUpDown vram = form.Number("vramClock", vramClock > 0 ? vramClock : memMax, memMin, memMax, 25);
				form.Row("UNDERVOLTING:");
				form.Row("max. core frequency, MHz");
				NumericUpDown uvFrequency = form.Number("uvMaxFrequency", uvMaxFrequency > 0 ? uvMaxFrequency : coreMax, coreMin, coreMax, 10);
				form.Row("start offset / step, mV");
				NumericUpDown uvStart = form.Number("uvStartOffset", uvStartOffset, -300, 0, 5);
				NumericUpDown uvStepBox = form.Number("uvStep", uvStep, 1, 100, 1);
				form.Row("power offset, %");
				// The power offset range is symmetric around 0 up to the card's largest offset; a
				// largest offset of 0 allows only 0.
				NumericUpDown uvPowerBox = form.Number("uvPower", uvPower, -maxPowerOffset, maxPowerOffset, 1);
				form.Row("OVERCLOCKING:");
				form.Row("core VID, mV");
				// An unset VID opens at the card's maximum voltage, just as an unset maximum core
				// frequency opens at coreMax.
				NumericUpDown ocVidBox = form.Number("ocVid", ocVid > 0 ? ocVid : maxVoltage, minVoltage, maxVoltage, 5);
				form.Row("start offset / step, mV");
				NumericUpDown ocStart = form.Number("ocStartOffset", ocStartOffset, -300, 0, 5);
				NumericUpDown ocStepBox = form.Number("ocStep", ocStep, 1, 100, 1);
				form.Row("power offset, %");
				NumericUpDown ocPowerBox = form.Number("ocPower", ocPower, -maxPowerOffset, maxPowerOffset, 1);
				form.ShowDialog();
				if (!form.Accepted)
				{
					return 1;
				}
				undervolting = uv.Checked;
				test1Name = name1.Text;
				test1Duration = (int)duration1.Value;
				test2Name = name2.Text;
				test2Duration = (int)duration2.Value;
				compare = compareBox.Checked;
				resetCurve = resetBox.Checked;
				vramFromMax = vramBox.Checked;
				vramClock = (int)vram.Value;
				uvMaxFrequency = (int)uvFrequency.Value;
				uvStartOffset = (int)uvStart.Value;
				uvStep = (int)uvStepBox.Value;
				uvPower = (int)uvPowerBox.Value;
				ocVid = (int)ocVidBox.Value;
				ocStartOffset = (int)ocStart.Value;
				ocStep = (int)ocStepBox.Value;
				ocPower = (int)ocPowerBox.Value;
				// The card's limits the values were bounded by, kept with the results.
				coreClockLimit = coreMax;
				// The stored limits are the combined card and table bounds computed at the start,
				// not the raw values passed in.
				coreClockFloor = coreMin;
				vramClockLimit = memMax;
				vramClockFloor = memMin;
				powerLimit = maxPowerOffset;
				vidMax = maxVoltage;
				vidMin = minVoltage;
				fanLimit = maxFanSpeed;
				return 0;
			}
		}
	}
}
