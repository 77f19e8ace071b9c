/*
 * Achievement backend contract: start up, clear, and update from string-keyed achieved flags.
 */
using System.Collections.Generic;

 

namespace Melvorio

{

    public interface IAchievementPlatform

    {

        void StartupAchievements();



        void ClearAchievements();



        void UpdateAchievements(Dictionary<string, bool> achieved);

    }

}
