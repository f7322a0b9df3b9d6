/*
 * Stand-in for the CAN adapter's native driver, LORVOVIK.dll, so that the program and its tests
 * run on a machine with no adapter: Mono loads it as libLORVOVIK.so. It is not used on Windows,
 * where the real driver is installed.
 *
 * Two made-up boards with two ports each; the running ports of a board share one bus, and each
 * port keeps a queue of received frames. Nothing on this bus causes errors, so the error counters
 * change only through cnio_stub_set_error_counters, which tests call. The structs match
 * src/LORVOVIK/Struct.cs.
 */
#include <stdint.h>
#include <string.h>

#define CNIO_OK 1
#define CNIO_ERR_HANDLE (-1)
#define CNIO_ERR_NOT_SUPPORTED (-2)
#define CNIO_ERR_STATE (-3)
#define CNIO_ERR_NO_MESSAGE (-4)

#define BOARD_COUNT 2
#define PORT_COUNT 2
#define QUEUE_SIZE 16

#define FRAME_SELF_RECEPTION 0x10
#define STATUS_DATA_OVERRUN 0x02
#define STATUS_ERROR_WARNING 0x40
#define STATUS_BUS_OFF 0x80

#define IOCTL_RX_ERROR_COUNTER 0x00122110u
#define IOCTL_TX_ERROR_COUNTER 0x00122118u

typedef struct {
    uint32_t CNIOID;
    uint32_t Reserved;
    char ProductName[32];
    char DriverName[32];
    char DeviceLocation[32];
    uint8_t PortCount;
} CNIO_DEV_INFO;

typedef struct {
    uint32_t ID;
    uint8_t FrameType;
    uint8_t Length;
    uint8_t Data[8];
} CNIO_MSG;

typedef struct {
    uint32_t ID;
    uint8_t FrameType;
    uint8_t Length;
    uint8_t Data[64];
} CNIO_EX_MSG;

typedef struct {
    uint16_t prop_seg;
    uint16_t phase_seg1;
    uint16_t phase_seg2;
    uint8_t prescaler;
} MX_CC_BITTIMING;

typedef struct {
    uint16_t prop_seg;
    uint16_t phase_seg1;
    uint16_t phase_seg2;
    uint8_t prescaler;
    uint8_t tdc_enable;
} MX_FD_BITTIMING;

typedef struct {
    uint8_t tx_error_count;
    uint8_t rx_error_count;
    int32_t node_state;
    int32_t last_failure_type;
    uint8_t bus_error[3];
    uint8_t arb_loss;
} CanErrorStatus;

enum { CAN_STATE_ACTIVE, CAN_STATE_WARNING, CAN_STATE_PASSIVE, CAN_STATE_BUS_OFF };

typedef struct {
    int board;
    int open;
    int running;
    uint32_t status;
    int tec;
    int rec;
    uint8_t iso;
    uint8_t opmode;
    uint16_t btr0btr1;
    uint32_t acc_code, acc_mask, range_from, range_to;
    MX_CC_BITTIMING nominal;
    MX_FD_BITTIMING data;
    CNIO_EX_MSG queue[QUEUE_SIZE];
    int head;
    int count;
} Port;

static const CNIO_DEV_INFO boards[BOARD_COUNT] = {
    { 1, 0, "Stand-in CAN FD Board", "standin-fd", "stand-in bus 0", PORT_COUNT },
    { 2, 0, "Stand-in CAN Board", "mxsport2 stand-in", "stand-in bus 1", PORT_COUNT },
};

static Port ports[BOARD_COUNT * PORT_COUNT];

/* Board 0 is CAN FD capable; board 1 is classic CAN only. */
static int is_fd_board(const Port *p) { return p->board == 0; }

static Port *port_of(void *handle)
{
    Port *p = (Port *)handle;
    if (p < ports || p >= ports + BOARD_COUNT * PORT_COUNT || !p->open)
        return NULL;
    return p;
}

static uint8_t capped(int counter) { return counter > 255 ? 255 : (uint8_t)counter; }

int cnio_enum_devices(CNIO_DEV_INFO *devInfo, int size)
{
    int n = size < BOARD_COUNT ? size : BOARD_COUNT;
    for (int i = 0; i < n; i++)
        devInfo[i] = boards[i];
    return n < 0 ? 0 : n;
}

