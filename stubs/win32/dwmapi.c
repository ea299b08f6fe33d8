/* Stand-in for dwmapi.dll (the Desktop Window Manager): there is no DWM here, so
 * window attributes such as the title bar colour are accepted and ignored. */
#include <stdint.h>

int32_t DwmSetWindowAttribute(void *hwnd, uint32_t attr, const void *value, uint32_t size) { return 0; /* S_OK */ }
