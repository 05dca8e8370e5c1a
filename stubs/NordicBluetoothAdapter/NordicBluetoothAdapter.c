/* Stand-in for NordicBluetoothAdapter.dll, the native driver of the Nordic USB Bluetooth
 * dongle, which no registry serves and which is not rebuilt here. It exports every entry
 * point BluetoothDongle.cs imports, with the same cdecl signatures and struct layouts,
 * keeps the callbacks it is given and answers success: no device is ever reported, so no
 * callback is called and no connection slot is allocated.
 * Build: gcc -shared -fPIC -o NordicBluetoothAdapter.dll NordicBluetoothAdapter.c */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#ifdef _WIN32
#include <windows.h>
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

#define MAX_CONNECTIONS 8 /* BluetoothDongle.MaxConnection */

/* Natural alignment gives the layout of the C# structs of the same names. */
typedef struct
{
    uint8_t allocated;
    uint8_t addr[6];
    uint16_t handle;
    uint8_t state;
    uint8_t device_name[31];
} connection_t;

typedef struct
{
    uint8_t addr_id_and_type;
    uint8_t addr[6];
} ble_gap_addr_t;

typedef struct
{
    ble_gap_addr_t peer_addr;
    const char *device_name;
    int8_t rssi;
    uint16_t manufacturer_id;
    const uint8_t *manufacturer_data;
    uint8_t manufacturer_data_length;
} ble_adv_report_t;

typedef void (*characteristic_read_cb)(uint16_t characteristic_id, const uint8_t *data, int32_t size);
typedef void (*characteristic_changed_cb)(const uint8_t *mac, uint16_t characteristic_id, const uint8_t *data, int32_t size);
typedef void (*rssi_changed_cb)(const uint8_t *mac, int8_t rssi);
typedef void (*adv_report_cb)(ble_adv_report_t report);
typedef void (*connection_state_changed_cb)(connection_t connection);

static connection_t connections[MAX_CONNECTIONS];
static characteristic_read_cb on_characteristic_read;
static characteristic_changed_cb on_characteristic_changed;
static rssi_changed_cb on_rssi_changed;
static adv_report_cb on_adv_report;
static connection_state_changed_cb on_connection_state_changed;

EXPORT int StartAdapter(const char *com_port)
{
    (void)com_port;
    return 0;
}

/* Opens a console window for the adapter's log. */
EXPORT void show_console(void)
{
#ifdef _WIN32
    AllocConsole();
    freopen("CONOUT$", "w", stdout);
#endif
    printf("NordicBluetoothAdapter stand-in: no dongle driver, no devices.\n");
    fflush(stdout);
}

EXPORT int StopAdapter(void)
{
    return 0;
}

EXPORT int set_target_mac_address(const uint8_t *mac)
{
    (void)mac;
    return 0;
}

EXPORT int remove_target_mac_address(const uint8_t *mac)
{
    (void)mac;
    return 0;
}

/* The first of MAX_CONNECTIONS contiguous slots, all unallocated. */
EXPORT connection_t *get_connections(void)
{
    return connections;
}

/* Copies the slots into the caller's array, which has room for MAX_CONNECTIONS. */
EXPORT void get_connections_2(connection_t **out)
{
    if (out != NULL && *out != NULL)
    {
        memcpy(*out, connections, sizeof connections);
    }
}

EXPORT uint32_t send_string(const uint8_t *mac, const char *message)
{
    (void)mac;
    (void)message;
    return 0;
}

EXPORT void set_on_characteristic_read_callback(characteristic_read_cb callback)
{
    on_characteristic_read = callback;
}

EXPORT void set_on_characteristic_changed_callback(characteristic_changed_cb callback)
{
    on_characteristic_changed = callback;
}

EXPORT void set_on_rssi_changed_callback(rssi_changed_cb callback)
{
    on_rssi_changed = callback;
}

EXPORT void set_ble_adv_report_callback(adv_report_cb callback)
{
    on_adv_report = callback;
}

EXPORT void set_on_connection_state_changed_callback(connection_state_changed_cb callback)
{
    on_connection_state_changed = callback;
}

EXPORT uint16_t get_sd_version(void)
{
    return 0;
}
