/* Stand-in for Windows' mpr.dll (a host these machines lack), loaded by Mono as libmpr.so.
 * WNetAddConnection2W and WNetCancelConnection2W succeed: a network share is a plain path here,
 * reachable without a connection under a user name. */
#include <stdint.h>

unsigned int WNetAddConnection2W(void *resource, const uint16_t *password, const uint16_t *user, unsigned int flags)
{
    (void)resource; (void)password; (void)user; (void)flags;
    return 0; /* NO_ERROR */
}

unsigned int WNetCancelConnection2W(const uint16_t *name, unsigned int flags, int force)
{
    (void)name; (void)flags; (void)force;
    return 0;
}
