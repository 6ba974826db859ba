/*
 * Stand-in for AMD's display library atiadlxx.dll (ADL SDK), built as libatiadlxx.so beside
 * CoreTuning.exe (Mono maps DllImport("atiadlxx.dll") to it). It serves the imports of
 * src/AdlNative.cs for the simulated cards described in gpu.ini (beside the .so). The PM-log
 * readings (ADL_PMLOG ids: 1 GFX clock, 2 memory clock, 8 edge temperature, 15 fan %, 19 GFX
 * activity, 21 GFX voltage, 23 ASIC power, 27 hotspot) follow the load a program reports in
 * gpu_state.ini and the PowerPlay values the driver stand-in (stubs/GpuDriver) applied there.
 * The structures follow the ADL SDK layouts (adl_structures.h).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <math.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/time.h>
#include <sys/types.h>
#include "gpu_curve.h"

#define ADL_OK 0
#define ADL_ERR -1
#define ADL_ERR_NOT_INIT -2
#define ADL_ERR_INVALID_PARAM -3
#define ADL_ERR_INVALID_ADL_IDX -5
#define ADL_MAX_PATH 256
#define PMLOG_MAX 256
#define MAX_GPUS 6
#define MAX_ADAPTERS 32

typedef void *(*ADL_MAIN_MALLOC_CALLBACK)(int);

typedef struct AdapterInfo
{
	int iSize;
	int iAdapterIndex;
	char strUDID[ADL_MAX_PATH];
	int iBusNumber;
	int iDeviceNumber;
	int iFunctionNumber;
	int iVendorID;
	char strAdapterName[ADL_MAX_PATH];
	char strDisplayName[ADL_MAX_PATH];
	int iPresent;
	int iExist;
	char strDriverPath[ADL_MAX_PATH];
	char strDriverPathExt[ADL_MAX_PATH];
	char strPNPString[ADL_MAX_PATH];
	int iOSDisplayIndex;
} AdapterInfo;

typedef struct ADLVersionsInfo
{
	char strDriverVer[ADL_MAX_PATH];
	char strCatalystVersion[ADL_MAX_PATH];
	char strCatalystWebLink[ADL_MAX_PATH];
} ADLVersionsInfo;

typedef struct ADLSingleSensorData
{
	int supported;
	int value;
} ADLSingleSensorData;

typedef struct ADLPMLogDataOutput
{
	int size;
	ADLSingleSensorData sensors[PMLOG_MAX];
} ADLPMLogDataOutput;

/* ---- key=value files beside the library ---- */

static char folder[1024];
static int initialized;
static int context_token;

static void find_folder(void)
{
	Dl_info info;
	if (folder[0] != 0)
	{
		return;
	}
	if (dladdr((void *)&find_folder, &info) && info.dli_fname != NULL)
	{
		const char *slash = strrchr(info.dli_fname, '/');
		size_t length = slash ? (size_t)(slash - info.dli_fname) : 0;
		if (length >= sizeof(folder))
		{
			length = sizeof(folder) - 1;
		}
		memcpy(folder, info.dli_fname, length);
		folder[length] = 0;
	}
	if (folder[0] == 0)
	{
		strcpy(folder, ".");
	}
}

typedef struct IniFile
{
	char *text;
} IniFile;

static void ini_load(IniFile *ini, const char *name)
{
	char path[1200];
	FILE *file;
	long size;
	ini->text = NULL;
	find_folder();
	snprintf(path, sizeof(path), "%s/%s", folder, name);
	file = fopen(path, "rb");
	if (file == NULL)
	{
		return;
	}
	fseek(file, 0, SEEK_END);
	size = ftell(file);
	fseek(file, 0, SEEK_SET);
	ini->text = (char *)calloc((size_t)size + 2, 1);
	if (ini->text != NULL && size > 0 && fread(ini->text, 1, (size_t)size, file) != (size_t)size)
	{
		ini->text[0] = 0;
	}
	fclose(file);
}

static void ini_free(IniFile *ini)
{
	free(ini->text);
	ini->text = NULL;
}

