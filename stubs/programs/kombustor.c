/*
 * kombustor.c -- STAND-IN for MSI Kombustor 4 (x64), the GPU stress test / benchmark the program
 * starts as "<exe dir>\MSI Kombustor 4 x64\MSI-Kombustor-x64.exe" (CreateBenchmarkProcess).
 * Built as a native program named MSI-Kombustor-x64.exe (process name "MSI-Kombustor-x64").
 *
 * Inputs:
 *   its command line: the scene, -glfurrytorus (the fur donut power virus: full GPU activity at the
 *     highest power per MHz, so the power limit holds the clock in the low part of the curve) or
 *     -glphongdonut (full activity at little power per MHz, so the GPU runs at the top of its curve);
 *     -benchmark with -benchmark_duration_ms=<ms> (default 60000; without -benchmark it runs until
 *     killed), -width=/-height=, -logfile_in_app_folder (log in its own folder, otherwise in the
 *     working folder)
 *   gpu.ini (stubs/adl/gpu.ini): the card's curve, power and stability limits
 *   gpu_state.ini: the PowerPlay values the program applied (curve offset, clock range, VRAM clock,
 *     power limit and offset) and whether the driver is running
 * Outputs:
 *   _kombustor_log.txt: a start line; "artifact scanner: N errors" every 5 s while the VRAM clock is
 *     above what the memory can hold; in benchmark mode "score => N points", "min FPS => N",
 *     "avg FPS => N", "max FPS => N" at the end. The score is the frames rendered, so it follows the
 *     GPU clock the applied curve and power limit allow and the VRAM clock.
 *   gpu_state.ini: load=<GFX activity %>, load_pid, load_gpu and load_intensity=<power per MHz of the
 *     scene relative to gpu.ini's load_power> while it runs; load=0 at the end.
 *   An applied curve offset more negative than the card's limit makes the GPU hang: the driver
 *   resets the adapter (gpuG.driver_reset_ms=<unix ms> in gpu_state.ini), the log gets the error and
 *   the program ends as a crash (exit code 3). With no running driver it finds no OpenGL device
 *   (it waits up to 10 s for a driver that is starting; exit code 1); a driver stopped under the
 *   running scene loses the device (exit code 2).
 */
#include "standin.h"
#include "../adl/gpu_curve.h"

static volatile sig_atomic_t stop_requested = 0;

static void on_signal(int sig)
{
	(void)sig;
	stop_requested = 1;
}

static FILE *log_file;

static void log_line(const char *fmt, ...)
{
	char stamp[32];
	local_stamp(stamp, sizeof stamp, "%Y/%m/%d %H:%M:%S");
	va_list ap;
	va_start(ap, fmt);
	char text[512];
	vsnprintf(text, sizeof text, fmt, ap);
	va_end(ap);
	if (log_file)
	{
		fprintf(log_file, "(%s) [MSI Kombustor] %s\n", stamp, text);
		fflush(log_file);
	}
	printf("%s\n", text);
	fflush(stdout);
}

typedef struct
{
	gpu_curve_t curve;
	double mem_clock, mem_default;
	double offset_limit, mem_limit;
	int driver_running;
} gpu_view_t;

static ini_t gpu_cfg, gpu_state;

