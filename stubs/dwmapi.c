/* Stand-in for Windows' dwmapi.dll (the desktop window manager), which Mono lacks.
   No composition here: the call fails, so KyForm keeps Form.Bounds. */
int DwmGetWindowAttribute(void *hwnd, int attribute, void *rect, int size)
{
    return 0x80263001; /* DWM_E_COMPOSITIONDISABLED */
}
