namespace DTuneInterface.DTuneInternal
{
    /// <summary>
    /// The parameters of a window message that a DTune notification carries.
    /// </summary>
    public class MSG_PARAMS
    {
        public uint WPARAM;
        public uint LPARAM;

        public MSG_PARAMS(uint wparam, uint lparam)
        {
            WPARAM = wparam;
            LPARAM = lparam;
        }
    }
}
