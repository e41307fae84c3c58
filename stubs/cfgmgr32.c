/*
 * Stand-in for Windows' cfgmgr32.dll (built as libcfgmgr32.so, which Mono
 * loads for [DllImport("cfgmgr32.dll")]): there is no Plug and Play
 * installer here, so no install event is ever pending.
 */

#define WAIT_OBJECT_0 0

int CMP_WaitNoPendingInstallEvents(unsigned int timeout)
{
  (void)timeout;
  return WAIT_OBJECT_0;
}
