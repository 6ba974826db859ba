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
			SetTestActive(false);
			// Affinity is set before any stage runs so every later stage starts under the same
			// core mask WorkAffinity.
			Process.GetCurrentProcess().ProcessorAffinity = WorkAffinity;

			if (ValidateProfileInput()) //check if all the data was successfully imported
			{
				SetCoreState(4, 0, true);

				if (autoVid) //Auto VID
				{
					WriteLog("Auto VID search mode is used!");
					WriteLog("Target PPT value: " + valPPT + "W");
					if (valEDC != 0) { WriteLog("Target EDC value: " + valEDC + "A"); } else { WriteLog("Target EDC value: NO LIMIT"); }
					if (valTDC != 0) { WriteLog("Target TDC value: " + valTDC + "A"); } else { WriteLog("Target TDC value: NO LIMIT"); }
					WriteLog("Target THM value: " + valTemp + "°C");
					WriteLog("Target THM2 value: " + valTemp2 + "°C");
					WriteLog("Target Fmax value: " + valFreqMax);

					//Set target values
					SetPPT(valPPT);
					SetEDC(valEDC);
					SetTDC(valTDC);
					SetTemp(valTemp);
					SetFreqRed(1);
					SetFreqMax(valFreqMax);

				}

				// RunActive is rechecked before every stage, so once it turns false all remaining stages
				// are skipped.
				if (RunActive)
				{
					if (!autoVid)
					{
						await FindMaxFrequencyAsync(autoMode);
					}
					else
					{
						await RankCoresAsync(autoMode);
					}
				}

				if (RunActive)
				{
					await ProfileCreation4T(autoMode);
				}


				// ccdCount == 2 selects the split staged path; any other value runs one combined 5T
				// stage sized at coreCount * 1.5 threads.
				if (ccdCount == 2)
				{
					if (RunActive)
					{
						await CreateEightThreadProfileAsync("5T-8T", autoMode);
					}

					//Target THM value
					if (autoVid) { SetTemp(valTemp2); } //Overwrite value with the second one!

					// Only coreCount values of 12 and 16 get the 9T and upper-range stages; other coreCount
					// values skip straight to CreateAvxProfileAsync.
					if (RunActive && coreCount == 12)
					{
						await ProfileCreation9T12T("9T-13T", coreCount + 1, autoMode);
					}

					if (RunActive && coreCount == 16)
					{
						await ProfileCreation9T12T("9T-16T", coreCount, autoMode);
					}

					if (RunActive && coreCount == 12)
					{
						// Thread counts come from coreCount * 1.5, so coreCount = 12 gives 18 and coreCount = 16 gives
						// 24, matching the stage labels.
						await ProfileCreationAllLight("14T-18T", (int)(coreCount * 1.5), autoMode);
					}

					if (RunActive && coreCount == 16)
					{
						await ProfileCreationAllLight("17T-24T", (int)(coreCount * 1.5), autoMode);
					}

					if (RunActive)
					{
						await CreateAvxProfileAsync(autoMode);
					}

					if (RunActive)
					{
						await ProfileCreationFMA3(autoMode);
					}

					if (RunActive)
					{
						await ProfileCreationGAME(autoMode);
					}

					if (RunActive)
					{
						await ProfileCreationCustom(1, autoMode);
					}

					if (RunActive)
					{
						await ProfileCreationCustom(2, autoMode);
					}
				}
				else
				{
					//Target THM value
					if (autoVid) { SetTemp(valTemp2); } //Overwrite value with the second one!

					if (RunActive)
					{
						await CreateProfileAsync("5T-" + (int)(coreCount * 1.5) + "T", (int)(coreCount * 1.5), autoMode);
					}

					if (RunActive)
					{
						await CreateAvxProfileAsync(autoMode);
					}

					if (RunActive)
					{
						await ProfileCreationFMA3(autoMode);
					}

					if (RunActive)
					{
						await ProfileCreationGAME(autoMode);
					}

					if (RunActive)
					{
						await ProfileCreationCustom(1, autoMode);
					}

					if (RunActive)
					{
						await ProfileCreationCustom(2, autoMode);
					}
				}

				//Last stage
				if (autoVid) //Auto VID
				{ //Restore THM value
					// The first THM target is restored before the final FindMaxFrequencyAsync pass, undoing the
					// second value written for the middle stages.
					SetTemp(valTemp);
					await FindMaxFrequencyAsync(autoMode);
				}
				if (autoVid) { RestoreStockLimits(); }
			}
			else
			{
				WriteLog("Unable to run diagnostics. The profile input data contains errors.");
			}

			// Runs on both the success and the input-error path, after the last stage.
			RestoreFocus(); RestoreStockLimits();
		}

		// Periodic refresh loop
		public async Task RefreshLoop()
		{
			while (true)
			{
				while (IsCollecting && WindowState != FormWindowState.Minimized)
				{
					// Each pass waits uiRefreshIntervalMs in total, split in two halves around the two refreshes.
					await Task.Delay(uiRefreshIntervalMs / 2);

					if (!CancelToken.IsCancellationRequested && ActiveGpuIndex >= 0 && GpuBusy == false)
					{
						SelectGpuReadings(ActiveGpuIndex); ShowGpuReadings();
					}

					await Task.Delay(uiRefreshIntervalMs / 2);

					if (!CancelToken.IsCancellationRequested) { RefreshCoreView(false); }

					// Set on every pass while the inner loop runs, not only once.
					ShowAdvanced = true;
				}

				await Task.Delay(uiRefreshIntervalMs / 2);
				if (!CancelToken.IsCancellationRequested && ActiveGpuIndex >= 0 && GpuBusy == false)
				{
					SelectGpuReadings(ActiveGpuIndex); ShowGpuReadings();
				}

				await Task.Delay(uiRefreshIntervalMs / 2);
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
				PrepareOverrides();

				// The body runs at least once before cancellation is checked, so a token already
				// cancelled still gets one pass.
				do
				{
					if (overrideLoadedProcesses)
					{
						if (IsAutoTune)
						{
							SetLoadShare(PerCoreShare); IsAutoTune = false;
						}

						try
						{
							TakeProcessSnapshot(out ProcessSnapshot);
						}
						catch (Exception ex)
						{
							Console.WriteLine(ex.ToString());
						}

						OverrideLoadedProcesses();
						await Task.Delay(250);
					}
					else
					{
						if (overrideRescan) { FindOverrideProcesses(); }

						OverrideNamedProcesses();
						await Task.Delay(250);
					}
				}
				while (CancelToken.IsCancellationRequested == false);
			}
			catch (Exception ex)
			{
				WriteLog("Exception in OverrideFunction!"); WriteLog(ex.ToString());
			}
		}
	}
}
