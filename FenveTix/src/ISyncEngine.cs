/*
 * Declares a sync engine whose single operation takes in video items.
 */
namespace FenveTix
{
    public interface ISyncEngine
    {
        void Ingest(VideoItem item);
    }
}
