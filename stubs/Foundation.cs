// Stand-in for Windows' asynchronous operation types (Windows.Foundation), which exist only on Windows.
namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Completed,
        Error
    }

    public delegate void AsyncOperationWithProgressCompletedHandler<TResult, TProgress>(
        IAsyncOperationWithProgress<TResult, TProgress> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
        AsyncOperationWithProgressCompletedHandler<TResult, TProgress> Completed { get; set; }

        TResult GetResults();
    }

    /// <summary>
    /// An operation that has finished when it is handed out: setting Completed calls the handler at once.
    /// </summary>
    internal class FinishedOperation<TResult, TProgress> : IAsyncOperationWithProgress<TResult, TProgress>
    {
        private readonly TResult _results;
        private readonly AsyncStatus _status;
        private AsyncOperationWithProgressCompletedHandler<TResult, TProgress> _completed;

        public FinishedOperation(TResult results, AsyncStatus status)
        {
            _results = results;
            _status = status;
        }

        public AsyncOperationWithProgressCompletedHandler<TResult, TProgress> Completed
        {
            get { return _completed; }
            set
            {
                _completed = value;
                value?.Invoke(this, _status);
            }
        }

        public TResult GetResults()
        {
            return _results;
        }
    }
}
