// Stand-in for NAudio.Lame.ID3TagData.
// Written from the project's callers only (Recording.cs sets these text fields before it opens
// an MP3 file).
namespace NAudio.Lame
{
    public class ID3TagData
    {
        public string Title;
        public string Artist;
        public string Album;
        public string Year;
        public string Comment;
        public string Genre;
        public string Subtitle;
    }
}
