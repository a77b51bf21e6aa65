/* Stand-in for Windows' ole32.dll (loaded by Mono as libole32.so): CoCreateInstance only,
 * as Mono calls it (it ignores PreserveSig = false): the interface pointer is the return
 * value, NULL for a class that is not registered here. The one class it knows is the
 * ScanMail scan engine stand-in of scanengine.c. */
#include "com.h"

void *CoCreateInstance(const GUID *clsid, void *outer, uint32_t ctx, const GUID *riid)
{
    (void)outer;
    (void)ctx;
    if (!guid_equal(clsid, &CLSID_hookE12ScanEngine))
        return NULL;
    return ScanEngineCreate(riid);
}
