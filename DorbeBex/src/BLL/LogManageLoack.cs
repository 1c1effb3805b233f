namespace DorbeBex.BLL
{
    /// <summary>
    /// Shared lock object and busy flag pairs. LogManageLoack guards the log flush, and
    /// KqJLDealAddLoack guards dicDB in AddDBTime and timer_Elapsed.
    /// </summary>
    public static class LogManageLoack
    {
        public static object objLock = new object();
        public static bool Processing=false;
    }
    public static class KqJLDealLoack
    {
        public static object objLock = new object();
        public static bool Processing = false;
    }
    /// <summary>
    /// Processing is read outside objLock, so it only skips callers; it does not order them.
    /// </summary>
    public static class KqJLDealAddLoack
    {
        public static object objLock = new object();
        public static bool Processing = false;
    }
}
