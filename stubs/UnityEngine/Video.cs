// Stand-in for Unity's VideoPlayer: holds its url and time. There is no decoder here, so a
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

        public void Prepare() { }
        public void Play() { }
        public void Pause() { }
    }
}
