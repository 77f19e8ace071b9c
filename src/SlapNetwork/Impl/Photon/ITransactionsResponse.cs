 

/*
 * Transaction reply: Resolve with an object, or Reject with code and message strings.
 */
namespace SlapNetwork.Impl.Photon

{
    public interface ITransactionsResponse

    {

        void Resolve(object data);



        void Reject(string code, string message);

    }

}
