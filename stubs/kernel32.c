/* Stand-in for kernel32.dll, which is Windows' own: AllocConsole, the one kernel32 function the
   program calls. A terminal program here already has its console, so it reports success. */
int AllocConsole(void) { return 1; }
