namespace Alsaren.Mode.Interfaces.Tutorials
{
    /// <summary>
    /// A course organ of the tutorials panel.
    /// </summary>
    public interface IOrgan
    {
        string Id { get; }

        string CategoryId { get; }
    }

    public interface ITutorialsService
    {
        /// <summary>
        /// The organ whose course is selected, or null.
        /// </summary>
        IOrgan SelectedOrgan { get; }
    }
}
