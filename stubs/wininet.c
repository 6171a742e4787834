/* Stand-in for Windows' wininet.dll: the system proxy settings need no refresh here. */
int InternetSetOption(void *hInternet, int dwOption, void *lpBuffer, int dwBufferLength)
{
    return 1;
}