/* Copies the value of key (the last line that sets it wins) into out; 0 when missing. */
static int ini_get(const IniFile *ini, const char *key, char *out, size_t outSize)
{
	const char *line;
	size_t keyLength = strlen(key);
	int found = 0;
	if (ini->text == NULL)
	{
		return 0;
	}
	for (line = ini->text; line != NULL && *line != 0; )
	{
		const char *end = strchr(line, '\n');
		size_t lineLength = end ? (size_t)(end - line) : strlen(line);
		while (lineLength > 0 && (*line == ' ' || *line == '\t'))
		{
			line++;
			lineLength--;
		}
		if (lineLength > keyLength && strncmp(line, key, keyLength) == 0 && line[keyLength] == '=')
		{
			size_t valueLength = lineLength - keyLength - 1;
			const char *value = line + keyLength + 1;
			while (valueLength > 0 && (value[valueLength - 1] == '\r' || value[valueLength - 1] == ' ' || value[valueLength - 1] == '\t'))
			{
				valueLength--;
			}
			if (valueLength >= outSize)
			{
				valueLength = outSize - 1;
			}
			memcpy(out, value, valueLength);
			out[valueLength] = 0;
			found = 1;
		}
		line = end ? end + 1 : NULL;
	}
	return found;
}

static double ini_number(const IniFile *ini, const char *key, double fallback)
{
	char value[64];
	return ini_get(ini, key, value, sizeof(value)) ? atof(value) : fallback;
}

static double gpu_number(const IniFile *ini, int gpu, const char *key, double fallback)
{
	char name[128];
	snprintf(name, sizeof(name), "gpu%d.%s", gpu, key);
	return ini_number(ini, name, fallback);
}

/* An applied value from gpu_state.ini, else the VBIOS value from gpu.ini. */
static double applied(const IniFile *state, const IniFile *config, int gpu, const char *key, double fallback)
{
	return gpu_number(state, gpu, key, gpu_number(config, gpu, key, fallback));
}

static long long now_ms(void)
{
	struct timeval tv;
	gettimeofday(&tv, NULL);
	return (long long)tv.tv_sec * 1000LL + tv.tv_usec / 1000;
}

/* ---- adapters ---- */

static int gpu_count(const IniFile *config)
{
	int count = (int)ini_number(config, "gpu_count", 0);
	return count < 0 ? 0 : (count > MAX_GPUS ? MAX_GPUS : count);
}

static int outputs_of(const IniFile *config, int gpu)
{
	int outputs = (int)gpu_number(config, gpu, "outputs", 1);
	return outputs < 1 ? 1 : outputs;
}

static int adapter_count(const IniFile *config)
{
	int total = 0;
	int gpu;
	for (gpu = 0; gpu < gpu_count(config); gpu++)
	{
		total += outputs_of(config, gpu);
	}
	return total > MAX_ADAPTERS ? MAX_ADAPTERS : total;
}

/* The GPU an adapter index belongs to, or -1. */
static int gpu_of_adapter(const IniFile *config, int adapter)
{
	int gpu;
	int first = 0;
	if (adapter < 0)
	{
		return -1;
	}
	for (gpu = 0; gpu < gpu_count(config); gpu++)
	{
		int outputs = outputs_of(config, gpu);
		if (adapter < first + outputs)
		{
			return gpu;
		}
		first += outputs;
	}
	return -1;
}

static int driver_active(const IniFile *state, int gpu)
{
	char key[64];
	char value[64];
	snprintf(key, sizeof(key), "gpu%d.driver", gpu);
	if (ini_get(state, key, value, sizeof(value)) && strcmp(value, "stopped") == 0)
	{
		return 0;
	}
	/* After a driver reset (TDR) the adapter is gone for two seconds. */
	if (now_ms() - (long long)gpu_number(state, gpu, "driver_reset_ms", 0) < 2000)
	{
		return 0;
	}
	return now_ms() >= (long long)gpu_number(state, gpu, "ready_at", 0);
}

