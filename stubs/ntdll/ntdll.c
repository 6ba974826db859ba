/*
 * Stand-in for the two ntdll.dll calls the program makes to purge the Windows standby list
 * (SystemPrivileges.ClearStandbyList in src/MainForm.Gpu.cs), built as libntdll.so beside
 * CoreTuning.exe. RtlAdjustPrivilege grants the privilege; NtSetSystemInformation with
 * SystemMemoryListInformation / MemoryPurgeStandbyList records the purge as a line
 * "<unix time> purge" in standby_purges.log beside the library and purges nothing on this machine.
 * Other requests get STATUS_INVALID_INFO_CLASS, a purge without the privilege
 * STATUS_PRIVILEGE_NOT_HELD, as on Windows.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

#define STATUS_SUCCESS 0
#define STATUS_INFO_LENGTH_MISMATCH ((int)0xC0000004)
#define STATUS_INVALID_INFO_CLASS ((int)0xC0000003)
#define STATUS_PRIVILEGE_NOT_HELD ((int)0xC0000061)
#define SE_PROF_SINGLE_PROCESS_PRIVILEGE 13
#define SYSTEM_MEMORY_LIST_INFORMATION 80
#define MEMORY_PURGE_STANDBY_LIST 4

static int profile_privilege;

int RtlAdjustPrivilege(int privilege, int enable, int currentThread, int *wasEnabled)
{
	(void)currentThread;
	if (wasEnabled != NULL)
	{
		*wasEnabled = privilege == SE_PROF_SINGLE_PROCESS_PRIVILEGE ? profile_privilege : 0;
	}
	if (privilege == SE_PROF_SINGLE_PROCESS_PRIVILEGE)
	{
		profile_privilege = enable != 0;
	}
	return STATUS_SUCCESS;
}

int NtSetSystemInformation(int infoClass, void *info, unsigned int length)
{
	Dl_info self;
	char path[1200];
	FILE *log;
	if (infoClass != SYSTEM_MEMORY_LIST_INFORMATION)
	{
		return STATUS_INVALID_INFO_CLASS;
	}
	if (info == NULL || length != sizeof(int))
	{
		return STATUS_INFO_LENGTH_MISMATCH;
	}
	if (*(int *)info != MEMORY_PURGE_STANDBY_LIST)
	{
		return STATUS_INVALID_INFO_CLASS;
	}
	if (!profile_privilege)
	{
		return STATUS_PRIVILEGE_NOT_HELD;
	}
	strcpy(path, "standby_purges.log");
	if (dladdr((void *)&NtSetSystemInformation, &self) && self.dli_fname != NULL && strrchr(self.dli_fname, '/') != NULL)
	{
		snprintf(path, sizeof(path), "%.*s/standby_purges.log", (int)(strrchr(self.dli_fname, '/') - self.dli_fname), self.dli_fname);
	}
	log = fopen(path, "a");
	if (log == NULL)
	{
		return STATUS_PRIVILEGE_NOT_HELD;
	}
	fprintf(log, "%ld purge\n", (long)time(NULL));
	fclose(log);
	return STATUS_SUCCESS;
}
