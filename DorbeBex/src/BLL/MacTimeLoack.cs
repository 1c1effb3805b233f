namespace DorbeBex.BLL
{
    /// <summary>
    /// A shared lock object and busy flag. TimerLineMachines takes the lock around dicMac.
    /// </summary>
    public static class MacTimeLoack
    {
        public static object objLock = new object();
        public static bool Processing=false;
    }
    /// <summary>
    /// A shared lock object and busy flag. This file gives no user of it.
    /// </summary>
    public static class MacTimeAddLoack
    {
        public static object objLock = new object();
        public static bool Processing = false;
    }
}