static void fill_adapter(const IniFile *config, int adapter, AdapterInfo *info)
{
	int gpu = gpu_of_adapter(config, adapter);
	char name[ADL_MAX_PATH];
	char key[64];
	char deviceId[32];
	int first = 0;
	int g;
	for (g = 0; g < gpu; g++)
	{
		first += outputs_of(config, g);
	}
	snprintf(key, sizeof(key), "gpu%d.name", gpu);
	if (!ini_get(config, key, name, sizeof(name)))
	{
		strcpy(name, "AMD Radeon Graphics");
	}
	snprintf(key, sizeof(key), "gpu%d.device_id", gpu);
	if (!ini_get(config, key, deviceId, sizeof(deviceId)))
	{
		strcpy(deviceId, "73BF");
	}
	memset(info, 0, sizeof(*info));
	info->iSize = (int)sizeof(AdapterInfo);
	info->iAdapterIndex = adapter;
	snprintf(info->strUDID, ADL_MAX_PATH, "PCI_VEN_1002&DEV_%s&SUBSYS_0E3A1002&REV_C1_4&%04X&0&00%02d", deviceId, (unsigned)(gpu + 1) * 0x1d3, adapter - first);
	info->iBusNumber = (int)gpu_number(config, gpu, "bus", 3 + gpu);
	info->iDeviceNumber = 0;
	info->iFunctionNumber = 0;
	info->iVendorID = 0x1002;
	snprintf(info->strAdapterName, ADL_MAX_PATH, "%s", name);
	snprintf(info->strDisplayName, ADL_MAX_PATH, "\\\\.\\DISPLAY%d", adapter + 1);
	info->iPresent = 1;
	info->iExist = 1;
	snprintf(info->strDriverPath, ADL_MAX_PATH, "\\Registry\\Machine\\System\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}\\%04d", gpu);
	snprintf(info->strDriverPathExt, ADL_MAX_PATH, "%s", info->strDriverPath);
	snprintf(info->strPNPString, ADL_MAX_PATH, "PCI\\VEN_1002&DEV_%s&SUBSYS_0E3A1002&REV_C1", deviceId);
	info->iOSDisplayIndex = adapter;
}

/* ---- the card model ---- */

typedef struct Readings
{
	double gfxClock;
	double memClock;
	double activity;
	double voltage;
	double power;
	double edge;
	double fan;
} Readings;

static double last_edge[MAX_GPUS];
static long long last_time[MAX_GPUS];

static int load_of(const IniFile *state, int gpu)
{
	double load = ini_number(state, "load", 0);
	int pid = (int)ini_number(state, "load_pid", 0);
	if ((int)ini_number(state, "load_gpu", 0) != gpu || load <= 0)
	{
		return 0;
	}
	/* The load counts only while the program that reported it is running. */
	if (pid > 0 && kill((pid_t)pid, 0) != 0 && errno != EPERM)
	{
		return 0;
	}
	return load > 100 ? 100 : (int)load;
}

static void simulate(const IniFile *config, const IniFile *state, int gpu, Readings *out)
{
	double load = load_of(state, gpu);
	double ambient = gpu_number(config, gpu, "ambient", 28);
	double thermalRes = gpu_number(config, gpu, "thermal_res", 0.17);
	double tau = gpu_number(config, gpu, "thermal_tau", 4);
	double fanMax = applied(state, config, gpu, "fan_max", 100);
	gpu_curve_t c;
	c.curve_freq = applied(state, config, gpu, "curve_freq", 2360);
	c.mhz_per_mv = gpu_number(config, gpu, "curve_mhz_per_mv", 2.0);
	c.curve_offset = gpu_number(state, gpu, "curve_offset", 0);
	c.vid_min = applied(state, config, gpu, "vid_min", 700);
	c.vid_max = applied(state, config, gpu, "vid_max", 1150);
	c.default_vid = gpu_number(config, gpu, "vid_max", c.vid_max);
	c.clock_min = applied(state, config, gpu, "gfx_clock_min", 500);
	c.clock_max = applied(state, config, gpu, "gfx_clock_max", 2800);
	c.idle_power = gpu_number(config, gpu, "idle_power", 30);
	c.load_power = gpu_number(config, gpu, "load_power", 250);
	c.power_limit = applied(state, config, gpu, "power_limit", 255) * (100.0 + gpu_number(state, gpu, "power_offset", 0)) / 100.0;
	/* load_intensity: the power per MHz of the running scene relative to gpu.ini's load_power. */
	double intensity = ini_number(state, "load_intensity", 1.0);
	double freq = held_clock(&c, intensity);
	double volt = curve_mv(&c, freq);
	double fullPower = board_power(&c, freq, intensity);
	double target;
	long long now = now_ms();
	if (load > 0)
	{
		out->gfxClock = c.clock_min + (freq - c.clock_min) * (load >= 50 ? 1.0 : load / 50.0);
		out->memClock = applied(state, config, gpu, "mem_clock", 2000);
		out->voltage = c.vid_min + (volt - c.vid_min) * (load >= 50 ? 1.0 : load / 50.0);
	}
	else
	{
		out->gfxClock = c.clock_min;
		out->memClock = 96;
		out->voltage = c.vid_min;
	}
	out->activity = load;
	out->power = c.idle_power + (fullPower - c.idle_power) * load / 100.0;
	/* The edge temperature moves towards its steady value with the time constant tau. */
	target = ambient + out->power * thermalRes;
	if (last_time[gpu] == 0)
	{
		last_edge[gpu] = target;
	}
	else if (tau > 0)
	{
		double dt = (now - last_time[gpu]) / 1000.0;
		last_edge[gpu] = target + (last_edge[gpu] - target) * exp(-dt / tau);
	}
	else
	{
		last_edge[gpu] = target;
	}
	last_time[gpu] = now;
	out->edge = last_edge[gpu];
	out->fan = (out->edge - 40) * 2;
	if (out->fan < 20)
	{
		out->fan = 20;
	}
	if (out->fan > fanMax)
	{
		out->fan = fanMax;
	}
}

