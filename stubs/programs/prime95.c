/*
 * prime95.c -- STAND-IN for Prime95 (GIMPS, mersenne.org), the torture test the program starts
 * as <exe dir>\Prime95\prime95.exe (CreatePrime95Process, "-t" = start the torture test at once).
 *
 * Inputs:
 *   Prime95\prime.txt (written by the program's WriteStressConfig before each start):
 *     MinTortureFFT / MaxTortureFFT  FFT size range in K; the sizes of Prime95's FFT table in that
 *                                    range are run in turn, TortureTime minutes each
 *     NumWorkers                     torture workers (one per core), TortureHyperthreading=1: each
 *                                    worker also runs on the core's second (SMT) thread
 *     CpuSupportsAVX/AVX2/FMA3       the instruction set used (sets how hard the work loads a core)
 *   cpu_state.ini (the simulated CPU, see stubs/Cpu/cpu.ini): the logical CPU of each worker thread
 *   and whether its core is past its stability limit (coreN.mhz > coreN.fmax_mhz).
 * Outputs:
 *   cpu_load_prime95.ini: pid, threads, started_ms, intensity and workers=1,1,0,... (one entry per
 *     worker thread, 0 once it stopped); the CPU stand-in places the threads and reports where
 *     (prime95.workerK=<logical CPU> in cpu_state.ini)
 *   Prime95\results.txt: "FATAL ERROR" lines when the work on a loaded core went wrong; the
 *   worker threads on that core then stop (the core goes idle) and the others go on. The torture
 *   test runs until the process is killed, like the real one.
 */
#include "standin.h"

static const int fft_sizes_k[] = {4, 5, 6, 8, 10, 12, 14, 16, 18, 20, 21, 24, 25, 28, 32, 35, 36, 40, 48, 56, 60, 64,
	72, 80, 84, 96, 100, 112, 120, 128, 140, 144, 160, 168, 192, 200, 224, 240, 256, 280, 288, 320, 336, 384,
	400, 448, 480, 512, 560, 576, 640, 672, 720, 768, 800, 864, 896, 960, 1024, 1120, 1152, 1200, 1280, 1344,
	1440, 1536, 1600, 1680, 1728, 1792, 1920, 2048, 2240, 2304, 2400, 2560, 2688, 2880, 3072, 3200, 3360,
	3456, 3584, 3840, 4096, 4480, 4608, 4800, 5120, 5376, 5600, 5760, 6144, 6400, 6720, 6912, 7168, 7680,
	8000, 8192};

static volatile sig_atomic_t stop_requested = 0;

static void on_signal(int sig)
{
	(void)sig;
	stop_requested = 1;
}

/* How hard one FFT loads a core: small FFTs stay in the caches and draw the most power. */
static double fft_intensity(int fft_k, int avx, int avx2, int fma3)
{
	double f = fft_k <= 64 ? 1.3 : (fft_k <= 1024 ? 1.15 : 1.0);
	if (!avx)
	{
		f *= 0.85;
	}
	else if (!avx2 || !fma3)
	{
		f *= 0.95;
	}
	return f;
}

/* Reports the load to the CPU stand-in: which worker threads are still busy. */
static void write_load(int thread_count, const int *busy, long long started, double intensity)
{
	char list[2 * MAX_CORES * 2 + 1] = "";
	int n_busy = 0;
	for (int k = 0; k < thread_count; k++)
	{
		strcat(list, k ? (busy[k] ? ",1" : ",0") : (busy[k] ? "1" : "0"));
		n_busy += busy[k];
	}
	cpu_load_write("prime95", n_busy, started, intensity, list);
}

static void append_result(const char *dir, const char *text)
{
	char path[PATH_MAX];
	snprintf(path, sizeof path, "%s/results.txt", dir);
	FILE *f = fopen(path, "a");
	if (f)
	{
		fputs(text, f);
		fclose(f);
	}
}

