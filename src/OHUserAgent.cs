using System;
using System.Reflection;

namespace com.dorsator.sync
{
    /// <summary>
    /// OHUserAgent: the User-Agent sent with every HTTP request, the program's name and version.
    /// </summary>
    public static class OHUserAgent
    {
        public static string Name()
        {
            AssemblyName assembly_name = typeof(OHUserAgent).Assembly.GetName();
            return (String.Format("{0}/{1}", assembly_name.Name, assembly_name.Version));
        }
    }
}
