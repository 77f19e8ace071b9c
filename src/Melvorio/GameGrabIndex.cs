/*
 * Records which agent index is grabbing which. RegisterGrab first removes every pair involving
 * either index, so each index appears in at most one pair. The queries search the list with small
 * comparer objects passed to ArrayUtility.FindValue. They treat a result whose two indices are
 * equal as no grab, so a pair an index forms with itself never reads as a grab.
 */
using System.Collections.Generic;

namespace Melvorio
{
    public class GameGrabIndex
    {
        List<GrabIndex> CurrentGrabs = new List<GrabIndex>();

        public struct GrabIndex
        {
            public int Grabbing;
            public int Grabbed;

            public GrabIndex(int grabbing, int grabbed)
            {
                Grabbing = grabbing;
                Grabbed = grabbed;
            }

            public bool GUAInvolved(int ga)
            {
                return Grabbing == ga || Grabbed == ga;
            }

            public bool Valid()
            {
                return !(Grabbed == Grabbing);
            }
        }

        /// <summary>
        /// Copies the pairs by value, since GrabIndex is a struct, so later changes to either list
        /// do not affect the other.
        /// </summary>
        public void CopyState(GameGrabIndex grabs)
        {
            CurrentGrabs.Clear();
            CurrentGrabs.AddRange(grabs.CurrentGrabs);
        }

        public void ClearGrabs()
        {
            CurrentGrabs.Clear();
        }

        public void UnGrab(int ga)
        {
            // Walks backward so RemoveAt does not skip the next pair, and removes pairs where ga
            // is on either side.
            for(int i = CurrentGrabs.Count - 1; i > -1; --i)
            {
                if(CurrentGrabs[i].GUAInvolved(ga))
                {
                    CurrentGrabs.RemoveAt(i);
                }
            }
        }

        public void RegisterGrab(int grabbing, int grabbed)
        {
            UnGrab(grabbing);
            UnGrab(grabbed);

            CurrentGrabs.Add(new GrabIndex(grabbing, grabbed));
        }

        /// <summary>
        /// Stateless comparers, each with one shared instance, that choose which side of a pair
        /// must match the searched index.
        /// </summary>
        class GrabsGUAInvolved : IValueComparer<GrabIndex, int>
        {
            public static GrabsGUAInvolved Instance = new GrabsGUAInvolved();

            public bool Equals(GrabIndex obj, int value)
            {
                return obj.GUAInvolved(value);
            }
        }

        class GrabsGrabbed : IValueComparer<GrabIndex, int>
        {
            public static GrabsGrabbed Instance = new GrabsGrabbed();

            public bool Equals(GrabIndex obj, int value)
            {
                return obj.Grabbed == value;
            }
        }

        class GrabsGrabbing : IValueComparer<GrabIndex, int>
        {
            public static GrabsGrabbing Instance = new GrabsGrabbing();

            public bool Equals(GrabIndex obj, int value)
            {
                return obj.Grabbing == value;
            }
        }

        public bool InGrab(int ga)
        {
            return ArrayUtility.FindValue(CurrentGrabs, ga, GrabsGUAInvolved.Instance).Valid();
        }

        public bool Grabbed(int ga)
        {
            return ArrayUtility.FindValue(CurrentGrabs, ga, GrabsGrabbed.Instance).Valid();
        }

        public bool Grabbing(int ga)
        {
            return ArrayUtility.FindValue(CurrentGrabs, ga, GrabsGrabbing.Instance).Valid();
        }

        public bool InGrabWithEachOther(int a, int b)
        {
            // Example: with 3 grabbing 5, a = 5 checks that b is 3, and a = 3 checks that b is 5.
            var x = ArrayUtility.FindValue(CurrentGrabs, a, GrabsGUAInvolved.Instance);
            if (x.Valid())
            {
                return x.Grabbed == a ? x.Grabbing == b : x.Grabbed == b;
            }

            return false;
        }

        /// <summary>
        /// On a miss, the out value is -1.
        /// </summary>
        public bool TryGetGrabbed(int grabbing, out int grabbed)
        {
            var x = ArrayUtility.FindValue(CurrentGrabs, grabbing, GrabsGrabbing.Instance);
            if(x.Valid())
            {
                grabbed = x.Grabbed;
                return true;
            }
            grabbed = -1;
            return false;
        }

        public bool TryGetGrabbing(int grabbed, out int grabbing)
        {
            var x = ArrayUtility.FindValue(CurrentGrabs, grabbed, GrabsGrabbed.Instance);
            if(x.Valid())
            {
                grabbing = x.Grabbing;
                return true;
            }
            grabbing = -1;
            return false;
        }

        public bool TryGetInvolvedGrab(int ga, out GrabIndex gi)
        {
            gi = ArrayUtility.FindValue(CurrentGrabs, ga, GrabsGUAInvolved.Instance);
            return gi.Valid();
        }
    }
}
