/* Stand-in for the Windows user32.dll that Main calls; Mono loads it as libuser32.so beside the exe. */
int SetProcessDPIAware(void) { return 1; }
