namespace Alsaren.Models.IO
{
    /// <summary>
    /// The storer of images for the tutorial (cloud demonstrating) server: store checks are
    /// registered for this kind of storer.
    /// </summary>
    public class ToRtServerStorer
    {
    }
}
