/*
 * Handles one typed transaction from a Photon Player, given an ITransactionsResponse for the
 * reply.
 */
using Photon.Realtime;



namespace SlapNetwork.Impl.Photon

{
    public interface ITransactionHandler

    {

        void HandleTransaction(Player requester, TransactionType type, object data, ITransactionsResponse resp);

    }

}
