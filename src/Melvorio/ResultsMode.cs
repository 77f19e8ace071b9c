/*
 * Selects how IGameResult.DisplayResults presents results; members are implicitly valued 0 to 3.
 */
namespace Melvorio

{

    public enum ResultsMode

    {

        Normal,

        Online,

        Arcade,

        GameOver

    }

}
