/*
 * Holds one chapter of a book; the site classes set ID, Title and DownUrl and leave the other
 * members unset.
 */
namespace CYDERA.Framework.Ting
{
    public class Sound
    {
        public int ID { get; set; }

        public string Title { get; set; }

        public string Performer { get; set; }

        public string LocalPath { get; set; }

        public string DownUrl { get; set; }

        public int Status { get; set; }

        public string Error { get; set; }
    }
}
