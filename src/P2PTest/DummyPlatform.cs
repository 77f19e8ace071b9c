/*
 * Implements IPlatformInterface with fixed answers: a constant name and country code, threading
 * allowed, and user strings returned unfiltered.
 */
using Quatevik.Async;
using SlapNetwork;
namespace P2PTest
{
    partial class DummyPlatform : IPlatformInterface
    {
        public string PlatformName => "p2p-test";

        public bool AllowThreading => true;

        public string GetCountryCode()
        {
            return "moon";
        }

        public string FilterUserString(string str)
        {
            return str;
        }
    }
}
