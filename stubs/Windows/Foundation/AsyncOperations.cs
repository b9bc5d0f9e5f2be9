// A stand-in for the Windows Runtime API Windows.Foundation (IAsyncOperation, IAsyncOperationWithProgress and
// AsyncOperationProgressHandler), holding only what the NorroNix app awaits, cancels and watches. Each operation
// here is a .NET Task underneath: the work that Tesseract and SANE's scanimage do for the stand-in runs in it.
namespace Windows.Foundation;

/// <summary>Work that ends with a <typeparamref name="TResult"/>; awaited through
/// <see cref="System.WindowsRuntimeSystemExtensions"/>.</summary>
public interface IAsyncOperation<TResult>
{
    /// <summary>The task doing the work. Internal, so only this library makes operations.</summary>
    internal Task<TResult> Task { get; }
}

/// <summary>Work that ends with a <typeparamref name="TResult"/>, reports <typeparamref name="TProgress"/>
/// on the way, and can be cancelled.</summary>
public interface IAsyncOperationWithProgress<TResult, TProgress>
{
    /// <summary>Called with each progress report from then on; reports made before it is set are not repeated.</summary>
    AsyncOperationProgressHandler<TResult, TProgress>? Progress { get; set; }

    /// <summary>Asks the work to stop. Awaiting it then throws <see cref="TaskCanceledException"/>, unless it had
    /// already finished.</summary>
    void Cancel();

    internal Task<TResult> Task { get; }
}

/// <summary>Receives the progress of an <see cref="IAsyncOperationWithProgress{TResult, TProgress}"/>.</summary>
public delegate void AsyncOperationProgressHandler<TResult, TProgress>(
    IAsyncOperationWithProgress<TResult, TProgress> asyncInfo, TProgress progressInfo);

/// <summary>An operation over a task that is already running.</summary>
internal sealed class TaskOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
{
    Task<TResult> IAsyncOperation<TResult>.Task => task;

    /// <summary>Runs <paramref name="work"/> on the thread pool.</summary>
    public static TaskOperation<TResult> Run(Func<TResult> work) => new(System.Threading.Tasks.Task.Run(work));

    public static TaskOperation<TResult> Run(Func<Task<TResult>> work) => new(System.Threading.Tasks.Task.Run(work));
}

/// <summary>An operation that runs on the thread pool with a cancellation token and a progress callback.</summary>
internal sealed class TaskOperationWithProgress<TResult, TProgress> : IAsyncOperationWithProgress<TResult, TProgress>
{
    readonly CancellationTokenSource _cancel = new();
    readonly Task<TResult> _task;

    /// <param name="work">Takes the report callback and the token; ends by throwing
    /// <see cref="OperationCanceledException"/> when the token stops it.</param>
    public TaskOperationWithProgress(Func<Action<TProgress>, CancellationToken, Task<TResult>> work)
    {
        CancellationToken token = _cancel.Token;
        var outcome = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _task = outcome.Task;
        System.Threading.Tasks.Task.Run(async () =>
        {
            try { outcome.TrySetResult(await work(Report, token).ConfigureAwait(false)); }
            // A cancelled operation is awaited as a TaskCanceledException, whatever the work threw when it stopped.
            catch (OperationCanceledException) when (token.IsCancellationRequested) { outcome.TrySetCanceled(token); }
            catch (Exception error) { outcome.TrySetException(error); }
        });
    }

    public AsyncOperationProgressHandler<TResult, TProgress>? Progress { get; set; }

    Task<TResult> IAsyncOperationWithProgress<TResult, TProgress>.Task => _task;

    /// <summary>Cancels the token the work watches; once the work has ended nothing watches it.</summary>
    public void Cancel() => _cancel.Cancel();

    void Report(TProgress value) => Progress?.Invoke(this, value);
}
