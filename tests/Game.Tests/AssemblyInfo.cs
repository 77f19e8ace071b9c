// The Unity stand-in is one global player: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    static class DataFolder
    {
        // The files are made once a process, in the data folder of their first use: a fresh one for each process,
        // so that no other run (nor what an earlier one left in ./PersistentData) shares them when that test sets none.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Fresh()
        {
            UnityStandIn.Player.PersistentDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gametests-" + System.Guid.NewGuid().ToString("N"));
            // The Photon room server may be another process's, shared with other runs: this run's own application
            // version keeps its rooms and searches apart from theirs, as Photon keeps versions apart.
            Photon.Pun.PhotonNetwork.PhotonServerSettings.AppSettings.AppVersion = "tests-" + System.Guid.NewGuid().ToString("N");
        }
    }
}
