/*
 * standin.h -- shared helpers of the outside-program stand-ins in stubs/programs/
 * (Cinebench R23, Prime95, MSI Kombustor 4, AMDVBFlashDriverInstaller, cmd).
 *
 * The stand-ins are small native programs built by gcc (see the StandInPrograms target in
 * src/CoreTuning.csproj) into folders beside CoreTuning.exe, at the paths the program checks.
 * They share the state of the simulated hardware through plain key=value files beside the exe:
 *   cpu.ini / cpu_state.ini              the simulated CPU (stubs/Cpu; keys documented in cpu.ini)
 *   cpu_load_<program>.ini               the load a program stand-in produces (written here)
 *   gpu.ini / gpu_state.ini              the simulated GPU (stubs/adl; keys documented in gpu.ini)
 * Everything here is header-only so that each program is one gcc call.
 */
#ifndef STANDIN_H
#define STANDIN_H

#define _GNU_SOURCE
#include <errno.h>
#include <limits.h>
#include <math.h>
#include <signal.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

#define INI_MAX 2048
#define INI_KEY 96
#define INI_VAL 256

/* A key=value file held in memory. Comment and blank lines are kept (key empty) so that a file
 * owned by someone else can be updated without losing its comments. */
typedef struct
{
	int n;
	char key[INI_MAX][INI_KEY];
	char val[INI_MAX][INI_VAL];
} ini_t;

static inline long long now_ms(void)
{
	struct timeval tv;
	gettimeofday(&tv, NULL);
	return (long long)tv.tv_sec * 1000LL + tv.tv_usec / 1000;
}

static inline void sleep_ms(int ms)
{
	struct timespec ts;
	ts.tv_sec = ms / 1000;
	ts.tv_nsec = (long)(ms % 1000) * 1000000L;
	while (nanosleep(&ts, &ts) == -1 && errno == EINTR)
	{
	}
}

static inline void trim(char *s)
{
	size_t len = strlen(s);
	while (len > 0 && (s[len - 1] == '\n' || s[len - 1] == '\r' || s[len - 1] == ' ' || s[len - 1] == '\t'))
	{
		s[--len] = 0;
	}
	size_t start = 0;
	while (s[start] == ' ' || s[start] == '\t')
	{
		start++;
	}
	if (start > 0)
	{
		memmove(s, s + start, len - start + 1);
	}
}

/* Windows paths in arguments (the program passes "<dir>\CBlog.log"): backslashes become '/'. */
static inline void to_unix_path(char *s)
{
	for (; *s; s++)
	{
		if (*s == '\\')
		{
			*s = '/';
		}
	}
}

/* Loads path into ini; returns 1 when the file was read, 0 when it is missing. */
static inline int ini_load(ini_t *ini, const char *path)
{
	ini->n = 0;
	FILE *f = fopen(path, "r");
	if (!f)
	{
		return 0;
	}
	char line[INI_KEY + INI_VAL + 8];
	while (ini->n < INI_MAX && fgets(line, sizeof line, f))
	{
		trim(line);
		char *eq = strchr(line, '=');
		if (line[0] == '#' || line[0] == ';' || !eq)
		{
			ini->key[ini->n][0] = 0;
			snprintf(ini->val[ini->n], INI_VAL, "%s", line);
		}
		else
		{
			*eq = 0;
			snprintf(ini->key[ini->n], INI_KEY, "%s", line);
			trim(ini->key[ini->n]);
			snprintf(ini->val[ini->n], INI_VAL, "%s", eq + 1);
			trim(ini->val[ini->n]);
		}
		ini->n++;
	}
	fclose(f);
	return 1;
}

static inline const char *ini_get(const ini_t *ini, const char *key)
{
	/* The last occurrence wins, as when a later line overrides an earlier one. */
	for (int i = ini->n - 1; i >= 0; i--)
	{
		if (ini->key[i][0] && strcmp(ini->key[i], key) == 0)
		{
			return ini->val[i];
		}
	}
	return NULL;
}

