/*
 * Collects lobby search criteria (string and integer filters, sort orders, a minimum slot count, a
 * result cap and a distance mode) in public lists and fields that callers fill through the Add and
 * Set methods. Enum arguments are stored as bytes and cast back to their enum types by read-only
 * properties. ToString renders the whole set as indented text, and Clear resets everything so the
 * same instance can be reused for a new search.
 */
using ExitGames.Client.Photon;
using System;
using System.Collections.Generic;
using System.Text;

namespace SlapNetwork.Impl
{
    public class SlapLobbySearchParams : LobbySearchParams, ILobbySearchParams
    {
        /// <summary>
        /// The comparison is kept as a byte, and Comp casts it back to the enum, so a stored value
        /// with no matching member reads back as an unnamed number.
        /// </summary>
        public struct StringSearch
        {
            public string key;
            public string value;
            public byte comp;

            public LobbySearchParams.StringComparison Comp
            {
                get
                {
                    return (LobbySearchParams.StringComparison)this.comp;
                }
            }

            public StringSearch(string key, string value, LobbySearchParams.StringComparison comp)
            {
                this.key = key;
                this.value = value;
                this.comp = (byte)comp;
            }
        }

        /// <summary>
        /// Follows the same byte-storage pattern as StringSearch, using the numeric comparison
        /// enum.
        /// </summary>
        public struct IntSearch
        {
            public string key;
            public int value;
            public byte comp;

            public LobbySearchParams.NumComparison Comp
            {
                get
                {
                    return (LobbySearchParams.NumComparison)this.comp;
                }
            }

            public IntSearch(string key, int value, LobbySearchParams.NumComparison comp)
            {
                this.key = key;
                this.value = value;
                this.comp = (byte)comp;
            }
        }

        /// <summary>
        /// Asc is zero, so it means only that Desc is absent. The bits combine, so NearValue with
        /// Desc is 3.
        /// </summary>
        [Flags]
        public enum SortFlags : int
        {
            Asc = 0,
            Desc = 1,
            NearValue = 2
        }

        public struct SortData
        {
            public string key;
            public int nearValue;
            public byte mode;

            public SortFlags Mode
            {
                get
                {
                    return (SortFlags)this.mode;
                }
            }

            /// <summary>
            /// nearValue defaults to 0 and is meaningful only when the NearValue bit is set.
            /// </summary>
            public SortData(string key, SortFlags mode, int nearValue = 0)
            {
                this.key = key;
                this.mode = (byte)mode;
                this.nearValue = nearValue;
            }
        }

        /// <summary>
        /// Entries keep their insertion order. Nothing removes duplicates or checks keys, so adding
        /// the same key twice keeps both entries.
        /// </summary>
        public List<StringSearch> strings = new List<StringSearch>();

        public List<IntSearch> ints = new List<IntSearch>();

        public List<SortData> sortings = new List<SortData>();

        public int minSlots;

        public int maxResults;

        /// <summary>
        /// Stores a DistanceMode as a byte. It is zero until SetDistanceFilter is called and again
        /// after Clear.
        /// </summary>
        public byte distanceFilter;

        public LobbySearchParams.DistanceMode DistanceFilter
        {
            get
            {
                return (LobbySearchParams.DistanceMode)this.distanceFilter;
            }
        }

        /// <summary>
        /// Writes one line for each scalar setting, then a header and one indented line for each
        /// list entry. A plain descending sort on "score" prints "  score -&gt; 0 : Desc", and a
        /// NearValue with Desc sort prints "Desc, NearValue" because of the Flags attribute.
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("minSlots: " + this.minSlots.ToString());
            stringBuilder.AppendLine("maxResults: " + this.maxResults.ToString());
            stringBuilder.AppendLine("distanceFilter: " + this.DistanceFilter.ToString());
            stringBuilder.AppendLine("strings:");
            foreach (StringSearch stringSearch in this.strings)
            {
                stringBuilder.AppendLine(string.Concat(new string[]
                {
                    "  ",
                    stringSearch.key,
                    " -> ",
                    stringSearch.value,
                    " : ",
                    stringSearch.Comp.ToString()
                }));
            }
            stringBuilder.AppendLine("ints:");
            foreach (IntSearch intSearch in this.ints)
            {
                stringBuilder.AppendLine("  " + intSearch.key + " -> " + intSearch.value.ToString() + " : " + intSearch.Comp.ToString());
            }
            stringBuilder.AppendLine("sortings:");
            foreach (SortData sortData in this.sortings)
            {
                stringBuilder.AppendLine("  " + sortData.key + " -> " + sortData.nearValue.ToString() + " : " + sortData.Mode.ToString());
            }
            return stringBuilder.ToString();
        }

        public void AddStringFilter(string key, string value, LobbySearchParams.StringComparison comp)
        {
            this.strings.Add(new StringSearch(key, value, comp));
        }

        public void AddIntFilter(string key, int value, LobbySearchParams.NumComparison comp)
        {
            this.ints.Add(new IntSearch(key, value, comp));
        }

        public void SetMinimumSlotsFilter(int minSlots)
        {
            this.minSlots = minSlots;
        }

        public void SetDistanceFilter(LobbySearchParams.DistanceMode mode)
        {
            this.distanceFilter = (byte)mode;
        }

        /// <summary>
        /// Stores a sort with nearValue 0 and only the direction bit, so mode is 0 for ascending or
        /// 1 for descending.
        /// </summary>
        public void AddSorting(string byKey, bool desc)
        {
            this.sortings.Add(new SortData(byKey, desc ? SortFlags.Desc : SortFlags.Asc, 0));
        }

        /// <summary>
        /// NearValue is always set and Desc is added on top. AddSorting("level", 10, true) stores
        /// mode 3 with nearValue 10.
        /// </summary>
        public void AddSorting(string byKey, int nearValue, bool desc)
        {
            SortFlags sortFlags = SortFlags.NearValue;
            if (desc)
            {
                sortFlags |= SortFlags.Desc;
            }
            this.sortings.Add(new SortData(byKey, sortFlags, nearValue));
        }

        public void SetMaxResults(int maxResults)
        {
            this.maxResults = maxResults;
        }

        /// <summary>
        /// Empties the existing list instances rather than replacing them, and sets the three
        /// scalar fields back to zero.
        /// </summary>
        public void Clear()
        {
            this.strings.Clear();
            this.ints.Clear();
            this.sortings.Clear();
            this.maxResults = 0;
            this.minSlots = 0;
            this.distanceFilter = 0;
        }
    }
}
