/*
 * Start and end hooks: a GameRunner on start, an IGameResult on end.
 */
namespace Melvorio

{

    public interface IGameEvents

    {

        void GameStarted(GameRunner runner);



        void GameEnded(IGameResult results);

    }

}
