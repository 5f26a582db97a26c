/* Stand-in for the two kernel32.dll console functions the app's console switches call
 * (AttachConsole, AllocConsole), for Linux builds only. A Linux process always has its parent's
 * terminal, so attaching succeeds and there is nothing to allocate. Built by the app project into
 * its output folder as kernel32.dll, where .NET's DllImport probing finds it. */
int AttachConsole(int processId) { (void)processId; return 1; }
int AllocConsole(void) { return 1; }
