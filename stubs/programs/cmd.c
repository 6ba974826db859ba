/*
 * cmd.c -- STAND-IN for the Windows command interpreter cmd.exe, which the program runs as
 * Process.Start("cmd", "/c shutdown -s -f -t 15") to switch the PC off after a diagnostic run.
 * Built as <exe dir>/system32/cmd (that folder goes on PATH in the README start command).
 *
 * Inputs:  "/c <command>" (or /k). The one command stood in for is shutdown with its Windows
 *          switches: -s (/s) power off, -r restart, -a abort, -f force, -t <seconds> delay.
 * Outputs: one line per request appended to <exe dir>/shutdown_requests.txt:
 *          "<local time> shutdown -s -f -t 15 => power off, forced, in 15 s"; NOTHING IS SHUT DOWN.
 *          Any other command: "'x' is not recognized ..." on stderr, exit code 1 (what cmd gives
 *          for a command it cannot find).
 */
#include "standin.h"

int main(int argc, char **argv)
{
	int first = 1;
	while (first < argc && (strcasecmp(argv[first], "/c") == 0 || strcasecmp(argv[first], "/k") == 0 || strcasecmp(argv[first], "/d") == 0 || strcasecmp(argv[first], "/q") == 0))
	{
		first++;
	}
	if (first >= argc)
	{
		printf("Microsoft Windows command interpreter (stand-in)\n");
		return 0;
	}
	if (strcasecmp(argv[first], "shutdown") != 0 && strcasecmp(argv[first], "shutdown.exe") != 0)
	{
		fprintf(stderr, "'%s' is not recognized as an internal or external command,\noperable program or batch file.\n", argv[first]);
		return 1;
	}

	const char *action = NULL;
	int force = 0;
	int delay = 30; /* shutdown's default delay */
	char command[1024] = "shutdown";
	for (int i = first + 1; i < argc; i++)
	{
		size_t used = strlen(command);
		snprintf(command + used, sizeof command - used, " %s", argv[i]);
		const char *a = argv[i];
		if ((a[0] == '-' || a[0] == '/') && a[1] && !a[2])
		{
			switch (a[1] | 0x20)
			{
			case 's':
				action = "power off";
				break;
			case 'r':
				action = "restart";
				break;
			case 'a':
				action = "abort a pending shutdown";
				break;
			case 'l':
				action = "log off";
				break;
			case 'f':
				force = 1;
				break;
			case 't':
				if (i + 1 < argc)
				{
					delay = atoi(argv[i + 1]);
					used = strlen(command);
					snprintf(command + used, sizeof command - used, " %s", argv[i + 1]);
					i++;
				}
				break;
			default:
				break;
			}
		}
	}
	if (!action)
	{
		fprintf(stderr, "shutdown: no action given (-s, -r, -a or -l)\n");
		return 1;
	}

	char path[PATH_MAX], stamp[32];
	app_path(path, sizeof path, "shutdown_requests.txt");
	local_stamp(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S");
	FILE *f = fopen(path, "a");
	if (!f)
	{
		fprintf(stderr, "cmd stand-in: cannot write %s\n", path);
		return 1;
	}
	fprintf(f, "%s %s => %s%s, in %d s (recorded by the stand-in; nothing was shut down)\n", stamp, command, action, force ? ", forced" : "", delay);
	fclose(f);
	return 0;
}
