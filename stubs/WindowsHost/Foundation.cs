// Stand-in for Windows.Foundation (WinRT): the typed event delegate, and AsTask for the
// operations of these stand-ins, which are already Tasks.
namespace Windows.Foundation;

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

public static class AsyncOperationExtensions
{
    public static Task<TResult> AsTask<TResult>(this Task<TResult> operation) => operation;
}
