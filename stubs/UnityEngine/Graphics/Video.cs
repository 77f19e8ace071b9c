// Stand-in for UnityEngine.Video's VideoPlayer and VideoClip (Unity is not available here): nothing is shown;
// the player holds its clip and its handlers.
namespace UnityEngine.Video
{
    public class VideoClip : Object
    {
    }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public VideoClip clip;
        public void Play()
        {
        }

        public void Stop()
        {
        }
    }
}
