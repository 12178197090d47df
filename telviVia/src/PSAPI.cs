/*
 * Asks Windows to trim the current process's working set.
 */
namespace telviVia
{
  public class PSAPI
  {
    public static void MinimizeWorkingSet()
    {
      Win32.EmptyWorkingSet(System.Diagnostics.Process.GetCurrentProcess().Handle);
    }
  }
}
