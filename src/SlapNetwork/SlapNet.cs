/*
 * Chooses a platform once, in the static constructor, and exposes the application, invites,
 * platform-interface and network objects it built through static getters. The Steam platform is
 * used when Steam reports running and its message pump initializes. Otherwise DefaultPlatform
 * supplies Photon networking with dummy application and platform objects. On Steam the invites
 * object gets the inner Photon network, while GetNetwork returns a wrapper around it. The
 * Unity-thread helpers forward values, failures and actions to SlapNetMessagePump.
 */
using System;
using UnityEngine;
using Quatevik.Async;
using SlapNetwork.Impl.Steam;
using SlapNetwork.Impl;
using SlapNetwork.Impl.Photon;

namespace SlapNetwork
{
    public static class SlapNet
    {
        /// <summary>
        /// Each Make method is called once, from the static constructor.
        /// </summary>
        interface IPlatform
        {
            IApplication MakeApplication();
            IInvites MakeInvites();
            IPlatformInterface MakePlatformInterface();
            INetwork MakeNetwork();
        }
        class DefaultPlatform : IPlatform
        {
            /// <summary>
            /// Created once in the constructor and returned unchanged by MakeNetwork, so invites
            /// and callers share this instance.
            /// </summary>
            INetwork network;
            public DefaultPlatform()
            {
                this.network = new SlapNetwork.Impl.Photon.Network();
            }
            public IApplication MakeApplication()
            {
                return new DummyApplicationImpl();
            }

            public IInvites MakeInvites()
            {
                return new SteamLidgrenInvitesImpl(network);
            }

            public INetwork MakeNetwork()
            {
                return network;
            }

            public IPlatformInterface MakePlatformInterface()
            {
                var steam = true;
                return new DummyPlatformInterface("1337", Steamworks.SteamFriends.GetPersonaName(), "platform.example", "", steam, "127.0.0.1", 6060, null);
            }
        }

        class SteamPlatform : IPlatform
        {
            INetwork network;

            /// <summary>
            /// Initializes the Steam message pump and returns a SteamPlatform only when IsInited
            /// reports success; otherwise it logs and falls back to DefaultPlatform.
            /// </summary>
            public static IPlatform Create()
            {
                var pump = SteamNetworkMessagePump.Instance;
                pump.Init();
                if (pump.IsInited)
                {
                    return new SteamPlatform();
                }
                Debug.Log("Steamworks failed to init properly, using fallback platform interfaces");
                return new DefaultPlatform();
            }
            private SteamPlatform()
            {
                // Built with SteamPhotonUserStats, unlike the parameterless Photon network of
                // DefaultPlatform.
                this.network = new SlapNetwork.Impl.Photon.Network(new SteamPhotonUserStats());
            }
            public INetwork MakeNetwork()
            {
                // Returns a new wrapper on each call, while MakeInvites receives the unwrapped
                // network.
                return new SteamNetworkLayerImpl(network);
            }

            public IApplication MakeApplication()
            {
                return new SteamApplicationImpl();
            }

            public IInvites MakeInvites()
            {
                return new SteamLidgrenInvitesImpl(network);
            }

            public IPlatformInterface MakePlatformInterface()
            {
                return new SteamPlatformInterfaceImpl(true);
            }
        }

        /// <summary>
        /// These fields are set only by the static constructor and are never reassigned in this
        /// class.
        /// </summary>
        static IPlatform currPlatform;

        static IApplication currApplication;
        static IInvites currInvites;
        static IPlatformInterface currPlatformItc;
        static INetwork currNetwork;

        /// <summary>
        /// Steam is tried only when it reports running. A failed pump init is handled inside
        /// SteamPlatform.Create.
        /// </summary>
        static IPlatform MakePlatform()
        {
            if (SteamNetworkImpl.IsSteamRunning)
            {
                return SteamPlatform.Create();
            }
            return new DefaultPlatform();
        }

        public static IApplication GetApplication()
        {
            return currApplication;
        }

        public static IInvites GetInvites()
        {
            return currInvites;
        }

        public static IPlatformInterface GetPlatform()
        {
            return currPlatformItc;
        }

        public static INetwork GetNetwork()
        {
            return currNetwork;
        }

        

        /// <summary>
        /// Runs when Unity loads. As the first access to SlapNet, it also triggers the static
        /// constructor, so the platform is chosen at load time.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        public static bool EnsurePump()
        {
            return SlapNetMessagePump.EnsureInstance();
        }

        public static Job<T> PushToUnityThread<T>(T value)
        {
            return SlapNetMessagePump.PushToUnity(value);
        }

        public static Job<T> PushToUnityThread<T, U>(U arg, Func<U, T> job)
        {
            return SlapNetMessagePump.PushToUnity(arg, job);
        }

        public static Job<T> FailOnUnityThread<T>(Exception err)
        {
            return SlapNetMessagePump.FailOnUnity<T>(err);
        }

        public static void RunOnUnityThread(Action func)
        {
            SlapNetMessagePump.RunOnUnity(func);
        }

        /// <summary>
        /// currPlatform must be assigned before the four Make calls, since each service comes from
        /// it.
        /// </summary>
        static SlapNet() {
            currPlatform = MakePlatform();
            currApplication = currPlatform.MakeApplication();
            currInvites = currPlatform.MakeInvites();
            currPlatformItc = currPlatform.MakePlatformInterface();
            currNetwork = currPlatform.MakeNetwork();
        }
    }
}
