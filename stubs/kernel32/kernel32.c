/*
 * Stand-in for the Windows kernel32 function GetSystemFirmwareTable, which Linux lacks.
 * Built by Utilities/Utilities.csproj into libkernel32.so, the library that
 * NativeWrapper.WinAPI's DllImport of "kernel32" loads off Windows.
 * Serves the 'RSMB' provider only: an 8-byte RawSMBIOSData header followed by the raw SMBIOS
 * structure table, read from the file named by SMBIOS_TABLE, else from the one Linux shows.
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define RSMB 0x52534D42u
#define HEADER_SIZE 8

static const char *table_path(void)
{
    const char *path = getenv("SMBIOS_TABLE");
    return path != NULL && path[0] != '\0' ? path : "/sys/firmware/dmi/tables/DMI";
}

unsigned int GetSystemFirmwareTable(unsigned int provider, unsigned int id, unsigned char *buffer, unsigned int size)
{
    (void)id;
    if (provider != RSMB)
    {
        errno = EINVAL;
        return 0;
    }

    FILE *file = fopen(table_path(), "rb");
    if (file == NULL)
    {
        return 0; /* errno was set by fopen */
    }

    unsigned char *table = NULL;
    size_t length = 0, capacity = 0;
    while (!feof(file) && !ferror(file))
    {
        if (length == capacity)
        {
            unsigned char *larger = realloc(table, capacity += 65536);
            if (larger == NULL)
            {
                break;
            }
            table = larger;
        }
        length += fread(table + length, 1, capacity - length, file);
    }
    int failed = ferror(file) || !feof(file);
    fclose(file);
    if (failed || length == 0)
    {
        free(table);
        errno = failed ? EIO : ENODATA;
        return 0;
    }

    unsigned int needed = (unsigned int)(HEADER_SIZE + length);
    if (buffer != NULL && size >= needed)
    {
        /* Used20CallingMethod, SMBIOSMajorVersion, SMBIOSMinorVersion, DmiRevision, Length */
        unsigned char header[HEADER_SIZE] = { 0, 3, 0, 0 };
        unsigned int table_length = (unsigned int)length;
        memcpy(header + 4, &table_length, sizeof(table_length));
        memcpy(buffer, header, HEADER_SIZE);
        memcpy(buffer + HEADER_SIZE, table, length);
    }
    free(table);
    errno = 0;
    return needed;
}
