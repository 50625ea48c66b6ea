/*
 * Stand-in for the instrument maker's connector library ConnectorAPI.dll and for the instruments
 * behind it, for the tests on this machine. No network and no USB: the instruments are the lines
 * of devices.txt in the current folder, "<DEVICES number> <IP> <mask> <gateway> <MAC> <board id>",
 * read at each call and rewritten by each change.
 */
#include <stdbool.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define DEVICES_FILE "devices.txt"
#define MAX_LINES 64
#define MAX_REGISTERS 64

typedef struct { int32_t type, pid_vid, instance; } instanceparams;

enum { TYPE_IP = 0, TYPE_USB = 1 };

typedef struct { uint8_t index; uint16_t reg, value; } reg_entry;

typedef struct { reg_entry entries[MAX_REGISTERS]; int count; } reg_table;

typedef struct {
    instanceparams params;
    int line; /* line of devices.txt, -1 while not connected */
    reg_table registers, bootloader;
} connector;

typedef struct { int number; char ip[16], mask[16], gateway[16], mac[18]; unsigned bid; } device;

static char lines[MAX_LINES][256];
static int line_count;

/* Reads devices.txt into lines; returns the number of lines, -1 without the file. */
static int load(void)
{
    FILE *f = fopen(DEVICES_FILE, "r");
    line_count = 0;
    if (!f)
        return -1;
    while (line_count < MAX_LINES && fgets(lines[line_count], sizeof lines[line_count], f))
        line_count++;
    fclose(f);
    return line_count;
}

static bool parse(int line, device *d)
{
    return sscanf(lines[line], "%d %15s %15s %15s %17s %u", &d->number, d->ip, d->mask, d->gateway, d->mac, &d->bid) == 6;
}

/* The first number of the address goes to the lowest byte. */
static bool to_address(const char *text, uint32_t *value)
{
    unsigned a, b, c, d;
    if (sscanf(text, "%u.%u.%u.%u", &a, &b, &c, &d) != 4)
        return false;
    *value = a | b << 8 | c << 16 | (uint32_t)d << 24;
    return true;
}

static void to_text(uint32_t value, char *text)
{
    sprintf(text, "%u.%u.%u.%u", value & 0xFF, value >> 8 & 0xFF, value >> 16 & 0xFF, value >> 24);
}

/* Reads the connected instrument's line. */
static bool current(connector *c, device *d)
{
    return c->line >= 0 && load() > c->line && parse(c->line, d);
}

/* Writes the connected instrument's line back with d, the other lines as current() read them. */
static bool store(connector *c, const device *d)
{
    FILE *f;
    snprintf(lines[c->line], sizeof lines[c->line], "%d %s %s %s %s %u\n", d->number, d->ip, d->mask, d->gateway, d->mac, d->bid);
    if (!(f = fopen(DEVICES_FILE, "w")))
        return false;
    for (int i = 0; i < line_count; i++)
        fputs(lines[i], f);
    return fclose(f) == 0;
}

/* field: the offsetof of an address text in device. */
static bool read_field(connector *c, size_t field, uint32_t *value)
{
    device d;
    return current(c, &d) && to_address((char *)&d + field, value);
}

static bool write_field(connector *c, size_t field, uint32_t value)
{
    device d;
    if (!current(c, &d))
        return false;
    to_text(value, (char *)&d + field);
    return store(c, &d);
}

/* op 0 reads the register (index, reg) into *data, 1 writes it; unwritten registers read 0. */
static bool access_table(connector *c, reg_table *t, int op, uint8_t index, uint16_t reg, uint16_t *data)
{
    int i = 0;
    if (c->line < 0 || op < 0 || op > 1)
        return false;
    while (i < t->count && !(t->entries[i].index == index && t->entries[i].reg == reg))
        i++;
    if (op == 0)
    {
        *data = i < t->count ? t->entries[i].value : 0;
        return true;
    }
    if (i == MAX_REGISTERS)
        return false;
    if (i == t->count)
        t->entries[t->count++] = (reg_entry){ index, reg, 0 };
    t->entries[i].value = *data;
    return true;
}

