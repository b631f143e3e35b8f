/* Stand-in for Windows' dwmapi.dll (the desktop window manager), built as libdwmapi.so so that
 * Mainform's DllImport resolves under Mono. There is no desktop window manager here to darken a
 * title bar, so the one function Mainform calls always answers with a failure HRESULT. */
int DwmSetWindowAttribute(void *hwnd, int attr, const void *value, int size)
{
	(void)hwnd; (void)attr; (void)value; (void)size;
	return (int)0x80004005; /* E_FAIL */
}
