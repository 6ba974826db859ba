/*
 * Nudges each CCD's frequency in 25-unit steps while its VID deviation, in millivolts above the
 * target voltage after subtracting each core's offset, is at or below -sampleCount, then steps
 * down once where it reaches sampleCount / 3. Each pass re-reads telemetry after a delay and
 * recomputes the deviations.
 */
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreTuning
{
	public partial class MainForm : Form
	{
		private async Task BalanceLoop(int[] offsets, int sampleCount)
		{
			await Task.Delay(500);
			double[] firstSeries = new double[coreCount];
			double[] secondSeries = new double[ccdCount];
			for (int i = 0; i < coreCount; i++)
			{
				// For example, a VID of 1.25 V, an offset of 10 and a 1.2 V target give 1250 - 10
				// - 1200 = 40.
				firstSeries[i] = telemetry.CoreVids[i] * 1000.0 - offsets[i] - voltageSource.TargetVoltage * 1000.0;
			}
			ComputeCcdDeviations(firstSeries, ref secondSeries);
			if (ccdCount == 2)
			{
				while (secondSeries[0] <= -sampleCount || secondSeries[1] <= -sampleCount)
				{
					if (secondSeries[0] <= -sampleCount)
					{
						ccdFrequencies[0] += 25;
						ApplyCcdFrequency(0);
					}
					else if (secondSeries[0] >= sampleCount / 3)
					{
						// Reached while the other CCD keeps the loop running, so this one can move
						// down in the same pass.
						ccdFrequencies[0] -= 25;
						ApplyCcdFrequency(0);
					}
					if (secondSeries[1] <= -sampleCount)
					{
						ccdFrequencies[1] += 25;
						ApplyCcdFrequency(1);
					}
					else if (secondSeries[1] >= sampleCount / 3)
					{
						ccdFrequencies[1] -= 25;
						ApplyCcdFrequency(1);
					}
					await Task.Delay(SampleIntervalMs * 3);
					for (int i = 0; i < coreCount; i++)
					{
						firstSeries[i] = telemetry.CoreVids[i] * 1000.0 - offsets[i] - voltageSource.TargetVoltage * 1000.0;
					}
					ComputeCcdDeviations(firstSeries, ref secondSeries);
				}
				// Integer division: a sampleCount of 10 gives a threshold of 3.
				if (secondSeries[0] >= sampleCount / 3)
				{
					ccdFrequencies[0] -= 25;
					ApplyCcdFrequency(0);
				}
				if (secondSeries[1] >= sampleCount / 3)
				{
					ccdFrequencies[1] -= 25;
					ApplyCcdFrequency(1);
				}
			}
			else if (ccdCount == 1)
			{
				while (secondSeries[0] <= -sampleCount)
				{
					ccdFrequencies[0] += 25;
					// With a single CCD, every core is set to that CCD's frequency.
					SetAllCoresFrequency(ccdFrequencies[0]);
					await Task.Delay(SampleIntervalMs * 5);
					for (int i = 0; i < coreCount; i++)
					{
						firstSeries[i] = telemetry.CoreVids[i] * 1000.0 - offsets[i] - voltageSource.TargetVoltage * 1000.0;
					}
					ComputeCcdDeviations(firstSeries, ref secondSeries);
				}
				if (secondSeries[0] >= sampleCount / 3)
				{
					ccdFrequencies[0] -= 25;
					SetAllCoresFrequency(ccdFrequencies[0]);
				}
			}
		}
	}
}
