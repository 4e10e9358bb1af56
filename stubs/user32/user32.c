/*
 * Stand-in for Windows' user32.dll, for running under Mono where there is none. It exports only
 * the three functions the program imports; each does nothing and reports success. The form's own
 * Activate() still raises the window.
 */
int SetProcessDPIAware(void) { return 1; }
int ShowWindow(void *hWnd, int nCmdShow) { return 1; }
int SetForegroundWindow(void *hWnd) { return 1; }