/* ---- ADL entry points ---- */

int ADL_Main_Control_Create(ADL_MAIN_MALLOC_CALLBACK callback, int enumConnectedAdapters)
{
	(void)callback;
	(void)enumConnectedAdapters;
	find_folder();
	initialized = 1;
	return ADL_OK;
}

int ADL_Main_Control_Destroy(void)
{
	initialized = 0;
	return ADL_OK;
}

int ADL2_Main_Control_Create(ADL_MAIN_MALLOC_CALLBACK callback, int enumConnectedAdapters, void **context)
{
	if (context == NULL)
	{
		return ADL_ERR_INVALID_PARAM;
	}
	ADL_Main_Control_Create(callback, enumConnectedAdapters);
	*context = &context_token;
	return ADL_OK;
}

int ADL2_Main_Control_Destroy(void *context)
{
	return context == &context_token ? ADL_OK : ADL_ERR_INVALID_PARAM;
}

int ADL_Adapter_NumberOfAdapters_Get(int *count)
{
	IniFile config;
	if (count == NULL)
	{
		return ADL_ERR_INVALID_PARAM;
	}
	ini_load(&config, "gpu.ini");
	*count = adapter_count(&config);
	ini_free(&config);
	return ADL_OK;
}

int ADL_Adapter_AdapterInfo_Get(AdapterInfo *info, int inputSize)
{
	IniFile config;
	int adapter;
	int count;
	if (info == NULL || inputSize < (int)sizeof(AdapterInfo))
	{
		return ADL_ERR_INVALID_PARAM;
	}
	ini_load(&config, "gpu.ini");
	count = adapter_count(&config);
	for (adapter = 0; adapter < count && (adapter + 1) * (int)sizeof(AdapterInfo) <= inputSize; adapter++)
	{
		fill_adapter(&config, adapter, &info[adapter]);
	}
	ini_free(&config);
	return ADL_OK;
}

static int adapter_id(int adapter, int *id)
{
	IniFile config;
	int gpu;
	if (id == NULL)
	{
		return ADL_ERR_INVALID_PARAM;
	}
	ini_load(&config, "gpu.ini");
	gpu = gpu_of_adapter(&config, adapter);
	/* All outputs of one GPU share its id, as with the real library. */
	*id = gpu < 0 ? 0 : 0x5a000000 + (int)gpu_number(&config, gpu, "bus", 3 + gpu) * 0x100;
	ini_free(&config);
	return gpu < 0 ? ADL_ERR_INVALID_ADL_IDX : ADL_OK;
}

int ADL_Adapter_ID_Get(int adapter, int *id)
{
	return adapter_id(adapter, id);
}

int ADL_Display_AdapterID_Get(int adapter, int *id)
{
	return adapter_id(adapter, id);
}

