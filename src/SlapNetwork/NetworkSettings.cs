using System;

namespace SlapNetwork
{
    /// <summary>
    /// Addresses the network code calls, read from the command line as "key value" (the form the
    /// online test scenes use); the fallbacks point at this machine.
    /// </summary>
    public static class NetworkSettings
    {
        public static string Get(string key, string fallback)
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == key)
                {
                    return args[i + 1];
                }
            }
            return fallback;
        }
    }
}
