/*
 * Stand-in for AudioControlDLL.dll, the audio device that Program.cs mutes around a USB-class
 * restart: the mute state lives in memory and starts from AUDIO_MUTE (default 0).
 */
#include <stdio.h>
#include <stdlib.h>

static int mute;

__attribute__((constructor)) static void init(void)
{
    const char *s = getenv("AUDIO_MUTE");
    mute = s ? atoi(s) : 0;
}

int OpenAdu(void)
{
    return 1;
}

void CloseAdu(void)
{
}

int GetMute(void)
{
    return mute;
}

int SetMute(int State)
{
    fprintf(stderr, "audio: mute %d -> %d\n", mute, State);
    mute = State;
    return 1;
}
