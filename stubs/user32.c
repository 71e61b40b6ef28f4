/* Stand-in for the two user32.dll functions that MainForm imports to drag its
 * borderless window. Mono maps user32.dll to a library that lacks
 * ReleaseCapture; built as libuser32.dll.so and found through LD_LIBRARY_PATH,
 * this one is loaded instead. Both do nothing: the window is not moved. */
int ReleaseCapture(void)
{
    return 1;
}

int SendMessage(void *hWnd, int msg, int wParam, int lParam)
{
    return 0;
}
