/* Stand-in for the one kernel32.dll function the program imports, AttachConsole. Mono binds
 * [DllImport("kernel32.dll")] to the process itself, so run.sh loads this with LD_PRELOAD.
 * A Linux process already writes to the terminal that started it: nothing to attach. */
int AttachConsole(int process_id)
{
    (void)process_id;
    return 1;
}
