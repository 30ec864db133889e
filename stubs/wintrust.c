/*
 * Stand-in for Windows' wintrust.dll on Linux under Mono: WinVerifyTrust only, as
 * SoftwareUpdateLib's NativeMethods calls it. It checks the file's Authenticode signature
 * for real with osslsigncode (Debian's package), trusting the machine's CA bundle, or the
 * PEM file named by SSL_CERT_FILE where that is set.
 * Built as libwintrust.so beside SoftwareUpdateLib.dll by stubs.targets.
 */
#include <fcntl.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>

#define WINTRUST_SUCCESS 0x00000000u
#define WINTRUST_SUBJECT_NOT_TRUSTED 0x800B0004u

extern char **environ;

/* SoftwareUpdateLib.TrustVerification.WinVerifyTrustFileInfo */
struct WinVerifyTrustFileInfo
{
  uint32_t StructSize;
  const char *FilePath; /* Marshal.StringToCoTaskMemAuto: UTF-8 under Mono on Linux */
  void *FileHandle;
  void *SubjectType;
};

/* SoftwareUpdateLib.TrustVerification.WinVerifyTrustData */
struct WinVerifyTrustData
{
  uint32_t StructSize;
  void *PolicyCallbackData;
  void *SubjInterfacePkg;
  uint32_t UserInterfaceChoice;
  uint32_t RevocationChecks;
  uint32_t UnionChoice;
  struct WinVerifyTrustFileInfo *UnionPointer;
  uint32_t StateAction;
  void *StateData;
  const char *UrlReference;
  uint32_t ProviderFlags;
  uint32_t UserInterfaceContext;
};

uint32_t WinVerifyTrust(void *hwnd, const void *actionId, struct WinVerifyTrustData *data)
{
  (void)hwnd;
  (void)actionId;
  if (data == NULL || data->UnionPointer == NULL || data->UnionPointer->FilePath == NULL)
  {
    return WINTRUST_SUBJECT_NOT_TRUSTED;
  }

  const char *caFile = getenv("SSL_CERT_FILE");
  char *argv[] = { "osslsigncode", "verify", "-in", (char *)data->UnionPointer->FilePath,
                   caFile != NULL ? "-CAfile" : NULL, (char *)caFile, NULL };

  posix_spawn_file_actions_t actions;
  posix_spawn_file_actions_init(&actions);
  posix_spawn_file_actions_addopen(&actions, 1, "/dev/null", O_WRONLY, 0);
  posix_spawn_file_actions_addopen(&actions, 2, "/dev/null", O_WRONLY, 0);

  pid_t pid;
  int status = 0;
  int spawned = posix_spawnp(&pid, "osslsigncode", &actions, NULL, argv, environ);
  posix_spawn_file_actions_destroy(&actions);

  if (spawned != 0 || waitpid(pid, &status, 0) != pid || !WIFEXITED(status) || WEXITSTATUS(status) != 0)
  {
    return WINTRUST_SUBJECT_NOT_TRUSTED;
  }

  return WINTRUST_SUCCESS;
}
