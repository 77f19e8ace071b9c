 

/*
 * Receives coder settings as a CoderPropID array alongside an object array.
 */
namespace SevenZip

{
    public interface ISetCoderProperties

    {

        void SetCoderProperties(CoderPropID[] propIDs, object[] properties);

    }

}
