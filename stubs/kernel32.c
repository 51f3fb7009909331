/*
 * Stand-in for the USB programmer and its 1645RT3 chip socket, as the program sees them through
 * raw access to sector 7 of a physical drive. Mono loads it as libkernel32.so in place of
 * kernel32 for the five calls that Ralrono.Sector makes. It is not the device's firmware: it
 * answers the command frames that Device1645RT3 sends and keeps the chip's bytes in a file
 * (HEXTEST_CHIP, default chip.bin: the main array followed by the service area). Each handle
 * keeps that file open until it is closed, and there are at most HANDLES of them at once.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define DEVICE_ID "HEXTEST 1645RT3 PROGRAMMER"  /* the ID the program gives Sector */
#define DEVICE_NAME "\\\\.\\PHYSICALDRIVE1"
#define HANDLES 64
#define INVALID_HANDLE_VALUE ((void *)-1)
#define SECTOR_SIZE 512
#define COMMAND_OFFSET (7 * SECTOR_SIZE)
#define AREA_SIZE 0x40000
#define FRAME_SIZE 256
#define FRAMES (AREA_SIZE / FRAME_SIZE)

enum { POWER_ON = 0x02, READ_IC_MANUAL = 0x04, READ_IC_AUTO = 0x05, WRITE_IC = 0x06 };

static unsigned char chip[2 * AREA_SIZE];  /* main array, then service area */
static FILE *handles[HANDLES];             /* the chip file of each open handle, 1 to HANDLES */
static unsigned int position;
static int area;                           /* 0 main array, 1 service area */
static int frame;                          /* frame that the next reply carries */
static int auto_read;                      /* frames follow one another */

static FILE *file_of(void *handle)
{
    long slot = (long)handle - 1;
    return slot >= 0 && slot < HANDLES ? handles[slot] : NULL;
}

void *CreateFile(const char *name, unsigned int access, unsigned int share, unsigned int security,
                 unsigned int disposition, unsigned int flags, int template_file)
{
    const char *path = getenv("HEXTEST_CHIP");
    long slot = 0;
    FILE *chip_file;
    if (strcmp(name, DEVICE_NAME) != 0)
        return INVALID_HANDLE_VALUE;
    while (slot < HANDLES && handles[slot])
        slot++;
    if (slot == HANDLES)
        return INVALID_HANDLE_VALUE;
    if (!path)
        path = "chip.bin";
    memset(chip, 0, sizeof chip);
    chip_file = fopen(path, "r+b");
    if (chip_file)
        fread(chip, 1, sizeof chip, chip_file);
    else if ((chip_file = fopen(path, "w+b")) != NULL)
        fwrite(chip, 1, sizeof chip, chip_file);
    if (!chip_file)
        return INVALID_HANDLE_VALUE;
    fflush(chip_file);
    handles[slot] = chip_file;
    return (void *)(slot + 1);
}

int CloseHandle(void *handle)
{
    FILE *chip_file = file_of(handle);
    if (!chip_file)
        return 0;
    fclose(chip_file);
    handles[(long)handle - 1] = NULL;
    return 1;
}

int SetFilePointer(void *handle, unsigned int distance, unsigned int distance_high, unsigned int method)
{
    position = distance;
    return file_of(handle) != NULL;
}

int ReadFile(void *handle, unsigned char *buffer, int length, int *read, int overlapped)
{
    unsigned char reply[SECTOR_SIZE] = { 0 };
    if (!file_of(handle))
        return 0;
    memset(buffer, 0, length);
    if (position == COMMAND_OFFSET)
    {
        memcpy(reply, DEVICE_ID, strlen(DEVICE_ID));
        reply[35] = 1;     /* answered */
        reply[36] = 0x07;  /* IS_UCC | IS_UDD | IS_UPR */
        reply[42] = 0x1E;  /* manufacturer */
        reply[43] = 0xF7;  /* chip */
        memcpy(reply + FRAME_SIZE, chip + area * AREA_SIZE + frame * FRAME_SIZE, FRAME_SIZE);
        if (auto_read)
            frame = (frame + 1) % FRAMES;
        memcpy(buffer, reply, length < SECTOR_SIZE ? length : SECTOR_SIZE);
    }
    *read = length;
    return 1;
}

int WriteFile(void *handle, const unsigned char *buffer, int length, int *written, int overlapped)
{
    int block = (buffer[37] | buffer[38] << 8) % FRAMES;
    unsigned char *data = chip + area * AREA_SIZE + block * FRAME_SIZE;
    FILE *chip_file = file_of(handle);
    if (!chip_file)
        return 0;
    *written = length;
    if (position != COMMAND_OFFSET)
        return 1;
    switch (buffer[34])
    {
    case POWER_ON:
        area = (buffer[39] & 0x10) ? 0 : 1;
        break;
    case READ_IC_AUTO:
        frame = 0;
        auto_read = 1;
        break;
    case READ_IC_MANUAL:
        frame = block;
        auto_read = 0;
        break;
    case WRITE_IC:
        for (int i = 0; i < FRAME_SIZE; i++)
            data[i] |= buffer[FRAME_SIZE + i];
        fseek(chip_file, data - chip, SEEK_SET);
        fwrite(data, 1, FRAME_SIZE, chip_file);
        fflush(chip_file);
        break;
    }
    return 1;
}
