/* Stand-in for Windows' dwmapi.dll, built off Windows as libdwmapi.so: X has no DWM, so it applies nothing. */
int DwmSetWindowAttribute(void *hwnd, int attr, const void *value, int size) { return 0; }