/* The card as configured (gpu.ini) with the values the program applied on top (gpu_state.ini). */
static void gpu_read(gpu_view_t *g, int index)
{
	char path[PATH_MAX];
	app_path(path, sizeof path, "gpu.ini");
	ini_load(&gpu_cfg, path);
	app_path(path, sizeof path, "gpu_state.ini");
	int have_state = ini_load(&gpu_state, path);
#define CFG(key, def) ini_numf(&gpu_cfg, def, "gpu%d." key, index)
#define APPLIED(key, def) ini_numf(&gpu_state, CFG(key, def), "gpu%d." key, index)
	g->curve.curve_freq = APPLIED("curve_freq", 2300);
	g->curve.mhz_per_mv = CFG("curve_mhz_per_mv", 2.0);
	g->curve.clock_min = APPLIED("gfx_clock_min", 500);
	g->curve.clock_max = APPLIED("gfx_clock_max", 2800);
	g->curve.vid_min = APPLIED("vid_min", 700);
	g->curve.vid_max = APPLIED("vid_max", 1150);
	g->curve.default_vid = CFG("vid_max", 1150);
	double offset = ini_numf(&gpu_state, 0, "gpu%d.power_offset", index);
	g->curve.power_limit = APPLIED("power_limit", 250) * (1.0 + offset / 100.0);
	g->curve.idle_power = CFG("idle_power", 30);
	g->curve.load_power = CFG("load_power", 250);
	g->mem_default = CFG("mem_clock", 2000);
	g->mem_clock = APPLIED("mem_clock", 2000);
	g->curve.curve_offset = ini_numf(&gpu_state, 0, "gpu%d.curve_offset", index);
	g->offset_limit = CFG("curve_offset_limit", -100);
	g->mem_limit = CFG("mem_clock_limit", 100000);
#undef CFG
#undef APPLIED
	char key[64];
	snprintf(key, sizeof key, "gpu%d.driver", index);
	const char *driver = ini_get(&gpu_state, key);
	g->driver_running = !have_state || !driver || strcmp(driver, "stopped") != 0;
	snprintf(key, sizeof key, "gpu%d.ready_at", index);
	if (ini_num(&gpu_state, key, 0) > (double)now_ms())
	{
		g->driver_running = 0;
	}
	/* After a driver reset (TDR) the adapter is gone for two seconds. */
	snprintf(key, sizeof key, "gpu%d.driver_reset_ms", index);
	if ((double)now_ms() - ini_num(&gpu_state, key, 0) < 2000.0)
	{
		g->driver_running = 0;
	}
}

/* load_power in gpu.ini is the board power at full activity on the default curve top for a typical
 * game load; scene_power is how much more (or less) the scene draws per MHz than that. */
static double scene_power = 1.0;

static void set_load(int percent)
{
	char pid[32], load[32], intensity[32];
	snprintf(pid, sizeof pid, "%d", (int)getpid());
	snprintf(load, sizeof load, "%d", percent);
	snprintf(intensity, sizeof intensity, "%.2f", scene_power);
	const char *keys[] = {"load", "load_pid", "load_gpu", "load_intensity"};
	const char *vals[] = {load, pid, "0", intensity};
	state_update("gpu_state.ini", 4, keys, vals);
}

/* load=0 only when the load in the file is still this process's. */
static void clear_load(void)
{
	char path[PATH_MAX];
	app_path(path, sizeof path, "gpu_state.ini");
	ini_load(&gpu_state, path);
	if ((int)ini_num(&gpu_state, "load_pid", -1) == (int)getpid())
	{
		const char *keys[] = {"load"};
		const char *vals[] = {"0"};
		state_update("gpu_state.ini", 1, keys, vals);
	}
}

