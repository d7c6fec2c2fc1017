/* Stands in for the BASS_FX add-on library (libbass_fx.so), which no package registry serves. Its tempo
   streams are made by the BASS stand-in (libbass.so), which keeps every handle. */
typedef unsigned int DWORD;

DWORD standin_tempo_create(DWORD chan, DWORD flags);

DWORD BASS_FX_GetVersion(void) { return 0x02040C01; }

DWORD BASS_FX_TempoCreate(DWORD chan, DWORD flags) { return standin_tempo_create(chan, flags); }
