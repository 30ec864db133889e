/*
 * Stand-in for Windows' kernel32.dll on Linux under Mono: CreateProcess only, with the
 * signature SoftwareUpdateLib's SoftwareUpdate declares. Windows programs run here under
 * Mono, so it starts `mono APPLICATION` as a new process and fills in its process ID. Like
 * CreateProcess, it refuses a file that is no Windows program (no "MZ" header).
 * Built as libkernel32.so beside SoftwareUpdateLib.dll by stubs.targets; Mono reaches it
 * through the dllmap in SoftwareUpdateLib.dll.config.
 */
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

extern char **environ;

/* SoftwareUpdateLib.PROCESS_INFORMATION */
struct ProcessInformation
{
  void *hProcess;
  void *hThread;
  uint32_t dwProcessId;
  uint32_t dwThreadId;
};

int CreateProcess(const char *applicationName, char *commandLine, void *processAttributes, void *threadAttributes,
                  int inheritHandles, uint32_t creationFlags, void *environment, const char *currentDirectory,
                  void *startupInfo, struct ProcessInformation *processInformation)
{
  (void)commandLine;
  (void)processAttributes;
  (void)threadAttributes;
  (void)inheritHandles;
  (void)creationFlags;
  (void)environment;
  (void)currentDirectory;
  (void)startupInfo;

  char header[2] = { 0, 0 };
  FILE *application = applicationName == NULL ? NULL : fopen(applicationName, "rb");
  if (application != NULL)
  {
    fread(header, 1, sizeof header, application);
    fclose(application);
  }

  pid_t pid;
  char *argv[] = { "mono", (char *)applicationName, NULL };
  if (header[0] != 'M' || header[1] != 'Z' || posix_spawnp(&pid, "mono", NULL, NULL, argv, environ) != 0)
  {
    return 0;
  }

  processInformation->hProcess = NULL;
  processInformation->hThread = NULL;
  processInformation->dwProcessId = (uint32_t)pid;
  processInformation->dwThreadId = 0;
  return 1;
}