int ADL_Adapter_Active_Get(int adapter, int *status)
{
	IniFile config;
	IniFile state;
	int gpu;
	if (status == NULL)
	{
		return ADL_ERR_INVALID_PARAM;
	}
	ini_load(&config, "gpu.ini");
	ini_load(&state, "gpu_state.ini");
	gpu = gpu_of_adapter(&config, adapter);
	*status = gpu >= 0 && driver_active(&state, gpu) ? 1 : 0;
	ini_free(&config);
	ini_free(&state);
	return gpu < 0 ? ADL_ERR_INVALID_ADL_IDX : ADL_OK;
}

int ADL_Graphics_Versions_Get(ADLVersionsInfo *versions)
{
	if (versions == NULL)
	{
		return ADL_ERR_INVALID_PARAM;
	}
	memset(versions, 0, sizeof(*versions));
	snprintf(versions->strDriverVer, ADL_MAX_PATH, "%s", "31.0.12027.9001");
	snprintf(versions->strCatalystVersion, ADL_MAX_PATH, "%s", "22.11.2");
	snprintf(versions->strCatalystWebLink, ADL_MAX_PATH, "%s", "https://www.amd.com/en/support");
	return ADL_OK;
}

int ADL2_New_QueryPMLogData_Get(void *context, int adapter, ADLPMLogDataOutput *data)
{
	IniFile config;
	IniFile state;
	Readings readings;
	int gpu;
	if (context != &context_token)
	{
		return ADL_ERR_NOT_INIT;
	}
	if (data == NULL)
	{
		return ADL_ERR_INVALID_PARAM;
	}
	ini_load(&config, "gpu.ini");
	ini_load(&state, "gpu_state.ini");
	gpu = gpu_of_adapter(&config, adapter);
	if (gpu < 0 || !driver_active(&state, gpu))
	{
		ini_free(&config);
		ini_free(&state);
		return gpu < 0 ? ADL_ERR_INVALID_ADL_IDX : ADL_ERR;
	}
	simulate(&config, &state, gpu, &readings);
	memset(data, 0, sizeof(*data));
	data->size = (int)sizeof(*data);
#define SENSOR(id, v) do { data->sensors[id].supported = 1; data->sensors[id].value = (int)lround(v); } while (0)
	SENSOR(1, readings.gfxClock);
	SENSOR(2, readings.memClock);
	SENSOR(8, readings.edge);
	SENSOR(15, readings.fan);
	SENSOR(19, readings.activity);
	SENSOR(21, readings.voltage);
	SENSOR(23, readings.power);
	SENSOR(27, readings.edge + readings.power / 12.0);
#undef SENSOR
	ini_free(&config);
	ini_free(&state);
	return ADL_OK;
}

int ADL2_Adapter_FrameMetrics_Caps(void *context, int adapter, int *supported)
{
	(void)adapter;
	if (context != &context_token || supported == NULL)
	{
		return ADL_ERR_INVALID_PARAM;
	}
	*supported = 1;
	return ADL_OK;
}

int ADL2_Adapter_FrameMetrics_Start(void *context, int adapter, int display)
{
	(void)adapter;
	(void)display;
	return context == &context_token ? ADL_OK : ADL_ERR_NOT_INIT;
}

int ADL2_Adapter_FrameMetrics_Stop(void *context, int adapter, int display)
{
	(void)adapter;
	(void)display;
	return context == &context_token ? ADL_OK : ADL_ERR_NOT_INIT;
}

/* Frames per second of the running load: proportional to the GFX clock the card holds. */
int ADL2_Adapter_FrameMetrics_Get(void *context, int adapter, int display, float *fps)
{
	IniFile config;
	IniFile state;
	Readings readings;
	int gpu;
	(void)display;
	if (context != &context_token || fps == NULL)
	{
		return ADL_ERR_INVALID_PARAM;
	}
	ini_load(&config, "gpu.ini");
	ini_load(&state, "gpu_state.ini");
	gpu = gpu_of_adapter(&config, adapter);
	*fps = 0;
	if (gpu >= 0 && driver_active(&state, gpu))
	{
		simulate(&config, &state, gpu, &readings);
		*fps = readings.activity > 0 ? (float)(readings.gfxClock / 20.0) : 0.0f;
	}
	ini_free(&config);
	ini_free(&state);
	return gpu < 0 ? ADL_ERR_INVALID_ADL_IDX : ADL_OK;
}
