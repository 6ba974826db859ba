/*
 * amdvbflash_installer.c -- STAND-IN for AMDVBFlashDriverInstaller.exe (AMD VBIOS flash tool,
 * amdvbflash / ATIFlash, techpowerup.com), the tool that installs or removes the AMDVBFlash kernel
 * driver. The program runs "<exe dir>\amdvbflash\AMDVBFlashDriverInstaller.exe -u" elevated and
 * hidden (UninstallFlashDriverAsync) and kills it if it still runs after 3 s.
 *
 * Inputs:  -u = uninstall the driver; -i or no argument = install it.
 *          <exe dir>/amdvbflash_driver.ini: installed=1|0 (no file: the driver is installed, as it
 *          is once amdvbflash has been run on the machine).
 * Outputs: amdvbflash_driver.ini with the new state (installed, changed_ms, by=<pid>), a message on
 *          stdout; exit code 0. Stopping and deleting the driver service takes about a second.
 */
#include "standin.h"

int main(int argc, char **argv)
{
	char path[PATH_MAX];
	app_path(path, sizeof path, "amdvbflash_driver.ini");
	static ini_t state;
	int had = ini_load(&state, path);
	int installed = had ? (int)ini_num(&state, "installed", 1) != 0 : 1;
	int uninstall = arg_flag(argc, argv, "-u") || arg_flag(argc, argv, "/u");

	if (uninstall)
	{
		if (!installed)
		{
			printf("AMDVBFlash driver is not installed.\n");
			return 0;
		}
		printf("Stopping AMDVBFlash driver service...\n");
		fflush(stdout);
		sleep_ms(800);
		printf("Removing AMDVBFlash driver...\n");
		fflush(stdout);
		sleep_ms(200);
	}
	else
	{
		if (installed && had)
		{
			printf("AMDVBFlash driver is already installed.\n");
			return 0;
		}
		printf("Installing AMDVBFlash driver...\n");
		fflush(stdout);
		sleep_ms(1000);
	}
	state.n = 0;
	snprintf(state.val[0], INI_VAL, "# AMDVBFlash driver state (stand-in, stubs/programs/amdvbflash_installer.c)");
	state.key[0][0] = 0;
	state.n = 1;
	ini_setf(&state, "installed", "%d", uninstall ? 0 : 1);
	ini_setf(&state, "changed_ms", "%lld", now_ms());
	ini_setf(&state, "by", "%d", (int)getpid());
	if (!ini_save(&state, path))
	{
		fprintf(stderr, "AMDVBFlashDriverInstaller: cannot write %s\n", path);
		return 1;
	}
	printf(uninstall ? "AMDVBFlash driver uninstalled successfully.\n" : "AMDVBFlash driver installed successfully.\n");
	return 0;
}
