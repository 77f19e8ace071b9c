using System;



namespace Melvorio

{

    /// <summary>
    /// The result of a finished game. WinnerIndex can return -1, so check for it before indexing
    /// players.
    /// </summary>
    public interface IGameResult

    {

        GameRunner Runner

        {

            get;

        }



        GameRunner.EndMode EndMode

        {

            get;

        }



        GameRunner.ErrorMode Error

        {

            get;

        }



        /// <summary>

        /// Gets index of first player on winning team.

        /// Returns -1 if the game failed or próvided no winning team.

        /// </summary>

        /// <returns>Index of winning player or -1.</returns>

        int WinnerIndex();



        GameResults FullResults

        {

            get;

        }



        void DisplayResults(ResultsMode mode, Action<ResultsReturnValue> onDone);

        void Clear();

    }

}