void *cnio_open(uint32_t cnioid, int portIndex)
{
    for (int b = 0; b < BOARD_COUNT; b++) {
        if (boards[b].CNIOID != cnioid || portIndex < 0 || portIndex >= boards[b].PortCount)
            continue;
        Port *p = &ports[b * PORT_COUNT + portIndex];
        if (p->open)
            break;
        memset(p, 0, sizeof *p);
        p->board = b;
        p->open = 1;
        p->iso = 1;
        return p;
    }
    return (void *)(intptr_t)-1;
}

int cnio_close(void *h)
{
    Port *p = port_of(h);
    if (!p) return CNIO_ERR_HANDLE;
    p->open = 0;
    p->running = 0;
    return CNIO_OK;
}

int cnio_start(void *h)
{
    Port *p = port_of(h);
    if (!p) return CNIO_ERR_HANDLE;
    p->running = 1;
    return CNIO_OK;
}

int cnio_stop(void *h)
{
    Port *p = port_of(h);
    if (!p) return CNIO_ERR_HANDLE;
    p->running = 0;
    return CNIO_OK;
}

int cnio_init(void *h, uint8_t opmode, uint16_t btr0btr1)
{
    Port *p = port_of(h);
    if (!p) return CNIO_ERR_HANDLE;
    p->opmode = opmode;
    p->btr0btr1 = btr0btr1;
    return CNIO_OK;
}

int cnio_init_ex(void *h, uint8_t opmode)
{
    Port *p = port_of(h);
    if (!p) return CNIO_ERR_HANDLE;
    if (!is_fd_board(p)) return CNIO_ERR_NOT_SUPPORTED;
    p->opmode = opmode;
    return CNIO_OK;
}

int cnio_set_filters_ex(void *h, uint32_t accCode, uint32_t accMask)
{
    Port *p = port_of(h);
    if (!p) return CNIO_ERR_HANDLE;
    p->acc_code = accCode;
    p->acc_mask = accMask;
    return CNIO_OK;
}

int cnio_set_filters_by_range(void *h, uint32_t rangeFrom, uint32_t rangeTo)
{
    Port *p = port_of(h);
    if (!p) return CNIO_ERR_HANDLE;
    p->range_from = rangeFrom;
    p->range_to = rangeTo;
    return CNIO_OK;
}

int cnio_set_fd_iso_mode(void *h, uint8_t iso)
{
    Port *p = port_of(h);
    if (!p) return CNIO_ERR_HANDLE;
    if (!is_fd_board(p)) return CNIO_ERR_NOT_SUPPORTED;
    p->iso = iso;
    return CNIO_OK;
}

int cnio_get_fd_iso_mode(void *h, uint8_t *iso)
{
    Port *p = port_of(h);
    if (!p) return CNIO_ERR_HANDLE;
    if (!is_fd_board(p)) return CNIO_ERR_NOT_SUPPORTED;
    *iso = p->iso;
    return CNIO_OK;
}

int cnio_set_fd_bittiming(void *h, MX_CC_BITTIMING nominal, MX_FD_BITTIMING data)
{
    Port *p = port_of(h);
    if (!p) return CNIO_ERR_HANDLE;
    if (!is_fd_board(p)) return CNIO_ERR_NOT_SUPPORTED;
    p->nominal = nominal;
    p->data = data;
    return CNIO_OK;
}

/* A frame that finds the queue full is lost and flags a data overrun. */
static void enqueue(Port *p, const CNIO_EX_MSG *msg)
{
    if (p->count == QUEUE_SIZE) {
        p->status |= STATUS_DATA_OVERRUN;
        return;
    }
    p->queue[(p->head + p->count) % QUEUE_SIZE] = *msg;
    p->count++;
}

static int put_on_bus(void *h, const CNIO_EX_MSG *msg)
{
    Port *sender = port_of(h);
    if (!sender) return CNIO_ERR_HANDLE;
    if (!sender->running) return CNIO_ERR_STATE;
    for (int i = 0; i < PORT_COUNT; i++) {
        Port *p = &ports[sender->board * PORT_COUNT + i];
        if (p->open && p->running && (p != sender || (msg->FrameType & FRAME_SELF_RECEPTION)))
            enqueue(p, msg);
    }
    return CNIO_OK;
}