static inline double ini_num(const ini_t *ini, const char *key, double fallback)
{
	const char *v = ini_get(ini, key);
	if (!v || !*v)
	{
		return fallback;
	}
	char *end;
	double d = strtod(v, &end);
	return end == v ? fallback : d;
}

static inline double ini_numf(const ini_t *ini, double fallback, const char *fmt, ...)
{
	char key[INI_KEY];
	va_list ap;
	va_start(ap, fmt);
	vsnprintf(key, sizeof key, fmt, ap);
	va_end(ap);
	return ini_num(ini, key, fallback);
}

static inline void ini_set(ini_t *ini, const char *key, const char *val)
{
	for (int i = 0; i < ini->n; i++)
	{
		if (ini->key[i][0] && strcmp(ini->key[i], key) == 0)
		{
			snprintf(ini->val[i], INI_VAL, "%s", val);
			return;
		}
	}
	if (ini->n < INI_MAX)
	{
		snprintf(ini->key[ini->n], INI_KEY, "%s", key);
		snprintf(ini->val[ini->n], INI_VAL, "%s", val);
		ini->n++;
	}
}

static inline void ini_setf(ini_t *ini, const char *key, const char *fmt, ...)
{
	char val[INI_VAL];
	va_list ap;
	va_start(ap, fmt);
	vsnprintf(val, sizeof val, fmt, ap);
	va_end(ap);
	ini_set(ini, key, val);
}

/* Writes ini to path through path.<pid>.tmp and a rename, so readers never see half a file. */
static inline int ini_save(const ini_t *ini, const char *path)
{
	char tmp[PATH_MAX + 32];
	snprintf(tmp, sizeof tmp, "%s.%d.tmp", path, (int)getpid());
	FILE *f = fopen(tmp, "w");
	if (!f)
	{
		return 0;
	}
	for (int i = 0; i < ini->n; i++)
	{
		if (ini->key[i][0])
		{
			fprintf(f, "%s=%s\n", ini->key[i], ini->val[i]);
		}
		else
		{
			fprintf(f, "%s\n", ini->val[i]);
		}
	}
	fclose(f);
	return rename(tmp, path) == 0;
}

/* The folder this program lives in. */
static inline void own_dir(char *out, size_t size)
{
	char self[PATH_MAX];
	ssize_t len = readlink("/proc/self/exe", self, sizeof self - 1);
	if (len <= 0)
	{
		snprintf(out, size, ".");
		return;
	}
	self[len] = 0;
	char *slash = strrchr(self, '/');
	if (slash)
	{
		*slash = 0;
	}
	snprintf(out, size, "%s", self);
}

/* The folder of CoreTuning.exe: the parent of the folder this program lives in
 * (CB23, Prime95, "MSI Kombustor 4 x64", amdvbflash, system32). */
static inline void app_dir(char *out, size_t size)
{
	own_dir(out, size);
	char *slash = strrchr(out, '/');
	if (slash && slash != out)
	{
		*slash = 0; /* its parent */
	}
}

static inline void app_path(char *out, size_t size, const char *name)
{
	char dir[PATH_MAX];
	app_dir(dir, sizeof dir);
	snprintf(out, size, "%s/%s", dir, name);
}

/* "key=value" program arguments (Cinebench style): returns the value of key or NULL. */
static inline const char *arg_value(int argc, char **argv, const char *key)
{
	size_t klen = strlen(key);
	for (int i = 1; i < argc; i++)
	{
		if (strncasecmp(argv[i], key, klen) == 0 && argv[i][klen] == '=')
		{
			return argv[i] + klen + 1;
		}
	}
	return NULL;
}

static inline int arg_flag(int argc, char **argv, const char *flag)
{
	for (int i = 1; i < argc; i++)
	{
		if (strcasecmp(argv[i], flag) == 0)
		{
			return 1;
		}
	}
	return 0;
}

