/*
 * libfaxsend: a T.30 fax terminal on 8 kHz audio (not T.38) over spandsp, for T30AudioBridge
 * (FaxSendNative.cs declares these entry points).
 *
 * One handle is one fax call: faxsend_create sends a TIFF as the calling party,
 * faxsend_create_receiver answers and writes the received pages to a TIFF. Audio goes in
 * through faxsend_rx and comes out through faxsend_tx; the caller serialises every call on a
 * handle. The frame and phase B/D callbacks run inside faxsend_rx/faxsend_tx. ECM is offered, so
 * the session corrects line errors the way office fax machines do. The completion
 * callback runs at the very end of the faxsend_rx/faxsend_tx call that finished the session,
 * after spandsp has returned, so the callback may free the handle.
 */
#include <errno.h>
#include <libgen.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <tiffio.h>
#include <spandsp.h>

typedef void (*faxsend_completion_cb)(void *user_data, int completion_code, int pages, int bit_rate);
typedef void (*faxsend_frame_cb)(void *user_data, int incoming, const uint8_t *msg, int len);
typedef void (*faxsend_phase_cb)(void *user_data, int result_code);

typedef struct
{
    fax_state_t *fax;
    int receiver;
    int freeing;
    faxsend_completion_cb completion;
    void *completion_user;
    faxsend_frame_cb frame;
    void *frame_user;
    faxsend_phase_cb phase_b;
    void *phase_b_user;
    faxsend_phase_cb phase_d;
    void *phase_d_user;
    /* Set by the phase E handler, reported once spandsp has returned. */
    int completion_pending;
    int completion_code;
    int completion_pages;
    int completion_bit_rate;
} faxsend_t;

/* The phase callbacks report the session's T30_ERR_... status (T30AudioBridge names these),
   not the frame code spandsp hands its phase handlers. */
static int current_status(t30_state_t *t30)
{
    t30_stats_t stats;

    t30_get_transfer_statistics(t30, &stats);
    return stats.current_status;
}

static int phase_b_handler(t30_state_t *t30, void *user_data, int result)
{
    faxsend_t *h = user_data;
    if (h->phase_b && !h->freeing)
        h->phase_b(h->phase_b_user, current_status(t30));
    return T30_ERR_OK;
}

static int phase_d_handler(t30_state_t *t30, void *user_data, int result)
{
    faxsend_t *h = user_data;
    if (h->phase_d && !h->freeing)
        h->phase_d(h->phase_d_user, current_status(t30));
    return T30_ERR_OK;
}

static void phase_e_handler(t30_state_t *t30, void *user_data, int completion_code)
{
    faxsend_t *h = user_data;
    t30_stats_t stats;

    if (h->freeing)
        return;
    t30_get_transfer_statistics(t30, &stats);
    h->completion_code = completion_code;
    /* A sender reports the pages it sent, a receiver the pages it received. */
    h->completion_pages = h->receiver ? stats.pages_rx : stats.pages_tx;
    h->completion_bit_rate = stats.bit_rate;
    h->completion_pending = 1;
}

static void frame_handler(t30_state_t *t30, void *user_data, int direction, const uint8_t msg[], int len)
{
    faxsend_t *h = user_data;

    /* Only T.30 control frames: ECM image data (FCD, RCP) would be hundreds of frames a page. */
    if (len >= 3 && (msg[2] == T4_FCD || msg[2] == T4_RCP))
        return;
    if (h->frame && !h->freeing)
        h->frame(h->frame_user, direction ? 1 : 0, msg, len);
}

/* Must be the last use of h in the calling entry point: the callback may free the handle. */
static void report_completion(faxsend_t *h)
{
    faxsend_completion_cb callback;
    void *user;
    int code, pages, bit_rate;

    if (!h->completion_pending)
        return;
    h->completion_pending = 0;
    callback = h->completion;
    user = h->completion_user;
    code = h->completion_code;
    pages = h->completion_pages;
    bit_rate = h->completion_bit_rate;
    if (callback)
        callback(user, code, pages, bit_rate);
}

static faxsend_t *create(int calling_party, const char *local_ident)
{
    faxsend_t *h = calloc(1, sizeof(*h));
    t30_state_t *t30;
    char ident[T30_MAX_IDENT_LEN + 1];

    if (h == NULL)
        return NULL;
    h->receiver = !calling_party;
    h->fax = fax_init(NULL, calling_party);
    if (h->fax == NULL)
    {
        free(h);
        return NULL;
    }
    /* Silence keeps the RTP stream continuous while the modem is idle. */
    fax_set_transmit_on_idle(h->fax, 1);
    t30 = fax_get_t30_state(h->fax);
    if (local_ident != NULL && local_ident[0] != '\0')
    {
        /* T.30 identities hold at most 20 characters. */
        strncpy(ident, local_ident, T30_MAX_IDENT_LEN);
        ident[T30_MAX_IDENT_LEN] = '\0';
        t30_set_tx_ident(t30, ident);
    }
    t30_set_ecm_capability(t30, 1);
    t30_set_phase_b_handler(t30, phase_b_handler, h);
    t30_set_phase_d_handler(t30, phase_d_handler, h);
    t30_set_phase_e_handler(t30, phase_e_handler, h);
    t30_set_real_time_frame_handler(t30, frame_handler, h);
    return h;
}