static int take_from_queue(void *h, CNIO_EX_MSG *msg)
{
    Port *p = port_of(h);
    if (!p) return CNIO_ERR_HANDLE;
    if (p->count == 0) return CNIO_ERR_NO_MESSAGE;
    *msg = p->queue[p->head];
    p->head = (p->head + 1) % QUEUE_SIZE;
    p->count--;
    return CNIO_OK;
}

int cnio_send_message_ex(void *h, CNIO_EX_MSG *msg, uint32_t timeout)
{
    (void)timeout;
    return put_on_bus(h, msg);
}

int cnio_send_message(void *h, CNIO_MSG *msg, uint32_t timeout)
{
    CNIO_EX_MSG ex = { msg->ID, msg->FrameType, msg->Length > 8 ? 8 : msg->Length, { 0 } };
    memcpy(ex.Data, msg->Data, sizeof msg->Data);
    (void)timeout;
    return put_on_bus(h, &ex);
}

int cnio_receive_message_ex(void *h, CNIO_EX_MSG *msg, uint32_t timeout)
{
    (void)timeout;
    return take_from_queue(h, msg);
}

int cnio_receive_message(void *h, CNIO_MSG *msg, uint32_t timeout)
{
    CNIO_EX_MSG ex;
    int status = take_from_queue(h, &ex);
    (void)timeout;
    if (status != CNIO_OK) return status;
    msg->ID = ex.ID;
    msg->FrameType = ex.FrameType;
    msg->Length = ex.Length > 8 ? 8 : ex.Length;
    memcpy(msg->Data, ex.Data, sizeof msg->Data);
    return CNIO_OK;
}

int cnio_status(void *h, uint32_t *dwstatus)
{
    Port *p = port_of(h);
    if (!p) return CNIO_ERR_HANDLE;
    uint32_t status = p->status;
    if (p->tec >= 96 || p->rec >= 96) status |= STATUS_ERROR_WARNING;
    if (p->tec > 255) status |= STATUS_BUS_OFF;
    *dwstatus = status;
    return CNIO_OK;
}

int cnio_clear_data_overrun(void *h)
{
    Port *p = port_of(h);
    if (!p) return CNIO_ERR_HANDLE;
    p->status &= ~(uint32_t)STATUS_DATA_OVERRUN;
    return CNIO_OK;
}

int cnio_get_error_status(void *h, CanErrorStatus *status)
{
    Port *p = port_of(h);
    if (!p) return CNIO_ERR_HANDLE;
    if (!is_fd_board(p)) return CNIO_ERR_NOT_SUPPORTED;
    memset(status, 0, sizeof *status);
    status->tx_error_count = capped(p->tec);
    status->rx_error_count = capped(p->rec);
    if (p->tec > 255)
        status->node_state = CAN_STATE_BUS_OFF;
    else if (p->tec >= 128 || p->rec >= 128)
        status->node_state = CAN_STATE_PASSIVE;
    else if (p->tec >= 96 || p->rec >= 96)
        status->node_state = CAN_STATE_WARNING;
    else
        status->node_state = CAN_STATE_ACTIVE;
    return CNIO_OK;
}

/* kernel32's DeviceIoControl as the program uses it: one byte out for each error counter. */
int DeviceIoControl(void *h, uint32_t code, void *inBuffer, uint32_t inSize,
                    uint8_t *outBuffer, uint32_t outSize, uint32_t *bytesReturned, void *overlapped)
{
    Port *p = port_of(h);
    (void)inBuffer; (void)inSize; (void)overlapped;
    *bytesReturned = 0;
    if (!p || outSize < 1) return 0;
    if (code == IOCTL_TX_ERROR_COUNTER)
        *outBuffer = capped(p->tec);
    else if (code == IOCTL_RX_ERROR_COUNTER)
        *outBuffer = capped(p->rec);
    else
        return 0;
    *bytesReturned = 1;
    return 1;
}

/* For tests only: the stand-in's bus makes no errors of its own. */
int cnio_stub_set_error_counters(void *h, int tec, int rec)
{
    Port *p = port_of(h);
    if (!p) return CNIO_ERR_HANDLE;
    p->tec = tec;
    p->rec = rec;
    return CNIO_OK;
}
