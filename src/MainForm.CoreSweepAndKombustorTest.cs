/*
 * Measures how each tested core's telemetry shifts when SetCoreState(1, core, false) is applied,
 * and runs a Kombustor benchmark while averaging two sensor readings. RunCoreSweep starts the
 * given stress process and pins it to one tested core at a time over two passes. The first pass
 * records baseline readings. The second pass calls SetCoreState before sampling and logs the
 * after-minus-before deltas. RunComparativeTest launches Kombustor, samples sensors while any
 * process named Kombustor exists, then parses its log into defaultResult. Both routines poll
 * RunActive so they can be stopped between readings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreTuning
{
    public partial class MainForm : Form
    {
		#region PHASE56
		/// <summary>
		/// Expects an unstarted process, because it calls Process.Start itself; any exception is
		/// caught and the UI and RunActive are reset.
		/// </summary>
		private async Task RunCoreSweep(Process Process)
        {
            int completedSteps = 0;
            int totalSteps = 0;
            ulong affinityMask = 0;
            double[] voltagesBefore = new double[coreCount];
            double[] frequenciesBefore = new double[coreCount];
            double[] temperaturesBefore = new double[coreCount];
            double[] powersBefore = new double[coreCount];
            double[] voltagesAfter = new double[coreCount];
            double[] frequenciesAfter = new double[coreCount];
            double[] temperaturesAfter = new double[coreCount];
            double[] powersAfter = new double[coreCount];
            double[] voltageDeltas = new double[coreCount];
            double[] frequencyDeltas = new double[coreCount];
            double[] temperatureDeltas = new double[coreCount];
            double[] powerDeltas = new double[coreCount];
            
			try
			{
				for (int i = 0; i < coreCount; i++)
				{
					if (TestedCores[i])
					{
						// Each tested core counts two progress steps, one per pass, so 4 tested
						// cores give totalSteps 8 and each core-pass adds 12.5%.
						totalSteps += 2;
					}
				}
				WriteLog("\n");
				WriteLog("Changes in voltage, frequency, temperature and power consumption with respect to CO 0");
				WriteLog("CORE |  TEL VID  |  FREQ  |  TEMP  | POWER");
				// The stress configuration is written, followed by a one-second wait, before the
				// process starts, so the process launches with these settings.
				WriteStressConfig(1344, 1344, 1, 0, 1, false);
				await Task.Delay(1000);
				
				Process.Start();

				await Task.Delay(2000);

				// RunActive is checked on every step so clearing it stops the sweep between readings.
				for(int coreIndex = 0; coreIndex < coreCount && RunActive; coreIndex++)
				{
					if (!TestedCores[coreIndex])
					{
						continue;
					}
					// Set affinity
					BuildAffinityMask(coreIndex, ref affinityMask);
					// BuildAffinityMask fills affinityMask for this core, and the process is moved
					// onto that core before any reading is taken.
					Process.ProcessorAffinity = (IntPtr)(long)affinityMask;

					await Task.Delay(2000);
						
					for (int sampleIndex = 0; sampleIndex < 10 && RunActive; sampleIndex++)
					{
						// Take the average of many readings
						if (sampleIndex == 0)
						{
							voltagesBefore[coreIndex] = voltageSource.TargetVoltage;
							frequenciesBefore[coreIndex] = telemetry.CoreFrequencies[coreIndex];
							temperaturesBefore[coreIndex] = telemetry.CoreTemperatures[coreIndex];
							powersBefore[coreIndex] = telemetry.CorePowers[coreIndex];
						}
						else
						{
							// This is a running halving rather than an arithmetic mean: each new
							// reading weighs half. For example, voltages 1.000, 1.200 and 1.400
							// give 1.000, then 1.100, then 1.250. Values are rounded at every
							// step.
							voltagesBefore[coreIndex] = Math.Round((voltagesBefore[coreIndex] + voltageSource.TargetVoltage) / 2, 3);
							frequenciesBefore[coreIndex] = Math.Round((frequenciesBefore[coreIndex] + telemetry.CoreFrequencies[coreIndex]) / 2, 0);
							temperaturesBefore[coreIndex] = Math.Round((temperaturesBefore[coreIndex] + telemetry.CoreTemperatures[coreIndex]) / 2, 1);
							powersBefore[coreIndex] = Math.Round((powersBefore[coreIndex] + telemetry.CorePowers[coreIndex]) / 2, 0);
						}
						await Task.Delay(250);
					}
					// Calculate progress bar
					completedSteps++;
					// Math.Round uses banker's rounding here, so 3 of 8 steps gives 37.5, which
					// rounds to 38. The clamp keeps the ProgressBar within its 0-100 range.
					int progress = (int)Math.Round(completedSteps * 100.00 / totalSteps, 0);
					if (progress <= 100) progressBar.Value = progress;
					else progressBar.Value = 100;
				}
				// The second pass repeats the same pinning and sampling. It is skipped entirely if
				// RunActive was cleared during the first pass.
				for (int coreIndex = 0; coreIndex < coreCount && RunActive; coreIndex++)
				{
					if (!TestedCores[coreIndex])
					{
						continue;
					}
					// Set affinity
					BuildAffinityMask(coreIndex, ref affinityMask);
					Process.ProcessorAffinity = (IntPtr)(long)affinityMask;
					// Unlike the first pass, this pass calls SetCoreState for the core before sampling and
					// calls it again with true once the row is printed.
					SetCoreState(1, coreIndex, false);

					await Task.Delay(2000);
						
					for (int sampleIndex = 0; sampleIndex < 10 && RunActive; sampleIndex++)
					{
						// Take the average of many readings (set 2)
						if (sampleIndex == 0)
						{
							voltagesAfter[coreIndex] = voltageSource.TargetVoltage;
							frequenciesAfter[coreIndex] = telemetry.CoreFrequencies[coreIndex];
							temperaturesAfter[coreIndex] = telemetry.CoreTemperatures[coreIndex];
							powersAfter[coreIndex] = telemetry.CorePowers[coreIndex];
						}
						else
						{
							voltagesAfter[coreIndex] = Math.Round((voltagesAfter[coreIndex] + voltageSource.TargetVoltage) / 2, 3);
							frequenciesAfter[coreIndex] = Math.Round((frequenciesAfter[coreIndex] + telemetry.CoreFrequencies[coreIndex]) / 2, 0);
							temperaturesAfter[coreIndex] = Math.Round((temperaturesAfter[coreIndex] + telemetry.CoreTemperatures[coreIndex]) / 2, 1);
							powersAfter[coreIndex] = Math.Round((powersAfter[coreIndex] + telemetry.CorePowers[coreIndex]) / 2, 0);
						}
						await Task.Delay(250);
					}
					// Get the difference
					voltageDeltas[coreIndex] = Math.Round(voltagesAfter[coreIndex] - voltagesBefore[coreIndex], 3);
					frequencyDeltas[coreIndex] = frequenciesAfter[coreIndex] - frequenciesBefore[coreIndex];
					temperatureDeltas[coreIndex] = Math.Round(temperaturesAfter[coreIndex] - temperaturesBefore[coreIndex], 1);
					powerDeltas[coreIndex] = powersAfter[coreIndex] - powersBefore[coreIndex];
					string label;
					// Pads single-digit core numbers so rows align: index 0 gives "C01" and index
					// 9 gives "C10".
					if (coreIndex < 9)
					{
						label = "C0" + (coreIndex + 1);
					}
					else
					{
						label = "C" + (coreIndex + 1);
					}
					WriteLog(label + "\t" + voltageDeltas[coreIndex].ToString() + "\t " + frequencyDeltas[coreIndex].ToString() + "\t" + temperatureDeltas[coreIndex].ToString() + "\t " + powerDeltas[coreIndex].ToString());
					// Calculate progress bar
					completedSteps++;
					int progress = (int)Math.Round(completedSteps * 100.00 / totalSteps, 0);
					if (progress <= 100) progressBar.Value = progress;
					else progressBar.Value = 100;

					// Restores the core with true once its row is logged, then waits one second
					// before the next core is pinned.
					SetCoreState(1, coreIndex, true);
					await Task.Delay(1000);
				}

				WriteLog("\n");
				SetTestActive(false);
				progressBar.Value = 0;
				voltagesBefore = null;
				frequenciesBefore = null;
				temperaturesBefore = null;
				powersBefore = null;
				voltagesAfter = null;
				frequenciesAfter = null;
				temperaturesAfter = null;
				powersAfter = null;
				voltageDeltas = null;
				frequencyDeltas = null;
				temperatureDeltas = null;
				powerDeltas = null;
				
			}
			catch
			{
				// The message is printed only if RunActive was still set when the error occurred.
				if (RunActive is true)
				{
					WriteLog("An exception arose in phase 6!");
				}

				RunActive = false;
				// Calls SetCoreState with mode 4 and core 0 as part of the error cleanup,
				// alongside re-enabling the controls.
				SetCoreState(4, 0, true);
				SetTestActive(false);
				pauseButton.Enabled = false;
				progressBar.Value = 0;
				RestoreControls();
			}
		}
		#endregion

		private async Task RunComparativeTest()
		{
			WriteLog("\n");
			WriteLog("Comparative testing #1 has begun...");
			// The process is created here, and its window is minimized right after it starts.
			Process process = CreateBenchmarkProcess(LaunchMode.Kombustor);
			int sampleCount = 0;
			// The log path is resolved from the running assembly's folder, not from the current
			// working directory.
			string logPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\MSI Kombustor 4 x64\\_kombustor_log.txt";
			// Clears any previous result so the averages and parsed scores start fresh.
			defaultResult = default(BenchmarkResult);
			PrepareBenchmark();
			process.Start();
			WindowState = FormWindowState.Minimized;
			// If no process named Kombustor exists after this wait, the loop below never runs and
			// the log is parsed immediately.
			await Task.Delay(6000);

			IOrderedEnumerable<Process> processes = Process.GetProcesses(".").OrderBy(p => p.Id);
			// Runs until no process name contains "Kombustor" or RunActive is cleared.
			while (processes.Count(p => p.ProcessName.Contains("Kombustor")) > 0 && RunActive)
			{
				// Readings count only while both sensor thresholds are exceeded, so samples taken
				// below them are left out of the averages.
				if (Telemetry.Current.Sensors[19] > 50 && Telemetry.Current.Sensors[1] > 1000)
				{
					if (sampleCount == 0)
					{
						defaultResult.AvgTbp = Telemetry.Current.Sensors[23];
						defaultResult.AvgCoreFreq = Telemetry.Current.Sensors[1];
					}
					else
					{
						// Uses the same halving average as the core sweep, but without rounding.
						defaultResult.AvgTbp = (defaultResult.AvgTbp + Telemetry.Current.Sensors[23]) / 2;
						defaultResult.AvgCoreFreq = (defaultResult.AvgCoreFreq + Telemetry.Current.Sensors[1]) / 2;
					}
					sampleCount++;
				}
				await Task.Delay(1000);
				// GetProcesses takes a new snapshot each second; without it, the loop condition
				// would keep testing the first list.
				processes = Process.GetProcesses(".").OrderBy(p => p.Id);
			}
			// Disposing releases this Process object's resources; it does not terminate the
			// benchmark.
			process.Dispose();

			// The log is read only after the loop ends, which happens once the process has exited
			// or RunActive is cleared.
			ParseKombustorLog(logPath, out defaultResult.Score, out defaultResult.MinFps, out defaultResult.AvgFps, out defaultResult.MaxFps);
			WindowState = FormWindowState.Normal;
		}
	}
}
