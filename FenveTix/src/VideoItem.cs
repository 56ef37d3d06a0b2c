namespace FenveTix
{
    /// <summary>
    /// Item taken in by an <see cref="ISyncEngine"/>.
    /// </summary>
    public class VideoItem
    {
    }
}
