/* Stand-in for the device notification calls of Windows' user32.dll, built by Stubs.csproj into libuser32.dll.so,
   where Mono looks for DllImport("user32.dll"). It keeps the windows registered for device notifications;
   the stand-in USB device (UsbDevice.cs) reads them with registered_windows() to send them WM_DEVICECHANGE. */
#include <stdint.h>

#define MAX_REGISTRATIONS 256

/* The window of each registration; the handle given out is its index + 1 */
static void *registered[MAX_REGISTRATIONS];

void *RegisterDeviceNotificationW(void *window, void *filter, unsigned flags)
{
    for (intptr_t i = 0; i < MAX_REGISTRATIONS; i++)
        if (!registered[i])
        {
            registered[i] = window;
            return (void *)(i + 1);
        }
    return 0;
}

int UnregisterDeviceNotification(void *handle)
{
    intptr_t i = (intptr_t)handle - 1;
    if (i < 0 || i >= MAX_REGISTRATIONS || !registered[i])
        return 0;
    registered[i] = 0;
    return 1;
}

int registered_windows(void **windows, int max)
{
    int count = 0;
    for (int i = 0; i < MAX_REGISTRATIONS && count < max; i++)
        if (registered[i])
            windows[count++] = registered[i];
    return count;
}
