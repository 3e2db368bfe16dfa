namespace System.Windows.Threading
{
    public enum VDispatcherPriority
    {
        ContextIdle,
        Background,
        Normal,
        Send
    }
}
