/* Stand-in for the four kernel32 functions that Festplattenwarner's NativeMethods declares, for Mono on
   Linux, which has no kernel32: the console calls of the command-line modes and QueryDosDevice. */
#include <fcntl.h>
#include <stdint.h>

/* STD_INPUT_HANDLE (-10), STD_OUTPUT_HANDLE (-11), STD_ERROR_HANDLE (-12) are the descriptors 0, 1, 2.
   An open stream gets a handle that is neither NULL nor INVALID_HANDLE_VALUE (its descriptor + 1). */
intptr_t GetStdHandle(int std_handle)
{
    int fd = -10 - std_handle;
    if (fd < 0 || fd > 2 || fcntl(fd, F_GETFD) == -1)
        return -1;
    return fd + 1;
}

/* The process already has its terminal: attaching to it or making one always succeeds. */
int AttachConsole(int process_id)
{
    (void)process_id;
    return 1;
}

int AllocConsole(void)
{
    return 1;
}

/* This host has no DOS device names: nothing is found, so drives are classified by their type. */
unsigned int QueryDosDevice(const char *device_name, char *target_path, int max)
{
    (void)device_name;
    (void)target_path;
    (void)max;
    return 0;
}
