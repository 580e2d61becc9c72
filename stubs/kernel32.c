/* Stand-in for Windows' kernel32 under Mono: no Windows module is loaded here. */
void *GetModuleHandleW(const void *moduleName)
{
    return 0;
}
