namespace Alsaren.Infrastructure.Logs
{
    /// <summary>
    /// Writes the cloud SDK's log lines into the program log.
    /// </summary>
    public class TraceLogEngine : Alsaren.IUS.Common.Log.ILogEngine
    {
        public void Write(string message)
        {
            Logger.WriteLine("[vCloud SDK] {0}", message);
        }
    }
}
