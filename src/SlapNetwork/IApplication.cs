 

/*
 * Two application hooks: a parameterless Init and a bool IsAppOwned query.
 */
namespace SlapNetwork

{
    public interface IApplication

    {

        void Init();



        bool IsAppOwned();

    }

}
