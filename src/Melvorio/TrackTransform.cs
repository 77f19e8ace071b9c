using Pool;
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// A point that follows a bone: the bone's local offset point plus a world offset. boneid -1
    /// means no bone.
    /// </summary>
    public struct TrackTransformData
    {
        public int boneid;
        public Vector3 localoffset;
        public Vector3 worldoffset;

        public static TrackTransformData Default
        {
            get { return new TrackTransformData { boneid = -1 }; }
        }

        public Vector3 GetPoint(Transform bone)
        {
            return bone.TransformPoint(localoffset) + worldoffset;
        }
    }

    /// <summary>
    /// A point that follows a transform; pooled by TrackTransformPool for tracking FX.
    /// </summary>
    [System.Serializable]
    public class TrackTransform
    {
        public Transform track;
        public Vector3 localoffset;
        public Vector3 worldoffset;

        public Vector3 GetPoint()
        {
            return track.TransformPoint(localoffset) + worldoffset;
        }
    }

    public static class TrackTransformPool
    {
        private static ObjectPool<TrackTransform> _pool = new ObjectPool<TrackTransform>(new TrackTransformMaker(), 64);

        public static TrackTransform GetObject()
        {
            return _pool.GetObject();
        }

        /// <summary>
        /// Drops the tracked transform so the pool holds no scene object.
        /// </summary>
        public static void PutObject(TrackTransform o)
        {
            o.track = null;
            _pool.PutObject(o);
        }

        class TrackTransformMaker : ObjectGenerator<TrackTransform>
        {
            public override TrackTransform MakeObject()
            {
                return new TrackTransform();
            }
        }
    }
}
