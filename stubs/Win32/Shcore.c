/*
 * Stand-in for the Windows Shcore.dll, built as Shcore.dll.so: GetDpiForMonitor as the
 * Quavimex app P/Invokes it (HudWindowPresenter). Every monitor reports 96 x 96 DPI
 * (scale 1.0), matching GetDpiForWindow in the user32 stand-in.
 */
#include "standin.h"

#define S_OK          ((int32_t)0)
#define E_INVALIDARG  ((int32_t)0x80070057)
#define MDT_EFFECTIVE_DPI 0
#define MDT_RAW_DPI       2

/* [DllImport("Shcore.dll")] int GetDpiForMonitor(nint hmonitor, MonitorDpiType dpiType, out uint dpiX, out uint dpiY) */
STANDIN_EXPORT int32_t GetDpiForMonitor(void *hmonitor, int32_t dpiType, uint32_t *dpiX, uint32_t *dpiY)
{
    (void)hmonitor;
    if (!dpiX || !dpiY || dpiType < MDT_EFFECTIVE_DPI || dpiType > MDT_RAW_DPI)
        return E_INVALIDARG;
    *dpiX = 96;
    *dpiY = 96;
    return S_OK;
}