static inline void local_stamp(char *out, size_t size, const char *fmt)
{
	time_t t = time(NULL);
	struct tm tmv;
	localtime_r(&t, &tmv);
	strftime(out, size, fmt, &tmv);
}

/* ---------------------------------------------------------------------------------------------
 * The CPU side (keys defined by the CPU stand-in at the top of stubs/Cpu/cpu.ini).
 * ------------------------------------------------------------------------------------------- */

#define MAX_CORES 64

typedef struct
{
	int valid;          /* cpu_state.ini was read */
	long long updated;  /* unix ms of that write */
	int cores, threads, smt;
	double core_mhz[MAX_CORES];
	double core_fmax[MAX_CORES];
	double core_load[MAX_CORES];
	int core_stable[MAX_CORES];
	double thread_load[2 * MAX_CORES];
	double step_mhz;    /* clock that one Curve Optimizer step is worth (co_mv_per_step * mhz_per_mv) */
} cpu_view_t;

static ini_t cpu_ini_buf;

static inline void cpu_read(cpu_view_t *cpu)
{
	char path[PATH_MAX];
	memset(cpu, 0, sizeof *cpu);
	app_path(path, sizeof path, "cpu.ini");
	ini_load(&cpu_ini_buf, path);
	cpu->step_mhz = ini_num(&cpu_ini_buf, "co_mv_per_step", 3.0) * ini_num(&cpu_ini_buf, "mhz_per_mv", 2.5);
	if (cpu->step_mhz <= 0)
	{
		cpu->step_mhz = 7.5;
	}
	int ini_cores = (int)ini_num(&cpu_ini_buf, "cores", 0);
	int ini_smt = (int)ini_num(&cpu_ini_buf, "smt", 1);
	double base = ini_num(&cpu_ini_buf, "base_mhz", 3000);
	app_path(path, sizeof path, "cpu_state.ini");
	cpu->valid = ini_load(&cpu_ini_buf, path);
	if (!cpu->valid)
	{
		/* No device state yet: the cores run at their base clock and nothing is known to fail. */
		cpu->cores = ini_cores > 0 ? (ini_cores > MAX_CORES ? MAX_CORES : ini_cores) : 1;
		cpu->smt = ini_smt ? 1 : 0;
		cpu->threads = cpu->cores * (cpu->smt ? 2 : 1);
		for (int c = 0; c < cpu->cores; c++)
		{
			cpu->core_mhz[c] = base;
			cpu->core_fmax[c] = base;
			cpu->core_stable[c] = 1;
		}
		return;
	}
	cpu->updated = (long long)ini_num(&cpu_ini_buf, "updated", 0);
	cpu->cores = (int)ini_num(&cpu_ini_buf, "cores", ini_cores > 0 ? ini_cores : 1);
	if (cpu->cores > MAX_CORES)
	{
		cpu->cores = MAX_CORES;
	}
	if (cpu->cores < 1)
	{
		cpu->cores = 1;
	}
	cpu->threads = (int)ini_num(&cpu_ini_buf, "threads", cpu->cores * 2);
	if (cpu->threads > 2 * cpu->cores)
	{
		cpu->threads = 2 * cpu->cores;
	}
	cpu->smt = cpu->threads > cpu->cores;
	for (int c = 0; c < cpu->cores; c++)
	{
		cpu->core_mhz[c] = ini_numf(&cpu_ini_buf, base, "core%d.mhz", c);
		cpu->core_fmax[c] = ini_numf(&cpu_ini_buf, cpu->core_mhz[c], "core%d.fmax_mhz", c);
		cpu->core_load[c] = ini_numf(&cpu_ini_buf, 0, "core%d.load", c);
		cpu->core_stable[c] = (int)ini_numf(&cpu_ini_buf, 1, "core%d.stable", c);
	}
	for (int t = 0; t < cpu->threads; t++)
	{
		cpu->thread_load[t] = ini_numf(&cpu_ini_buf, 0, "thread%d.load", t);
	}
}

static inline int cpu_core_of_thread(const cpu_view_t *cpu, int t)
{
	return cpu->smt ? t / 2 : t;
}

