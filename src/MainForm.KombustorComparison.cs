/*
 * Runs a Kombustor benchmark pass into a fresh tunedResult, sampling telemetry once a second while
 * a Kombustor process exists and RunActive holds. It then reads score and FPS from the Kombustor
 * log and prints them beside defaultResult, which an earlier pass must already have filled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreTuning {
    public partial class MainForm : Form {

        private async Task RunComparativeTestAsync(){
            WriteLog("\n");
            WriteLog("Comparative testing #2 has begun...");
            Process a = CreateBenchmarkProcess(LaunchMode.KombustorBenchmark);
            int c = 0;
            // The log path sits in a subfolder beside the running assembly.
            string d = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)+"\\MSI Kombustor 4 x64\\_kombustor_log.txt";
            tunedResult = new BenchmarkResult();
            PrepareBenchmark();
            a.Start();
            WindowState = FormWindowState.Minimized;
            // The 6-second delay lets the benchmark start before the loop checks for a process
            // whose name contains "Kombustor"; without it the loop could end at once.
            await Task.Delay(6000);
            // The loop ends when no process name contains "Kombustor" or when RunActive is
            // cleared.
            while(Process.GetProcesses(".").OrderBy(p=>p.Id).Count(p=>p.ProcessName.Contains("Kombustor"))>0 && RunActive){
                // Only samples with Sensors[19] above 50 and Sensors[1] above 1000 are counted;
                // other seconds are skipped.
                if (Telemetry.Current.Sensors[19]>50&&Telemetry.Current.Sensors[1]>1000){
                    if (c==0){
                        tunedResult.AvgTbp= Telemetry.Current.Sensors[23];
                        tunedResult.AvgCoreFreq= Telemetry.Current.Sensors[1];
                    } else {
                        // Each new sample is averaged with the running value, so later samples
                        // weigh more; for example, 60, 70, 80 give 60, 65, then 72.5.
                        tunedResult.AvgTbp= (tunedResult.AvgTbp+Telemetry.Current.Sensors[23])/2;
                        tunedResult.AvgCoreFreq= (tunedResult.AvgCoreFreq+Telemetry.Current.Sensors[1])/2;
                    }
                    c++;
                }
                await Task.Delay(1000);
            }
            // Dispose releases this Process handle only; it does not stop a benchmark still
            // running.
            a.Dispose();
            WindowState = FormWindowState.Normal;
            // The log is read even when RunActive is false, but results are only printed while it
            // is true.
            ParseKombustorLog(d, out tunedResult.Score, out tunedResult.MinFps, out tunedResult.AvgFps, out tunedResult.MaxFps);
            if (RunActive){
                WriteLog("DEFAULT / TUNED RESULTS:");
                WriteLog("SCORE: "+defaultResult.Score+" / "+tunedResult.Score);
                WriteLog("AVG TBP: "+defaultResult.AvgTbp+" / "+tunedResult.AvgTbp);
                WriteLog("AVG CORE FREQ: "+defaultResult.AvgCoreFreq+" / "+tunedResult.AvgCoreFreq);
                WriteLog("MIN FPS: "+defaultResult.MinFps+" / "+tunedResult.MinFps);
                WriteLog("AVG FPS: "+defaultResult.AvgFps+" / "+tunedResult.AvgFps);
                WriteLog("MAX FPS: "+defaultResult.MaxFps+" / "+tunedResult.MaxFps);
            }
        }
    }
}
