/*
 * Stands in for the display maker's native UiaccessTools.dll (GPU priority), which cannot be had.
 * Only the function the program calls: it sets the calling process's GPU scheduling priority
 * class through gdi32's D3DKMTSetProcessSchedulingPriorityClass. Built with mingw-w64 by the
 * program's build (src/DepthTransformer.csproj) beside DepthTransformer.exe.
 */
#include <windows.h>

/* D3DKMT_SCHEDULINGPRIORITYCLASS (d3dkmthk.h), which the mingw-w64 headers do not declare. */
#define D3DKMT_SCHEDULINGPRIORITYCLASS_NORMAL 2
#define D3DKMT_SCHEDULINGPRIORITYCLASS_HIGH 4

typedef LONG (APIENTRY *SetProcessSchedulingPriorityClassProc)(HANDLE process, int priorityClass);

/* 1 raises the GPU scheduling priority class of the calling process to high, 0 sets it to normal.
 * TRUE only when Windows accepts it (STATUS_SUCCESS). */
__declspec(dllexport) BOOL __cdecl YLSetCurrentProcessGPUPriority(int priority)
{
    HMODULE gdi32 = LoadLibraryW(L"gdi32.dll");
    if (gdi32 == NULL)
        return FALSE;

    SetProcessSchedulingPriorityClassProc setPriorityClass = (SetProcessSchedulingPriorityClassProc)
        GetProcAddress(gdi32, "D3DKMTSetProcessSchedulingPriorityClass");
    LONG status = setPriorityClass == NULL ? -1 : setPriorityClass(GetCurrentProcess(),
        priority ? D3DKMT_SCHEDULINGPRIORITYCLASS_HIGH : D3DKMT_SCHEDULINGPRIORITYCLASS_NORMAL);

    FreeLibrary(gdi32);
    return status == 0;
}
