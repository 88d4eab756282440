// Stand-in for Unity's VideoPlayer: holds its url, time and play state. There is no decoder here, so a
// video is never prepared (the mod's "didn't open" path reports it).
namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour
    {
        public string url { get; set; }
        public double time { get; set; }
        public double length => 0d;
        public bool isPrepared => false;
        public bool canSetTime => true;
        public bool isPlaying { get; private set; }

        public void Prepare() { }
        public void Play() => isPlaying = true;
        public void Pause() => isPlaying = false;
    }
}
