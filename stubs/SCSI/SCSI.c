/*
 * Stand-in for SCSI.dll, the native library of the TZone "TZ USBDataLogger" (HT66) USB temperature
 * logger, so that the HT66 Diagnosis Tool can run without the device. It is not the maker's library:
 * it holds only the two functions that the program calls, written from its callers.
 *
 * The plugged-in logger is a memory-image text file beside this DLL, named "<vendor> <product>.txt".
 * Each line "AAAAAAAA: BB BB ..." holds a run of bytes from the 8-digit hex address AAAAAAAA on;
 * other lines are skipped. The address's high byte is the memory (00 EEPROM, 01 internal flash,
 * 02 external flash, 03 live data), its low three bytes the offset. Bytes the image lacks read 0xFF.
 *
 * Build (32-bit, as the program runs): i686-w64-mingw32-gcc -shared -o SCSI.dll SCSI.c
 *                                   or: cl /LD SCSI.c (x86 tools)
 */
#include <windows.h>
#include <stdlib.h>
#include <string.h>
#include <wchar.h>

static HMODULE self;

BOOL WINAPI DllMain(HINSTANCE hinst, DWORD reason, LPVOID reserved)
{
    if (reason == DLL_PROCESS_ATTACH) self = hinst;
    return TRUE;
}

/* Opens the image of the logger with this vendor and product; NULL where none is plugged in. */
__declspec(dllexport) HANDLE __cdecl FindDevice(const wchar_t *ven, const wchar_t *product, const wchar_t *ver)
{
    wchar_t path[MAX_PATH];
    wchar_t *name;
    DWORD n = GetModuleFileNameW(self, path, MAX_PATH);
    HANDLE h;

    if (n == 0 || n >= MAX_PATH || !ven || !product) return NULL;
    name = wcsrchr(path, L'\\');
    name = name ? name + 1 : path;
    if ((size_t)(name - path) + wcslen(ven) + wcslen(product) + 6 > MAX_PATH) return NULL;
    wcscpy(name, ven);
    wcscat(name, L" ");
    wcscat(name, product);
    wcscat(name, L".txt");
    h = CreateFileW(path, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, NULL, OPEN_EXISTING,
                    FILE_ATTRIBUTE_NORMAL, NULL);
    return h == INVALID_HANDLE_VALUE ? NULL : h;
}

static int HexValue(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    return -1;
}

/* Fills pData with the nLength bytes from nStartAddr; cmd_id 0xE8 and 0xC7 both read that memory. */
__declspec(dllexport) BOOL __cdecl SendHReadData(HANDLE hDrive, BYTE cmd_id, BYTE *pData, int nLength, int nStartAddr)
{
    DWORD size, got, addr;
    char *text, *line, *next, *p;
    int hi, lo;

    if (!hDrive || hDrive == INVALID_HANDLE_VALUE || nLength < 0) return FALSE;
    size = GetFileSize(hDrive, NULL);
    if (size == INVALID_FILE_SIZE || SetFilePointer(hDrive, 0, NULL, FILE_BEGIN) == INVALID_SET_FILE_POINTER) return FALSE;
    text = malloc(size + 1);
    if (!text) return FALSE;
    if (!ReadFile(hDrive, text, size, &got, NULL) || got != size)
    {
        free(text);
        return FALSE;
    }
    text[size] = '\0';

    memset(pData, 0xFF, nLength);
    for (line = text; line; line = next)
    {
        next = strchr(line, '\n');
        if (next) *next++ = '\0';
        addr = strtoul(line, &p, 16);
        if (p - line != 8 || *p != ':') continue;
        for (p++; ; p += 2, addr++)
        {
            while (*p == ' ' || *p == '\t') p++;
            if ((hi = HexValue(p[0])) < 0 || (lo = HexValue(p[1])) < 0) break;
            if (addr - (DWORD)nStartAddr < (DWORD)nLength) pData[addr - (DWORD)nStartAddr] = (BYTE)(hi << 4 | lo);
        }
    }
    free(text);
    return TRUE;
}
