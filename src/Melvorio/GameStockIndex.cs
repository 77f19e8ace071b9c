/*
 * Stores stock counts for eight slots and applies KO losses to them. A critical KO takes two
 * stocks and any other KO one, and counts never go below zero. LostAllStocks is reported to the
 * match stats only when a slot drops from above zero to zero.
 */
using System;

namespace Melvorio
{
    public class GameStockIndex
    {
        public int[] stocks = new int[8];

        public void CopyState(GameStockIndex stock)
        {
            // Copies exactly eight counts from the other index.
            Array.Copy(stock.stocks, stocks, 8);
        }

        public void LoseStocks(SAEventKO.KO kotype, int playerindex, GameInstance context)
        {
            if (playerindex >= 0 && playerindex < 8)
            {
                int initialStock = stocks[playerindex];
                if (kotype == SAEventKO.KO.critical)
                {
                    stocks[playerindex] -= 2;
                } else {
                    stocks[playerindex]--;
                }

                if (stocks[playerindex] < 0)
                {
                    stocks[playerindex] = 0;
                }

                // Example: 1 stock and a critical KO gives -1, clamped to 0, so LostAllStocks is
                // reported. A KO on a slot already at 0 reports nothing.
                if(initialStock > 0 && stocks[playerindex] == 0) {
                    context.stats.LostAllStocks(playerindex);
                }
            }
        }

        /// <summary>
        /// Returns 0 for an index outside 0 to 7, the same value as an empty slot.
        /// </summary>
        public int GetStockCount(int index)
        {
            if (index >= 0 && index < 8)
            {
                return stocks[index];
            }
            return 0;
        }

        public void SetStock(int index, int stockCount)
        {
            if (index < 0 || index >= stocks.Length)
            {
                return;
            }
            stocks[index] = stockCount;
        }
        
        public void SetAllStocks(int stockCount)
        {
            for (int i = 0; i < stocks.Length; i++)
            {
                stocks[i] = stockCount;
            }
        }

        /// <summary>
        /// Clamps at zero like LoseStocks, but never reports LostAllStocks. A negative stockCount
        /// adds stocks.
        /// </summary>
        public void RemoveStock(int index, int stockCount)
        {
            if (index < 0 || index >= stocks.Length)
            {
                return;
            }
            stocks[index] -= stockCount;
            if (stocks[index] < 0)
            {
                stocks[index] = 0;
            }
        }
    }
}
