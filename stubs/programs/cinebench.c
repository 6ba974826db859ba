/*
 * cinebench.c -- STAND-IN for Maxon Cinebench R23, the CPU render benchmark the program starts as
 * <exe dir>\CB23\Cinebench.exe (StartCinebench, and inline in MainForm.FailureReviewAndBoostTest.cs / MainForm.CinebenchComparison.cs).
 * Built as a native program named Cinebench.exe, so the process name is "Cinebench".
 *
 * Inputs (its real command line):
 *   g_acceptDisclaimer=true              required, or it stops at the disclaimer
 *   g_CinebenchCpu1Test=true             single-thread test
 *   g_CinebenchCpuXTest=true             multi-thread test, g_threadCount=<n> threads (default: all)
 *   g_CinebenchMinimumTestDuration=<s>   render passes repeat until this much time has passed
 *                                        (R23 default 600 s); the last pass is always finished
 *   g_logFile=<path>                     the log the score goes to (Windows path accepted)
 *   and the simulated CPU's state, cpu_state.ini (stubs/Cpu/cpu.ini): the logical CPU each of its
 *   threads was placed on (cinebench.workerK), the clock of those cores, and whether they are past
 *   their stability limit.
 * Outputs:
 *   cpu_load_cinebench.ini               its load (pid, threads, started_ms, intensity), read by the CPU
 *   the log file: "CB <score> (0.00)", the score being the render speed the core clocks gave
 *   (points per MHz of this CPU generation, less per thread when both SMT threads of a core work).
 *   A loaded core past its stability limit makes the render go wrong: the program ends at once,
 *   as a crash (exit code 0xC0000005 & 0xFF), without a score.
 *   It really renders (one thread, half the time), so it uses processor time as the real one does:
 *   the program finds it in its process-load listing (TakeProcessSnapshot).
 */
#include "standin.h"
#include <pthread.h>

/* One R23 render pass is this much work, in score points x seconds: a 1-thread pass of a CPU that
 * scores 1500 takes 650 s, a 24-thread pass of one that scores 20000 about 49 s. */
#define PASS_WORK 975000.0
/* Render speed of one thread alone on a core, in R23 points per MHz, by CPU generation. */
static double points_per_mhz(const char *codename)
{
	if (!codename)
	{
		return 0.33;
	}
	if (strcasecmp(codename, "Matisse") == 0 || strcasecmp(codename, "Renoir") == 0)
	{
		return 0.30;
	}
	if (strcasecmp(codename, "Raphael") == 0 || strcasecmp(codename, "Phoenix") == 0 || strcasecmp(codename, "DragonRange") == 0)
	{
		return 0.36;
	}
	if (strcasecmp(codename, "GraniteRidge") == 0 || strcasecmp(codename, "Granite Ridge") == 0)
	{
		return 0.40;
	}
	return 0.33; /* Vermeer, Cezanne */
}
/* Two threads on one core share it: each renders at this share of a lone thread (1.25 together). */
#define SMT_SHARE 0.625

static volatile sig_atomic_t stop_requested = 0;

static void on_signal(int sig)
{
	(void)sig;
	stop_requested = 1;
}

/* The renderer: traces a small scene (a lit sphere over a checker floor) row by row, for real, so
 * that the process uses processor time like the real benchmark and shows up in a process-load
 * listing (the program finds Cinebench that way). It renders in 50 ms slices with 50 ms pauses, so
 * a small test machine stays responsive; the benchmark's pace and score come from the simulated
 * CPU, not from this machine. */
static volatile double render_checksum;

static double trace(double x, double y)
{
	/* Ray from (0, 1, -3) through the image plane point (x, y, 0). */
	double dx = x, dy = y - 1.0, dz = 3.0;
	double len = sqrt(dx * dx + dy * dy + dz * dz);
	dx /= len;
	dy /= len;
	dz /= len;
	/* Sphere at (0, 1, 3), radius 1. */
	double ox = 0.0, oy = 0.0, oz = -6.0;
	double b = ox * dx + oy * dy + oz * dz;
	double c = ox * ox + oy * oy + oz * oz - 1.0;
	double disc = b * b - c;
	if (disc > 0)
	{
		double t = -b - sqrt(disc);
		double nx = ox + t * dx, ny = oy + t * dy, nz = oz + t * dz;
		double light = (nx * 0.57 + ny * 0.57 - nz * 0.57);
		return light > 0 ? light : 0.05;
	}
	if (dy < 0)
	{
		double t = -1.0 / dy;
		int checker = ((int)floor(t * dx) + (int)floor(3.0 + t * dz)) & 1;
		return checker ? 0.8 : 0.2;
	}
	return 0.5 + 0.5 * dy;
}