void *faxsend_create(const char *tiff_path, const char *local_ident)
{
    TIFF *tiff;
    int pages;
    faxsend_t *h;

    if (tiff_path == NULL)
        return NULL;
    /* spandsp opens the file only once the call is up; a missing or empty TIFF fails here. */
    tiff = TIFFOpen(tiff_path, "r");
    if (tiff == NULL)
        return NULL;
    pages = TIFFNumberOfDirectories(tiff);
    TIFFClose(tiff);
    if (pages < 1)
        return NULL;
    h = create(1, local_ident);
    if (h != NULL)
        t30_set_tx_file(fax_get_t30_state(h->fax), tiff_path, -1, -1);
    return h;
}

void *faxsend_create_receiver(const char *tiff_out_path, const char *local_ident)
{
    char *copy;
    int writable;
    faxsend_t *h;

    if (tiff_out_path == NULL || tiff_out_path[0] == '\0')
        return NULL;
    /* The TIFF is created when the first page arrives; its folder must be writable now. */
    copy = strdup(tiff_out_path);
    if (copy == NULL)
        return NULL;
    writable = access(dirname(copy), W_OK | X_OK) == 0;
    free(copy);
    if (!writable)
        return NULL;
    h = create(0, local_ident);
    if (h != NULL)
        t30_set_rx_file(fax_get_t30_state(h->fax), tiff_out_path, -1);
    return h;
}

void faxsend_set_completion_callback(void *handle, faxsend_completion_cb callback, void *user_data)
{
    faxsend_t *h = handle;
    if (h == NULL)
        return;
    h->completion = callback;
    h->completion_user = user_data;
}

void faxsend_set_frame_callback(void *handle, faxsend_frame_cb callback, void *user_data)
{
    faxsend_t *h = handle;
    if (h == NULL)
        return;
    h->frame = callback;
    h->frame_user = user_data;
}

void faxsend_set_phase_b_callback(void *handle, faxsend_phase_cb callback, void *user_data)
{
    faxsend_t *h = handle;
    if (h == NULL)
        return;
    h->phase_b = callback;
    h->phase_b_user = user_data;
}

void faxsend_set_phase_d_callback(void *handle, faxsend_phase_cb callback, void *user_data)
{
    faxsend_t *h = handle;
    if (h == NULL)
        return;
    h->phase_d = callback;
    h->phase_d_user = user_data;
}

/* Bit fields of spandsp's T30_SUPPORT_V27TER / V29 / V17 ... */
void faxsend_set_supported_modems(void *handle, int supported_modems)
{
    faxsend_t *h = handle;
    if (h != NULL)
        t30_set_supported_modems(fax_get_t30_state(h->fax), supported_modems);
}

/* Bit fields of spandsp's T30_SUPPORT_T4_1D_COMPRESSION / T4_2D / T6 ... */
void faxsend_set_supported_compressions(void *handle, int supported_compressions)
{
    faxsend_t *h = handle;
    if (h != NULL)
        t30_set_supported_compressions(fax_get_t30_state(h->fax), supported_compressions);
}

/* Feeds received 8 kHz samples; returns how many were not consumed (non-zero once the call ended). */
int faxsend_rx(void *handle, int16_t *samples, int count)
{
    faxsend_t *h = handle;
    int left;

    if (h == NULL || samples == NULL || count <= 0)
        return 0;
    left = fax_rx(h->fax, samples, count);
    report_completion(h);
    return left;
}

/* Writes up to max_count 8 kHz samples to send; returns how many it wrote. */
int faxsend_tx(void *handle, int16_t *out_buffer, int max_count)
{
    faxsend_t *h = handle;
    int produced;

    if (h == NULL || out_buffer == NULL || max_count <= 0)
        return 0;
    produced = fax_tx(h->fax, out_buffer, max_count);
    report_completion(h);
    return produced;
}

void faxsend_free(void *handle)
{
    faxsend_t *h = handle;

    if (h == NULL)
        return;
    /* Ends an unfinished session so the pages received so far are closed into the TIFF; no
       callbacks run from here. */
    h->freeing = 1;
    t30_terminate(fax_get_t30_state(h->fax));
    fax_free(h->fax);
    free(h);
}