int main(int argc, char **argv)
{
	char path[PATH_MAX];
	int light = arg_flag(argc, argv, "-glphongdonut");
	int benchmark = arg_flag(argc, argv, "-benchmark");
	const char *duration_arg = arg_value(argc, argv, "-benchmark_duration_ms");
	const char *width_arg = arg_value(argc, argv, "-width");
	const char *height_arg = arg_value(argc, argv, "-height");
	long long duration_ms = duration_arg ? atoll(duration_arg) : 60000;
	int width = width_arg ? atoi(width_arg) : 1920;
	int height = height_arg ? atoi(height_arg) : 1080;

	if (arg_flag(argc, argv, "-logfile_in_app_folder"))
	{
		char dir[PATH_MAX];
		own_dir(dir, sizeof dir);
		snprintf(path, sizeof path, "%s/_kombustor_log.txt", dir);
	}
	else
	{
		snprintf(path, sizeof path, "_kombustor_log.txt");
	}
	log_file = fopen(path, "w");

	gpu_view_t g;
	gpu_read(&g, 0);
	log_line("MSI Kombustor 4 stand-in - %s (OpenGL), %dx%d%s", light ? "phong donut" : "furry torus", width, height, benchmark ? " - benchmark mode" : " - stress test mode");
	/* While the display driver (re)starts there is no OpenGL device yet: wait up to 10 s for it. */
	for (int waited = 0; !g.driver_running && waited < 10000; waited += 250)
	{
		sleep_ms(250);
		gpu_read(&g, 0);
	}
	const char *name = ini_get(&gpu_cfg, "gpu0.name");
	if (!g.driver_running)
	{
		log_line("ERROR: no OpenGL device - the display driver is not running");
		if (log_file)
		{
			fclose(log_file);
		}
		return 1;
	}
	log_line("GPU 0: %s", name ? name : "AMD Radeon");

	signal(SIGTERM, on_signal);
	signal(SIGINT, on_signal);

	/* Frames per second per MHz of GPU clock at 1280x720 (scaled by the pixel count), and the power
	 * the scene draws per MHz. */
	double pixels = (double)width * height / (1280.0 * 720.0);
	double fps_per_mhz = (light ? 0.34 : 0.085) / (pixels > 0 ? pixels : 1.0);
	scene_power = light ? 0.75 : 1.25;

	long long started = now_ms();
	double dose = 0, frames = 0, second_frames = 0;
	double fps_min = 0, fps_max = 0;
	double window_errors = 0;
	int seconds = 0, load_percent = -1;
	long long last = started, second_started = started, window_started = started;
	while (!stop_requested)
	{
		sleep_ms(250);
		long long now = now_ms();
		double dt = (now - last) / 1000.0;
		double t = (now - started) / 1000.0;
		last = now;
		gpu_read(&g, 0);
		if (!g.driver_running)
		{
			/* The driver was stopped or reset under the running scene. */
			log_line("ERROR: OpenGL device lost - the display driver was stopped");
			clear_load();
			if (log_file)
			{
				fclose(log_file);
			}
			return 2;
		}

		/* Clock and frame rate now: the scene keeps the GPU fully busy; the VRAM clock decides a
		 * part of the frame rate. */
		double activity = 1.0;
		double clock = held_clock(&g.curve, scene_power * activity);
		double mem_factor = 0.85 + 0.15 * g.mem_clock / g.mem_default;
		double fps = fps_per_mhz * clock * mem_factor;
		/* The scene's frame cost follows its animation; the first two seconds compile shaders. */
		fps *= 1.0 + 0.04 * sin(t * 2.0 * M_PI / 7.0);
		if (t < 2.0)
		{
			fps *= 0.5 + 0.25 * t;
		}
		int percent = (int)(activity * 100.0 + 0.5);
		if (percent != load_percent)
		{
			set_load(percent);
			load_percent = percent;
		}
		frames += fps * dt;
		second_frames += fps * dt;
		if (now - second_started >= 1000)
		{
			double rate = second_frames * 1000.0 / (now - second_started);
			if (seconds == 0 || rate < fps_min)
			{
				fps_min = rate;
			}
			if (rate > fps_max)
			{
				fps_max = rate;
			}
			seconds++;
			second_frames = 0;
			second_started = now;
		}

		/* VRAM above what the memory holds: the artifact scanner finds wrong pixels. */
		if (g.mem_clock > g.mem_limit)
		{
			window_errors += (g.mem_clock - g.mem_limit) / 10.0 * dt;
		}
		if (now - window_started >= 5000)
		{
			/* What the on-screen display shows. */
			printf("GPU 0: %.0f MHz, VRAM %.0f MHz, %.0f W, %.0f FPS\n", clock, g.mem_clock, board_power(&g.curve, clock, scene_power * activity), fps);
			fflush(stdout);
			/* Wrong pixels are counted whole; a part of one carries over to the next report. */
			int errors = (int)window_errors;
			if (errors > 0)
			{
				log_line("artifact scanner: %d errors", errors);
				window_errors -= errors;
			}
			window_started = now;
		}

		/* A curve offset past the card's limit starves the core of voltage: it hangs (TDR). */
		if (g.curve.curve_offset < g.offset_limit)
		{
			dose += (g.offset_limit - g.curve.curve_offset) / 10.0 * dt;
			if (dose >= FAIL_DOSE)
			{
				char when[32];
				snprintf(when, sizeof when, "%lld", now);
				const char *keys[] = {"gpu0.driver_reset_ms", "load"};
				const char *vals[] = {when, "0"};
				state_update("gpu_state.ini", 2, keys, vals);
				log_line("ERROR: OpenGL device lost - the display driver stopped responding and has recovered");
				if (log_file)
				{
					fclose(log_file);
				}
				_exit(3);
			}
		}

		if (benchmark && now - started >= duration_ms)
		{
			break;
		}
	}

	if (benchmark && !stop_requested)
	{
		double total = (now_ms() - started) / 1000.0;
		log_line("Benchmark done:");
		log_line("- score => %d points", (int)(frames + 0.5));
		log_line("- duration => %lld ms", duration_ms);
		log_line("- min FPS => %d", (int)(fps_min + 0.5));
		log_line("- avg FPS => %d", (int)(frames / total + 0.5));
		log_line("- max FPS => %d", (int)(fps_max + 0.5));
	}
	clear_load();
	if (log_file)
	{
		fclose(log_file);
	}
	return 0;
}
