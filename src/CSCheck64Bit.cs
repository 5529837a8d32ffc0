using System;

namespace com.dorsator.sync
{
    /// <summary>
    /// CSCheck64Bit: tells whether the operating system is 64-bit, whatever the bitness of this process.
    /// </summary>
    public static class CSCheck64Bit
    {
        public static bool Is64BitOperatingSystem()
        {
            return (Environment.Is64BitOperatingSystem);
        }
    }
}
