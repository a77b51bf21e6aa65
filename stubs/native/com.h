/* Stand-in support for the C stand-ins of Windows' COM (stubs/native): the few COM types
 * and helpers that ole32.c and scanengine.c share. Not Windows' own header. */
#ifndef STUBS_NATIVE_COM_H
#define STUBS_NATIVE_COM_H

#include <stdint.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

#define S_OK          ((HRESULT)0)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL        ((HRESULT)0x80004005)
#define SUCCEEDED(hr) ((HRESULT)(hr) >= 0)

/* The n-th slot of a COM object's vtable. */
#define VTBL_SLOT(obj, n) ((*(void ***)(obj))[n])

static inline int guid_equal(const GUID *a, const GUID *b)
{
    return memcmp(a, b, sizeof(GUID)) == 0;
}

static const GUID IID_IUnknown =
    { 0x00000000, 0x0000, 0x0000, { 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 } };

/* The scan engine's class, as the agent names it (hookE12SmtpReceiveAgentFactory). */
static const GUID CLSID_hookE12ScanEngine =
    { 0xFCD70958, 0x048E, 0x4872, { 0xBD, 0x5C, 0xB0, 0xC3, 0x01, 0xF9, 0x00, 0xBA } };

void *ScanEngineCreate(const GUID *riid);

#endif
