/*
 * Single-value counterpart: Write puts a value into a NetBuffer, and Read returns one as an
 * object.
 */
using Lidgren.Network;



namespace SlapNetwork.SerializationImpl

{

    internal interface IValueSerializer

    {

        void Write(object value, NetBuffer msg, MessageMeta meta);



        object Read(NetBuffer msg, MessageMeta meta);

    }

}
