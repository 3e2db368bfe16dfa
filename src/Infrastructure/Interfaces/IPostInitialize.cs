namespace Alsaren.Infrastructure.Interfaces
{
    /// <summary>
    /// Services that need the other services registered before they start.
    /// </summary>
    public interface IPostInitialize
    {
        void PostInitialize();
    }
}
