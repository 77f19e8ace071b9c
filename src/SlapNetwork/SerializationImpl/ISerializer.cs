/*
 * Writes an object into a Lidgren NetBuffer, or fills a target object from one, both guided by
 * MessageMeta.
 */
using Lidgren.Network;



namespace SlapNetwork.SerializationImpl

{

    internal interface ISerializer

    {

        void Serialize(object data, NetBuffer msg, MessageMeta meta);



        void Deserialize(object target, NetBuffer msg, MessageMeta meta);

    }

}
