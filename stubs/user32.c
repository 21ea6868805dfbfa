/* Stand-in for Windows' user32.dll where the OS isn't Windows: only SetProcessDPIAware, which
   GhostConfigure calls at start. X11 has no per-process DPI awareness to switch on, so it just
   reports success. */
int SetProcessDPIAware(void) { return 1; }