int main(int argc, char **argv)
{
	char dir[PATH_MAX], path[PATH_MAX];
	own_dir(dir, sizeof dir);

	if (!arg_flag(argc, argv, "-t") && !arg_flag(argc, argv, "-T"))
	{
		/* The real program would open its window; only the torture test is stood in for. */
		fprintf(stderr, "prime95 stand-in: start with -t to run the torture test (settings in prime.txt)\n");
		return 1;
	}

	static ini_t prime;
	snprintf(path, sizeof path, "%s/prime.txt", dir);
	if (!ini_load(&prime, path))
	{
		fprintf(stderr, "prime95 stand-in: %s not found\n", path);
	}
	int fft_min = (int)ini_num(&prime, "MinTortureFFT", 4);
	int fft_max = (int)ini_num(&prime, "MaxTortureFFT", 8192);
	double minutes_per_fft = ini_num(&prime, "TortureTime", 6);
	int workers = (int)ini_num(&prime, "NumWorkers", 1);
	int hyperthreading = (int)ini_num(&prime, "TortureHyperthreading", 0) != 0;
	int avx = (int)ini_num(&prime, "CpuSupportsAVX", 1) != 0;
	int avx2 = (int)ini_num(&prime, "CpuSupportsAVX2", 1) != 0;
	int fma3 = (int)ini_num(&prime, "CpuSupportsFMA3", 1) != 0;
	if (fft_max < fft_min)
	{
		int t = fft_min;
		fft_min = fft_max;
		fft_max = t;
	}
	if (workers < 1)
	{
		workers = 1;
	}
	if (minutes_per_fft <= 0)
	{
		minutes_per_fft = 1;
	}

	/* The FFT sizes of the range; a range between two table sizes runs its lower bound. */
	int sizes[sizeof fft_sizes_k / sizeof fft_sizes_k[0]];
	int size_count = 0;
	for (size_t i = 0; i < sizeof fft_sizes_k / sizeof fft_sizes_k[0]; i++)
	{
		if (fft_sizes_k[i] >= fft_min && fft_sizes_k[i] <= fft_max)
		{
			sizes[size_count++] = fft_sizes_k[i];
		}
	}
	if (size_count == 0)
	{
		sizes[size_count++] = fft_min;
	}

	signal(SIGTERM, on_signal);
	signal(SIGINT, on_signal);

	/* Worker w runs its threads w*threads_per_worker .. +threads_per_worker-1 (thread k). */
	int threads_per_worker = hyperthreading ? 2 : 1;
	int thread_count = workers * threads_per_worker;
	if (thread_count > 2 * MAX_CORES)
	{
		thread_count = 2 * MAX_CORES;
	}
	int busy[2 * MAX_CORES];
	for (int k = 0; k < thread_count; k++)
	{
		busy[k] = 1;
	}
	long long started = now_ms();
	int size_index = 0;
	long long size_started = started;
	double intensity = fft_intensity(sizes[0], avx, avx2, fma3);
	double dose[MAX_CORES] = {0};
	int tests_done = 0;

	write_load(thread_count, busy, started, intensity);
	printf("Prime95 stand-in: torture test, %d worker(s)%s, FFT %dK-%dK, %.0f min per size, %s\n", workers,
		hyperthreading ? " x2 threads" : "", fft_min, fft_max, minutes_per_fft, !avx ? "SSE" : (fma3 ? "FMA3/AVX2" : (avx2 ? "AVX2" : "AVX")));
	fflush(stdout);

	long long last = started;
	while (!stop_requested)
	{
		sleep_ms(250);
		long long now = now_ms();
		double dt = (now - last) / 1000.0;
		last = now;

		/* Next FFT size once this one has had its minutes. */
		if (now - size_started >= (long long)(minutes_per_fft * 60000.0))
		{
			tests_done++;
			printf("Self-test %dK passed!\n", sizes[size_index]);
			fflush(stdout);
			size_index = (size_index + 1) % size_count;
			size_started = now;
			intensity = fft_intensity(sizes[size_index], avx, avx2, fma3);
			write_load(thread_count, busy, started, intensity);
		}

		cpu_view_t cpu;
		cpu_read(&cpu);
		/* Only a state the device wrote after this load started tells where the load runs. */
		if (!cpu.valid || cpu.updated < started)
		{
			continue;
		}
		/* The cores the busy threads run on. */
		int on_core[MAX_CORES] = {0};
		for (int k = 0; k < thread_count; k++)
		{
			int t = cpu_worker_thread(&cpu, "prime95", k);
			if (busy[k] && t >= 0)
			{
				on_core[cpu_core_of_thread(&cpu, t)] = 1;
			}
		}
		for (int c = 0; c < cpu.cores; c++)
		{
			if (!on_core[c])
			{
				continue;
			}
			double steps = cpu_core_excess_steps(&cpu, c);
			if (steps <= 0)
			{
				continue;
			}
			dose[c] += steps * intensity * dt;
			if (dose[c] < FAIL_DOSE)
			{
				continue;
			}
			/* The work on core c made a rounding error: each worker with a thread there reports it
			 * and stops its threads on that core; the other workers go on. */
			dose[c] = 0;
			char stamp[32];
			local_stamp(stamp, sizeof stamp, "%b %d %H:%M");
			double rounding = 0.4 + 0.1 * (steps > 1 ? 1 : steps);
			int reported = -1;
			for (int k = 0; k < thread_count; k++)
			{
				int t = cpu_worker_thread(&cpu, "prime95", k);
				if (!busy[k] || t < 0 || cpu_core_of_thread(&cpu, t) != c)
				{
					continue;
				}
				busy[k] = 0;
				int worker = k / threads_per_worker + 1;
				if (worker == reported)
				{
					continue;
				}
				reported = worker;
				char text[768];
				snprintf(text, sizeof text,
					"[Worker #%d %s] FATAL ERROR: Rounding was %.6g, expected less than 0.4\n"
					"[Worker #%d %s] Hardware failure detected running %dK FFT size, consult stress.txt file.\n"
					"[Worker #%d %s] Torture Test completed %d tests in %d minutes - 1 errors, 0 warnings.\n"
					"[Worker #%d %s] Worker stopped.\n",
					worker, stamp, rounding, worker, stamp, sizes[size_index], worker, stamp, tests_done,
					(int)((now - started) / 60000), worker, stamp);
				append_result(dir, text);
				fputs(text, stdout);
				fflush(stdout);
			}
			write_load(thread_count, busy, started, intensity);
		}
	}
	cpu_load_release("prime95");
	return 0;
}
