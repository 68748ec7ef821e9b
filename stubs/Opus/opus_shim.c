/* Stand-in for the native Opus library that ships with Dissonance: Debian's libopus0 does the
 * coding (this file is linked against it, so opus_encoder_create and the rest resolve through
 * this library), and the two wrappers below give the variadic opus_encoder_ctl the fixed
 * signatures managed code can import. */
#include <opus/opus.h>

/* A request that takes one int value, e.g. OPUS_SET_BITRATE_REQUEST. */
int dissonance_opus_encoder_ctl_in(OpusEncoder *encoder, int request, int value)
{
    return opus_encoder_ctl(encoder, request, value);
}

/* A request that writes one int, e.g. OPUS_GET_BITRATE_REQUEST. */
int dissonance_opus_encoder_ctl_out(OpusEncoder *encoder, int request, int *value)
{
    return opus_encoder_ctl(encoder, request, value);
}
