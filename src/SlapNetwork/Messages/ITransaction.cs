/*
 * Carries a read-write short TransId, so ids range from -32768 to 32767.
 */
namespace SlapNetwork.Messages

{
    public interface ITransaction

    {

        short TransId

        {

            get;

            set;

        }

    }

}
