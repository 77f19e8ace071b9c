/*
 * Return choices from the results flow, implicitly valued 0 (Quit) to 3 (GoToMenu).
 */
namespace Melvorio

{

    public enum ResultsReturnMode

    {

        Quit,

        Rematch,

        SelectCharacter,

        GoToMenu

    }

}
