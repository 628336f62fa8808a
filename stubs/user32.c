/* Stand-in for Windows' user32.dll on these machines: there are no global hotkeys and no capture
   exclusion here, so each call reports failure (0) and RecForm falls back to its buttons. */
int RegisterHotKey(void *window, int id, int modifiers, int key) { return 0; }
int UnregisterHotKey(void *window, int id) { return 0; }
int SetWindowDisplayAffinity(void *window, int affinity) { return 0; }
