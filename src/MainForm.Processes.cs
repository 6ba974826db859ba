using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CoreTuning
{
	/// <summary>
	/// The outside programs the tests start (Prime95, Cinebench R23, MSI Kombustor), the Prime95
	/// settings file written before each start, and the reading of the Kombustor log. The programs
	/// live in folders beside the executable; each is started the way the other files start
	/// Cinebench: WorkingDirectory set to the program's folder, the file name alone, "runas".
	/// </summary>
	public partial class MainForm : Form
	{
		/// <summary>
		/// One pass of the GPU comparison: the Kombustor score and FPS read from its log, and the
		/// averaged board power and core clock sampled while it ran. A struct, because callers
		/// reset it with default(...) and pass its fields as out arguments.
		/// </summary>
		public struct BenchmarkResult
		{
			public int Score;
			public int MinFps;
			public int AvgFps;
			public int MaxFps;
			public double AvgTbp;
			public double AvgCoreFreq;
		}

		/// <summary>
		/// Builds, but does not start, the Prime95 torture test process. Callers start the same
		/// object again after each Kill, so it holds only the start information. Prime95 takes its
		/// settings from Prime95\prime.txt (see WriteStressConfig) and writes results.txt there.
		/// </summary>
		private Process CreatePrime95Process()
		{
			return new Process()
			{
				StartInfo = new ProcessStartInfo()
				{
					WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Prime95",
					FileName = "prime95.exe",
					Verb = "runas",
					// -t starts the torture test at once, with the settings in prime.txt.
					Arguments = "-t"
				}
			};
		}

		/// <summary>
		/// Writes Prime95's prime.txt for the next start: the FFT size range in K, the minutes
		/// spent on each FFT size, the instruction set (mode 0 = everything the CPU has, i.e.
		/// AVX2/FMA3; 1 = SSE only; 2 = AVX; 3 = AVX2 without FMA3), the number of torture workers
		/// (one per core) and whether each worker also uses the core's second (SMT) thread.
		/// </summary>
		private void WriteStressConfig(int fftMinK, int fftMaxK, int minutesPerFft, int mode, int threads, bool smt)
		{
			string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Prime95";
			bool avx = mode != 1;
			bool avx2 = mode == 0 || mode == 3;
			bool fma3 = mode == 0;
			StringBuilder text = new StringBuilder();
			text.AppendLine("V24OptionsConverted=1");
			text.AppendLine("V30OptionsConverted=1");
			text.AppendLine("StressTester=1");
			text.AppendLine("UsePrimenet=0");
			text.AppendLine("ResultsFile=results.txt");
			text.AppendLine("MinTortureFFT=" + fftMinK);
			text.AppendLine("MaxTortureFFT=" + fftMaxK);
			text.AppendLine("TortureMem=0");
			text.AppendLine("TortureTime=" + minutesPerFft);
			text.AppendLine("NumWorkers=" + threads);
			text.AppendLine("CoresPerTest=1");
			text.AppendLine("TortureHyperthreading=" + (smt ? "1" : "0"));
			text.AppendLine("CpuSupportsAVX=" + (avx ? "1" : "0"));
			text.AppendLine("CpuSupportsAVX2=" + (avx2 ? "1" : "0"));
			text.AppendLine("CpuSupportsFMA3=" + (fma3 ? "1" : "0"));
			text.AppendLine("CpuSupportsAVX512F=0");
			Directory.CreateDirectory(folder);
			File.WriteAllText(folder + "\\prime.txt", text.ToString(), Encoding.ASCII);
		}

		/// <summary>
		/// Builds, but does not start, a Cinebench R23 process with the given arguments.
		/// </summary>
		private Process CreateCinebenchProcess(string arguments)
		{
			return new Process()
			{
				StartInfo = new ProcessStartInfo()
				{
					WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CB23",
					FileName = "Cinebench.exe",
					Verb = "runas",
					Arguments = arguments ?? ""
				}
			};
		}

		/// <summary>
		/// Starts Cinebench R23 with the given arguments and returns the running process; callers
		/// set its affinity and priority and end it through SetTestActive(false) / RestoreDefaults().
		/// </summary>
		private Process StartCinebench(string arguments)
		{
			Process process = this.CreateCinebenchProcess(arguments);
			process.Start();
			return process;
		}

		/// <summary>
		/// The single-core Cinebench R23 run of the Curve Optimizer phase 2, not started. Its
		/// default minimum duration (10 minutes) outlasts the 120 s the phase watches it.
		/// </summary>
		private Process CreateSingleCoreCinebenchProcess()
		{
			return this.CreateCinebenchProcess("g_acceptDisclaimer=true g_CinebenchCpu1Test=true");
		}

		/// <summary>
		/// Builds, but does not start, MSI Kombustor for the given use. Kombustor writes its log,
		/// _kombustor_log.txt, in its own folder (-logfile_in_app_folder), which ParseKombustorLog
		/// and the stability checks read. Kombustor (the comparison benchmark): the furry torus
		/// benchmark run, a fixed 60 s, ending with the score. MaxFrequencyLoad (maximum frequencies): the phong
		/// donut, which keeps the GPU busy at little power, so it runs at the top of its curve.
		/// MinFrequencyLoad (minimum frequencies): the furry torus power virus, which the power limit holds in
		/// the low part of the curve. Both keep the GPU fully busy and run until they are killed.
		/// </summary>
		private Process CreateBenchmarkProcess(LaunchMode mode)
		{
			string arguments;
			switch (mode)
			{
				case LaunchMode.MaxFrequencyLoad:
					arguments = "-width=1280 -height=720 -glphongdonut -logfile_in_app_folder";
					break;
				case LaunchMode.MinFrequencyLoad:
					arguments = "-width=1280 -height=720 -glfurrytorus -logfile_in_app_folder";
					break;
				default:
					arguments = "-width=1280 -height=720 -glfurrytorus -benchmark -benchmark_duration_ms=60000 -logfile_in_app_folder";
					break;
			}
			return new Process()
			{
				StartInfo = new ProcessStartInfo()
				{
					WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\MSI Kombustor 4 x64",
					FileName = "MSI-Kombustor-x64.exe",
					Verb = "runas",
					Arguments = arguments
				}
			};
		}

		/// <summary>
		/// Reads the benchmark results Kombustor logged: "score => N points" and the
		/// "min FPS => N", "avg FPS => N", "max FPS => N" lines. The last value of each counts.
		/// A missing file or line leaves that value 0 (a run that crashed or was stopped).
		/// </summary>
		private void ParseKombustorLog(string path, out int score, out int minFps, out int avgFps, out int maxFps)
		{
			score = 0;
			minFps = 0;
			avgFps = 0;
			maxFps = 0;
			string text;
			try
			{
				if (!File.Exists(path))
				{
					return;
				}
				// Kombustor may still hold the file open; it is opened for shared reading.
				using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
				using (StreamReader reader = new StreamReader(stream, Encoding.ASCII))
				{
					text = reader.ReadToEnd();
				}
			}
			catch (IOException)
			{
				return;
			}
			foreach (Match match in Regex.Matches(text, @"score => (\d+)"))
			{
				score = int.Parse(match.Groups[1].Value);
			}
			foreach (Match match in Regex.Matches(text, @"min FPS => (\d+)"))
			{
				minFps = int.Parse(match.Groups[1].Value);
			}
			foreach (Match match in Regex.Matches(text, @"avg FPS => (\d+)"))
			{
				avgFps = int.Parse(match.Groups[1].Value);
			}
			foreach (Match match in Regex.Matches(text, @"max FPS => (\d+)"))
			{
				maxFps = int.Parse(match.Groups[1].Value);
			}
		}

	}
}
