// Stand-in for UnityEngine.Video's VideoPlayer and VideoClip (Unity is not available here): nothing is shown;
// the player holds its clip.
namespace UnityEngine.Video
{
    public class VideoClip : Object
    {
    }

    public class VideoPlayer : Behaviour
    {
        public VideoClip clip;
        public void Play()
        {
        }

        public void Stop()
        {
        }
    }
}
