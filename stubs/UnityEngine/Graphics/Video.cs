// Stand-in for UnityEngine.Video's VideoPlayer and VideoClip (Unity is not available here): nothing is shown;
// the player holds its clip and whether the code asked it to play.
namespace UnityEngine.Video
{
    public class VideoClip : Object
    {
    }

    public class VideoPlayer : Behaviour
    {
        public VideoClip clip;
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = true;

        public void Stop() => isPlaying = false;
    }
}