void *mlconnector_createInstance(instanceparams params)
{
    connector *c = calloc(1, sizeof *c);
    if (c)
    {
        c->params = params;
        c->line = -1;
    }
    return c;
}

void mlconnector_destroyInstance(connector *c)
{
    free(c);
}

/* USB: the instance-th line whose number is pid_vid, address unused. IP: the line of that IP. */
bool mlconnector_openConnection(connector *c, const char *address)
{
    int n = load(), found = 0;
    device d;
    for (int i = 0; i < n; i++)
    {
        if (!parse(i, &d))
            continue;
        if (c->params.type == TYPE_USB ? d.number == c->params.pid_vid && found++ == c->params.instance
                                       : c->params.type == TYPE_IP && address && strcmp(d.ip, address) == 0)
        {
            c->line = i;
            return true;
        }
    }
    return false;
}

bool mlconnector_closeConnection(connector *c)
{
    bool connected = c->line >= 0;
    c->line = -1;
    return connected;
}

bool mlconnector_accessRegister(connector *c, int32_t op, uint8_t index, uint16_t reg, uint16_t *data)
{
    return access_table(c, &c->registers, op, index, reg, data);
}

bool mlconnector_bootLoader(connector *c, uint8_t read_write, uint8_t index, uint16_t reg, uint16_t *data)
{
    return access_table(c, &c->bootloader, read_write, index, reg, data);
}

bool mlconnector_ipReader(connector *c, uint32_t *ip) { return read_field(c, offsetof(device, ip), ip); }

bool mlconnector_maskReader(connector *c, uint32_t *mask) { return read_field(c, offsetof(device, mask), mask); }

bool mlconnector_gatewayReader(connector *c, uint32_t *gateway) { return read_field(c, offsetof(device, gateway), gateway); }

bool mlconnector_ipChanger(connector *c, uint32_t ip) { return write_field(c, offsetof(device, ip), ip); }

bool mlconnector_maskChanger(connector *c, uint32_t mask) { return write_field(c, offsetof(device, mask), mask); }

bool mlconnector_gatewayChanger(connector *c, uint32_t gateway) { return write_field(c, offsetof(device, gateway), gateway); }

/* Compatibility mode reaches the same IP, over ethernet only. */
bool mlconnector_ipReaderCompatibleMode(connector *c, uint32_t *ip)
{
    return c->params.type == TYPE_IP && mlconnector_ipReader(c, ip);
}

bool mlconnector_ipChangerCompatibleMode(connector *c, uint32_t ip)
{
    return c->params.type == TYPE_IP && mlconnector_ipChanger(c, ip);
}

bool mlconnector_boardIdReader(connector *c, uint16_t *bid)
{
    device d;
    if (!current(c, &d))
        return false;
    *bid = (uint16_t)d.bid;
    return true;
}

/* The first octet of the MAC goes to the lowest byte. */
bool mlconnector_MACAddrReader(connector *c, uint64_t *mac)
{
    device d;
    unsigned o[6];
    if (!current(c, &d) || sscanf(d.mac, "%x-%x-%x-%x-%x-%x", &o[0], &o[1], &o[2], &o[3], &o[4], &o[5]) != 6)
        return false;
    *mac = 0;
    for (int i = 5; i >= 0; i--)
        *mac = *mac << 8 | (o[i] & 0xFF);
    return true;
}

/* devices[n] = how many lines have the number n, for the 26 DEVICES values. */
bool mlconnector_getMLDevices(int32_t *devices)
{
    int n = load();
    device d;
    memset(devices, 0, 26 * sizeof *devices);
    for (int i = 0; i < n; i++)
        if (parse(i, &d) && d.number >= 0 && d.number < 26)
            devices[d.number]++;
    return n >= 0;
}
