/*
 * Stand-in for the Windows service control manager's advapi32.dll, for the calls on the device
 * manager service's start path under mono-service. Mono looks for "advapi32.dll" as libadvapi32.so
 * on LD_LIBRARY_PATH. RegisterServiceCtrlHandlerEx keeps the handler and returns a handle;
 * mono-service itself delivers stop (SIGTERM -> OnStop), so nothing calls the handler here.
 * Build: gcc -shared -fPIC -o libadvapi32.so advapi32.c
 */
#include <stddef.h>

typedef int (*handler_t)(int control, int eventType, void *eventData, void *context);

static handler_t handler;

void *RegisterServiceCtrlHandlerEx(const char *serviceName, handler_t callback, void *context)
{
    handler = callback;
    return (void *)&handler;
}