/* The logical CPU the device placed worker thread k of program on (cpu_state.ini line
 * "<program>.worker<k>=<T>"), or -1 when it has not placed it (yet). Valid after cpu_read. */
static inline int cpu_worker_thread(const cpu_view_t *cpu, const char *program, int k)
{
	if (!cpu->valid)
	{
		return -1;
	}
	int t = (int)ini_numf(&cpu_ini_buf, -1, "%s.worker%d", program, k);
	return t >= 0 && t < cpu->threads ? t : -1;
}

/* How far past its stability limit a loaded core is, in Curve Optimizer steps (0 = stable).
 * The device reports a failing core as clock above the highest stable clock at the voltage it
 * gets (coreN.mhz > coreN.fmax_mhz); with the boost algorithm that happens exactly when the CO is
 * more negative than the core's limit, one CO step being worth step_mhz. */
static inline double cpu_core_excess_steps(const cpu_view_t *cpu, int c)
{
	double excess = cpu->core_mhz[c] - cpu->core_fmax[c];
	if (excess > 0)
	{
		return excess / cpu->step_mhz;
	}
	return cpu->core_stable[c] == 0 ? 1.0 : 0.0;
}

/* Instability builds up while a core runs past its limit: each second adds (steps past the limit x
 * the load's intensity). The work going wrong is seen once FAIL_DOSE is reached: a core one step
 * past fails after about 20 s of a Cinebench load, ten steps past within 2 s. */
#define FAIL_DOSE 20.0

/* The load file of a program stand-in: <exe dir>/cpu_load_<name>.ini (read by the CPU device).
 * workers (optional) is the "1,1,0,..." list of worker threads still busy; threads counts them. */
static inline void cpu_load_write(const char *name, int threads, long long started_ms, double intensity, const char *workers)
{
	char path[PATH_MAX], file[64];
	ini_t *ini = (ini_t *)calloc(1, sizeof(ini_t));
	if (!ini)
	{
		return;
	}
	snprintf(file, sizeof file, "cpu_load_%s.ini", name);
	app_path(path, sizeof path, file);
	ini->n = 0;
	snprintf(ini->key[ini->n], INI_KEY, "%s", "");
	snprintf(ini->val[ini->n], INI_VAL, "# load of the %s stand-in (stubs/programs), read by the CPU stand-in", name);
	ini->n++;
	ini_setf(ini, "pid", "%d", (int)getpid());
	ini_setf(ini, "threads", "%d", threads);
	ini_setf(ini, "started_ms", "%lld", started_ms);
	ini_setf(ini, "intensity", "%.2f", intensity);
	if (workers && *workers)
	{
		ini_setf(ini, "workers", "%s", workers);
	}
	ini_save(ini, path);
	free(ini);
}

/* Removes the load file when it is still this process's (a newer start may have replaced it). */
static inline void cpu_load_release(const char *name)
{
	char path[PATH_MAX], file[64];
	ini_t *ini = (ini_t *)calloc(1, sizeof(ini_t));
	if (!ini)
	{
		return;
	}
	snprintf(file, sizeof file, "cpu_load_%s.ini", name);
	app_path(path, sizeof path, file);
	if (ini_load(ini, path) && (int)ini_num(ini, "pid", -1) == (int)getpid())
	{
		unlink(path);
	}
	free(ini);
}

/* Updates some keys of a state file owned by several writers (gpu_state.ini): read, change, rename. */
static inline void state_update(const char *name, int count, const char *const *keys, const char *const *vals)
{
	char path[PATH_MAX];
	ini_t *ini = (ini_t *)calloc(1, sizeof(ini_t));
	if (!ini)
	{
		return;
	}
	app_path(path, sizeof path, name);
	ini_load(ini, path);
	for (int i = 0; i < count; i++)
	{
		ini_set(ini, keys[i], vals[i]);
	}
	ini_save(ini, path);
	free(ini);
}

#endif