static void *render_thread(void *arg)
{
	(void)arg;
	const int width = 320, height = 180;
	int row = 0;
	while (!stop_requested)
	{
		long long slice = now_ms();
		double sum = 0.0;
		while (now_ms() - slice < 50)
		{
			for (int px = 0; px < width; px++)
			{
				sum += trace((px - width / 2.0) / height, 1.0 - (row - height / 2.0) / height);
			}
			row = (row + 1) % height;
		}
		render_checksum += sum;
		sleep_ms(50);
	}
	return NULL;
}

static FILE *open_log(const char *path)
{
	if (!path || !*path)
	{
		return NULL;
	}
	return fopen(path, "w");
}

int main(int argc, char **argv)
{
	const char *accept = arg_value(argc, argv, "g_acceptDisclaimer");
	if (!accept || strcasecmp(accept, "true") != 0)
	{
		fprintf(stderr, "Cinebench stand-in: the disclaimer was not accepted (g_acceptDisclaimer=true)\n");
		return 1;
	}
	const char *one = arg_value(argc, argv, "g_CinebenchCpu1Test");
	const char *multi = arg_value(argc, argv, "g_CinebenchCpuXTest");
	const char *count_arg = arg_value(argc, argv, "g_threadCount");
	const char *duration_arg = arg_value(argc, argv, "g_CinebenchMinimumTestDuration");
	const char *log_arg = arg_value(argc, argv, "g_logFile");
	int single = one && strcasecmp(one, "true") == 0;
	if (!single && !(multi && strcasecmp(multi, "true") == 0))
	{
		fprintf(stderr, "Cinebench stand-in: no test chosen (g_CinebenchCpu1Test / g_CinebenchCpuXTest)\n");
		return 1;
	}

	cpu_view_t cpu;
	cpu_read(&cpu);
	char cpu_ini_path[PATH_MAX];
	static ini_t config;
	app_path(cpu_ini_path, sizeof cpu_ini_path, "cpu.ini");
	ini_load(&config, cpu_ini_path);
	double ppm = points_per_mhz(ini_get(&config, "codename"));
	const char *cpu_name = ini_get(&config, "name");

	int threads = single ? 1 : (count_arg ? atoi(count_arg) : cpu.threads);
	if (threads < 1)
	{
		threads = 1;
	}
	double min_duration = duration_arg ? atof(duration_arg) : 600.0;

	char log_path[PATH_MAX] = "";
	if (log_arg)
	{
		snprintf(log_path, sizeof log_path, "%s", log_arg);
		/* A quoted argument may keep its quotes when passed through a shell. */
		size_t len = strlen(log_path);
		if (len >= 2 && log_path[0] == '"' && log_path[len - 1] == '"')
		{
			memmove(log_path, log_path + 1, len - 2);
			log_path[len - 2] = 0;
		}
		to_unix_path(log_path);
	}
	FILE *log = open_log(log_path);
	char stamp[64];
	local_stamp(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S");
	if (log)
	{
		fprintf(log, "CINEBENCH R23.200 stand-in, started %s\n", stamp);
		fprintf(log, "Processor: %s\n", cpu_name ? cpu_name : "unknown");
		fprintf(log, "Threads: %d\n", threads);
		fprintf(log, "Running %s Render Test...\n", single ? "Single CPU" : "Multiple CPU");
		fflush(log);
	}
	printf("Running %s Render Test with %d thread(s), minimum duration %.0f s\n", single ? "Single CPU" : "Multiple CPU", threads, min_duration);
	fflush(stdout);

	signal(SIGTERM, on_signal);
	signal(SIGINT, on_signal);

	long long started = now_ms();
	cpu_load_write("cinebench", threads, started, 1.0, "");
	pthread_t renderer;
	pthread_create(&renderer, NULL, render_thread, NULL);

	double dose[MAX_CORES] = {0};
	double pass_done = 0.0;     /* work done in the present pass */
	long long pass_started = started;
	double total_work = 0.0;    /* work of the finished passes */
	double total_seconds = 0.0; /* time those passes took */
	int passes = 0;
	long long last = started, last_report = started;
	while (!stop_requested)
	{
		sleep_ms(250);
		long long now = now_ms();
		double dt = (now - last) / 1000.0;
		last = now;
		cpu_read(&cpu);

		/* Render speed now: each of this load's threads at the clock of the core the device placed it
		 * on (cinebench.workerK=<logical CPU>); a thread sharing its core with a busy SMT sibling
		 * renders at SMT_SHARE, threads stacked on one logical CPU share it. Before the device has
		 * placed the load no work counts; with no device at all the threads run at base clock. */
		double rate = 0.0;
		if (!cpu.valid)
		{
			rate = threads * ppm * cpu.core_mhz[0];
		}
		else if (cpu.updated >= started)
		{
			int place[2 * MAX_CORES];
			int stacked[2 * MAX_CORES] = {0};
			int on_core[MAX_CORES] = {0};
			int placed = threads < 2 * MAX_CORES ? threads : 2 * MAX_CORES;
			for (int k = 0; k < placed; k++)
			{
				place[k] = cpu_worker_thread(&cpu, "cinebench", k);
				if (place[k] >= 0)
				{
					stacked[place[k]]++;
					on_core[cpu_core_of_thread(&cpu, place[k])] = 1;
				}
			}
			for (int k = 0; k < placed; k++)
			{
				int t = place[k];
				if (t < 0)
				{
					continue;
				}
				int c = cpu_core_of_thread(&cpu, t);
				int sibling = t ^ 1;
				int shared = cpu.smt && sibling < cpu.threads && cpu.thread_load[sibling] > 0;
				rate += ppm * cpu.core_mhz[c] * (shared ? SMT_SHARE : 1.0) / stacked[t];
			}
			/* A core past its stability limit corrupts the render: Cinebench crashes. */
			for (int c = 0; c < cpu.cores; c++)
			{
				if (!on_core[c])
				{
					continue;
				}
				double steps = cpu_core_excess_steps(&cpu, c);
				if (steps > 0)
				{
					dose[c] += steps * dt;
				}
				if (dose[c] >= FAIL_DOSE)
				{
					fprintf(stderr, "Cinebench.exe: unhandled exception 0xC0000005 (access violation) while rendering on core %d\n", c);
					if (log)
					{
						fclose(log);
					}
					cpu_load_release("cinebench");
					_exit(0x05);
				}
			}
		}
		pass_done += rate * dt;
		if (now - last_report >= 10000)
		{
			/* What the render window shows: how far the pass is, at what speed. */
			printf("Rendering pass %d: %.0f %%, %.0f points\n", passes + 1, 100.0 * pass_done / PASS_WORK, rate);
			fflush(stdout);
			last_report = now;
		}
		if (pass_done < PASS_WORK)
		{
			continue;
		}
		/* A pass is finished: its score is the work over the time it took. */
		double seconds = (now - pass_started) / 1000.0;
		passes++;
		total_work += PASS_WORK;
		total_seconds += seconds;
		printf("Pass %d: %.2f points in %.1f s\n", passes, PASS_WORK / seconds, seconds);
		fflush(stdout);
		pass_done = 0.0;
		pass_started = now;
		if ((now - started) / 1000.0 >= min_duration)
		{
			break;
		}
	}

	if (passes > 0 && !stop_requested)
	{
		double score = total_work / total_seconds;
		if (log)
		{
			fprintf(log, "CB %.2f (0.00)\n", score);
			fflush(log);
		}
		printf("CB %.2f (0.00)\n", score);
	}
	if (log)
	{
		fclose(log);
	}
	cpu_load_release("cinebench");
	return 0;
}
