/*
 * Exposes a MessageMeta, the type that both serializer interfaces take.
 */
using Quatevik.Async;



namespace SlapNetwork.Messages

{
    public interface IConnectionData

    {

        MessageMeta GetMessageMeta();

    }

}
