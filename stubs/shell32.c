/* Stand-in for two Win32 calls that Mono lacks, built as libshell32.so and loaded with
   LD_PRELOAD (kernel32.dll maps to the Mono runtime, where the preloaded symbol is found) and
   LD_LIBRARY_PATH (shell32.dll is looked up as libshell32.so). */
#include <fcntl.h>
#include <stdint.h>

/* kernel32 SetHandleInformation: HANDLE_FLAG_INHERIT (1) maps to FD_CLOEXEC on the socket's
   file descriptor. Returns 0 (FALSE) on a bad handle. */
int SetHandleInformation(intptr_t handle, uint32_t mask, uint32_t flags) {
    int fd = (int)handle, current = fcntl(fd, F_GETFD);
    if (current < 0) return 0;
    if (mask & 1) current = (flags & 1) ? current & ~FD_CLOEXEC : current | FD_CLOEXEC;
    return fcntl(fd, F_SETFD, current) == 0;
}

/* shell32 SHChangeNotify: there is no shell to notify here. */
void SHChangeNotify(int eventId, uint32_t flags, const void *path, void *unused) {}
