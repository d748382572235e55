/* Stand-in for Windows' user32 under Mono: the two calls with which MainForm lets the window be dragged
   by its header. They succeed and do nothing. Built by stubs/start as libuser32.so beside
   DigitalLoader.exe, where Mono looks for "user32.dll". */
int ReleaseCapture(void)
{
    return 1;
}

void *SendMessage(void *hwnd, int msg, void *wparam, void *lparam)
{
    return 0;
}
