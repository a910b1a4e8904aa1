// Stand-in for the host application's base types: only the types and members that the plug-in,
// the example and the tests use.
namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>
    /// Event data that carries one value.
    /// </summary>
    public class EventArgs<T> : System.EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    /// <summary>
    /// The host's state of a processing task.
    /// </summary>
    public enum TaskState
    {
        Unknown,
        Removed,
        Available,
        Failed,
        Completed,
        Processing,
        Pending
    }
}
