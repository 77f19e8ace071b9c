using System;
using System.Collections.Generic;
using Photon.Realtime;
using Quatevik.Async;

namespace SlapNetwork.Impl.Photon {
    /// <summary>
    /// A user of the Photon back end, named by its Photon user id. While the user is in the same
    /// room it carries that room's Player; its data comes through transactions with that player.
    /// The local client's user answers from the local platform and stats instead.
    /// </summary>
    public class SlapnetPhotonUser : IUser {
        public const string NameKey = "__name";

        private Network network;

        public SlapnetPhotonUser(string id, Network network) {
            UserId = id;
            this.network = network;
        }

        public string UserId { get; private set; }

        public Player Player { get; private set; }

        public void SetPlayer(Player player) {
            Player = player;
        }

        private Client LocalClient { get { return network.GetClientForUser(this); } }

        private Job<T> NotInRoom<T>() {
            return Job<T>.Rejected(new Exception("User " + UserId + " is not in the room"));
        }

        public Job<TextureData> GetAvatar() {
            var client = LocalClient;
            if (client != null) {
                return client.Platform.GetAvatar();
            }
            return network.RequestAvatar(this);
        }

        public Job<string> GetUsername() {
            var client = LocalClient;
            if (client != null) {
                return client.Platform.GetUsername();
            }
            if (Player == null) {
                return NotInRoom<string>();
            }
            object name;
            Player.CustomProperties.TryGetValue(NameKey, out name);
            return Job<string>.Resolved(name as string ?? UserId);
        }

        public Job<string> GetFullUserId() {
            var client = LocalClient;
            if (client != null) {
                return client.Platform.GetPlatformId();
            }
            if (Player == null) {
                return NotInRoom<string>();
            }
            return network.SendTransaction(TransactionType.RequestPlatformId, Player, null).Then(id => (string)id);
        }

        public Job<UserData> GetUserData(UserDataRequest request) {
            if (LocalClient != null) {
                return Job<UserData>.Resolved(network.GetLocalUserData(request));
            }
            if (Player == null) {
                return NotInRoom<UserData>();
            }
            var keys = new object[] { request.ints.ToArray(), request.floats.ToArray() };
            return network.SendTransaction(TransactionType.RequestUserdata, Player, keys).Then(res => {
                var values = (object[])res;
                var ints = (int[])values[0];
                var floats = (float[])values[1];
                var data = new UserData();
                for (int i = 0; i < ints.Length; i++) {
                    data.AddInt(request.ints[i], ints[i]);
                }
                for (int i = 0; i < floats.Length; i++) {
                    data.AddFloat(request.floats[i], floats[i]);
                }
                return data;
            });
        }

        /// <summary>
        /// Answers a RequestUserdata transaction: the request holds the int keys and the float keys,
        /// the answer their values in the same order.
        /// </summary>
        public static object PrepareUserData(IUserStats stats, object request) {
            var keys = (object[])request;
            var intKeys = (string[])keys[0];
            var floatKeys = (string[])keys[1];
            var ints = new int[intKeys.Length];
            for (int i = 0; i < ints.Length; i++) {
                ints[i] = stats.GetIntStat(intKeys[i]);
            }
            var floats = new float[floatKeys.Length];
            for (int i = 0; i < floats.Length; i++) {
                floats[i] = stats.GetFloatStat(floatKeys[i]);
            }
            return new object[] { ints, floats };
        }
    }

    /// <summary>
    /// One SlapnetPhotonUser per Photon user id, so users compare by reference.
    /// </summary>
    public static class SlapnetUserLookup {
        private static Dictionary<string, SlapnetPhotonUser> users = new Dictionary<string, SlapnetPhotonUser>();

        public static SlapnetPhotonUser Get(string id, Network network) {
            SlapnetPhotonUser user;
            if (!users.TryGetValue(id, out user)) {
                users[id] = user = new SlapnetPhotonUser(id, network);
            }
            return user;
        }
    }
}
