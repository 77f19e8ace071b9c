using System;



 

namespace SlapNetwork

{
    /// <summary>
    /// Filter builder for IClient.ListLobbies. Filters added here stay in place until Clear is
    /// called.
    /// </summary>
    public interface ILobbySearchParams

    {

        void AddStringFilter(string key, string value, LobbySearchParams.StringComparison comp);



        void AddIntFilter(string key, int value, LobbySearchParams.NumComparison comp);



        /// <summary>
        /// Limits results to lobbies with at least minSlots open slots.
        /// </summary>
        void SetMinimumSlotsFilter(int minSlots);



        void SetDistanceFilter(LobbySearchParams.DistanceMode mode);



        /// <summary>

        /// Set one of the keys contained in the filters for sorting

        /// results by the server.

        /// </summary>

        void AddSorting(string byKey, bool desc);



        /// <summary>

        /// Set one of the keys contained in the filters for sorting

        /// results by the server.

        /// </summary>

        void AddSorting(string byKey, int nearValue, bool desc);



        /// <summary>
        /// Caps how many lobbies the search returns.
        /// </summary>
        void SetMaxResults(int maxResults);



        void Clear(); // Clear current filters

    }

}
