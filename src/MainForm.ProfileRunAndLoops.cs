using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreTuning
{
    // Main application class (Form)
    public partial class MainForm : Form
    {
		// Diagnostics routine
		public async Task RunDiagnostics(bool autoMode)
		{
			bes(false);
			// Affinity is set before any stage runs so every later stage starts under the same
			// core mask tw.
			Process.GetCurrentProcess().ProcessorAffinity = tw;

			if (fot()) //check if all the data was successfully imported
			{
				bey(4, 0, true);

				if (lx) //Auto VID
				{
					ber("Auto VID search mode is used!");
					ber("Target PPT value: " + ly + "W");
					if (ma != 0) { ber("Target EDC value: " + ma + "A"); } else { ber("Target EDC value: NO LIMIT"); }
					if (mb != 0) { ber("Target TDC value: " + mb + "A"); } else { ber("Target TDC value: NO LIMIT"); }
					ber("Target THM value: " + lz + "°C");
					ber("Target THM2 value: " + md + "°C");
					ber("Target Fmax value: " + mc);

					//Set target values
					bfk(ly);
					bfi(ma);
					frn(mb);
					fro(lz);
					frl(1);
					frp(mc);

				}

				// nz is rechecked before every stage, so once it turns false all remaining stages
				// are skipped.
				if (nz)
				{
					if (!lx)
					{
						await fqm(autoMode);
					}
					else
					{
						await fpz(autoMode);
					}
				}

				if (nz)
				{
					await fqn(autoMode);
				}


				// ui == 2 selects the split staged path; any other value runs one combined 5T
				// stage sized at uj * 1.5 threads.
				if (ui == 2)
				{
					if (nz)
					{
						await ber("5T-8T", autoMode);
					}

					//Target THM value
					if (lx) { fro(md); } //Overwrite value with the second one!

					// Only uj values of 12 and 16 get the 9T and upper-range stages; other uj
					// values skip straight to fqo.
					if (nz && uj == 12)
					{
						await bes("9T-13T", uj + 1, autoMode);
					}

					if (nz && uj == 16)
					{
						await bes("9T-16T", uj, autoMode);
					}

					if (nz && uj == 12)
					{
						// Thread counts come from uj * 1.5, so uj = 12 gives 18 and uj = 16 gives
						// 24, matching the stage labels.
						await bet("14T-18T", (int)(uj * 1.5), autoMode);
					}

					if (nz && uj == 16)
					{
						await bet("17T-24T", (int)(uj * 1.5), autoMode);
					}

					if (nz)
					{
						await fqo(autoMode);
					}

					if (nz)
					{
						await bey(autoMode);
					}

					if (nz)
					{
						await bez(autoMode);
					}

					if (nz)
					{
						await bet(1, autoMode);
					}

					if (nz)
					{
						await bet(2, autoMode);
					}
				}
				else
				{
					//Target THM value
					if (lx) { fro(md); } //Overwrite value with the second one!

					if (nz)
					{
						await ber("5T-" + (int)(uj * 1.5) + "T", (int)(uj * 1.5), autoMode);
					}

					if (nz)
					{
						await fqo(autoMode);
					}

					if (nz)
					{
						await bey(autoMode);
					}

					if (nz)
					{
						await bez(autoMode);
					}

					if (nz)
					{
						await bet(1, autoMode);
					}

					if (nz)
					{
						await bet(2, autoMode);
					}
				}

				//Last stage
				if (lx) //Auto VID
				{ //Restore THM value
					// The first THM target is restored before the final fqm pass, undoing the
					// second value written for the middle stages.
					fro(lz);
					await fqm(autoMode);
				}
				if (lx) { bfl(); }
			}
			else
			{
				ber("Unable to run diagnostics. The profile input data contains errors.");
			}

			// Runs on both the success and the input-error path, after the last stage.
			bfk(); bfl();
		}

		// Periodic refresh loop
		public async Task RefreshLoop()
		{
			while (true)
			{
				while (bbm && WindowState != FormWindowState.Minimized)
				{
					// Each pass waits vq in total, split in two halves around the two refreshes.
					await Task.Delay(vq / 2);

					if (!tp.IsCancellationRequested && ActiveGpuIndex >= 0 && bdt == false)
					{
						bfn(ActiveGpuIndex); bjo();
					}

					await Task.Delay(vq / 2);

					if (!tp.IsCancellationRequested) { bjj(); }

					// Set on every pass while the inner loop runs, not only once.
					ShowAdvanced = true;
				}

				await Task.Delay(vq / 2);
				if (!tp.IsCancellationRequested && ActiveGpuIndex >= 0 && bdt == false)
				{
					bfn(ActiveGpuIndex); bjo();
				}

				await Task.Delay(vq / 2);
			}
		}

		//Task for override function
		public async Task OverrideLoop()
		{
			if (!IsLogging)
			{
				return;
			}

			try
			{
				bjx();

				// The body runs at least once before cancellation is checked, so a token already
				// cancelled still gets one pass.
				do
				{
					if (wm)
					{
						if (IsAutoTune)
						{
							ber(wi); IsAutoTune = false;
						}

						try
						{
							TakeProcessSnapshot(out ProcessSnapshot);
						}
						catch (Exception ex)
						{
							Console.WriteLine(ex.ToString());
						}

						bjv();
						await Task.Delay(250);
					}
					else
					{
						if (vh) { bhf(); }

						bjw();
						await Task.Delay(250);
					}
				}
				while (tp.IsCancellationRequested == false);
			}
			catch (Exception ex)
			{
				ber("Exception in OverrideFunction!"); ber(ex.ToString());
			}
		}
	}
}
