/*
 * Keeps a set of blocked user ids and converts it to and from one compact form: a variable-length
 * count followed by each id as an ASCII string. Serialize and Deserialize wrap that form in Base64
 * text, using static streams that all instances share, each guarded by its own lock. Write and
 * Read put the same sequence onto a stream the caller supplies. The mutators raise OnChange only
 * when the set actually changes, and loading never raises it.
 */
using System.Collections.Generic;

namespace Melvorio
{
    public class OnlineBlockList : IFastSerializable
    {
        /// <summary>
        /// Shared by every instance, so Serialize locks it to keep concurrent calls from
        /// interleaving their writes.
        /// </summary>
        static FastOutStream OutStream = new FastOutStream(32);
        static FastInStream InStream = new FastInStream();

        HashSet<string> blockedUsers = new HashSet<string>();

        public OnlineBlockList() {}
        /// <summary>
        /// Copies only the ids; subscribers to the source's OnChange are not carried over.
        /// </summary>
        public OnlineBlockList(OnlineBlockList source) {
            this.blockedUsers = new HashSet<string>(source.blockedUsers);

        }

        public string Serialize() {
            lock (OutStream) {
                OutStream.Clear();
                OutStream.WriteVariableUInt32((uint) blockedUsers.Count);
                // HashSet enumeration order is unspecified, so the order of ids in the output is
                // not fixed. Deserialize reads them back into a set, so the order doesn't matter.
                foreach (var s in blockedUsers) {
                    OutStream.WriteAscii(s);
                }
                return OutStream.ToBase64String();
            }
          
        }

        public void Deserialize(string data) {
            lock (InStream) {
                InStream.AssignBase64(data);
                // Replaces the contents instead of merging with them, and raises no OnChange.
                this.blockedUsers.Clear();
                var n = (int)InStream.ReadVariableUInt32();
                for (int i = 0; i < n; i++) {
                    this.blockedUsers.Add(InStream.ReadAscii());
                }
            }
            
        }

        public event System.Action<OnlineBlockList> OnChange;

        public void BlockUser(string userid) {
            // Add returns false for an id that is already present, so blocking the same user twice
            // notifies nobody.
            if (blockedUsers.Add(userid)) {
                SignalChange();
            }
        }

        public void BlockUser(OnlineLobby.User user) {
            this.BlockUser(user.UserHash);
        }


        public void UnblockUser(string userid) {
            if (blockedUsers.Remove(userid)) {
                SignalChange();
            }
        }
        public void UnblockUser(OnlineLobby.User user) {
            this.UnblockUser(user.UserHash);
        }

        public void Clear() {
            // This check keeps Clear from notifying when the list is already empty.
            if (blockedUsers.Count > 0) {
                blockedUsers.Clear();
                SignalChange();
            }
        }

        public bool IsBlocked(OnlineLobby.User user) {
            return blockedUsers.Contains(user.UserHash);
        }

        void SignalChange() {
            if (this.OnChange != null) {
                this.OnChange(this);
            }
        }

        public void Write(FastOutStream writer) {
            writer.WriteVariableUInt32((uint) blockedUsers.Count);
            foreach (var s in blockedUsers) {
                writer.WriteAscii(s);
            }
        }

        public void Read(FastInStream reader) {
            var n = (int)reader.ReadVariableUInt32();
            this.blockedUsers.Clear();
            for (int i = 0; i < n;i++) {
                this.blockedUsers.Add(reader.ReadAscii());
            }
        }
    }
}
