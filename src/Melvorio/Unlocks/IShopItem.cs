 

/*
 * One shop entry, exposing its ShopItem.Info and a Buy method that returns a Job.
 */
using Quatevik.Async;

 

namespace Melvorio.Unlocks

{
    public interface IShopItem

    {

        ShopItem.Info ItemInfo

        {

            get;

        }



        Job Buy();

    }

}
