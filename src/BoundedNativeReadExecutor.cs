/*
 * Runs a blocking native read on its own background thread with a chosen COM apartment state,
 * allowing only one read at a time and bounding how long the caller waits. A caller arriving while
 * a read is in progress fails at once with "provider_busy". A caller whose wait passes the timeout
 * fails with "provider_timeout". The gate is released only when the read finishes, or when the
 * thread fails to start, so a hung read keeps later calls busy instead of piling up threads.
 */
namespace SylaNor.ResponseService;

internal sealed class NativeStatusUnavailableException : Exception
{
    public NativeStatusUnavailableException(string reason)
    {
        Reason = reason;
    }

    public string Reason { get; }
}

internal sealed class BoundedNativeReadExecutor
{
    private readonly TimeSpan _timeout;
    private readonly ApartmentState _apartmentState;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public BoundedNativeReadExecutor(TimeSpan timeout, ApartmentState apartmentState)
    {
        // Accepted range is above zero up to 30 seconds inclusive, so 30 s passes while zero or 31
        // s throws.
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromSeconds(30))
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        _timeout = timeout;
        _apartmentState = apartmentState;
    }

    public async Task<T> RunAsync<T>(Func<T> reader, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reader);
        cancellationToken.ThrowIfCancellationRequested();
        // A zero wait makes this a non-queuing try.
        var entered = await _gate.WaitAsync(TimeSpan.Zero, cancellationToken).ConfigureAwait(false);
        if (!entered)
        {
            throw new NativeStatusUnavailableException("provider_busy");
        }

        // Keeps the awaiting caller's continuation from running on the reader thread.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            var thread = new Thread(() =>
            {
                try
                {
                    completion.TrySetResult(reader());
                }
                catch (Exception error)
                {
                    completion.TrySetException(error);
                }
            })
            {
                IsBackground = true,
                Name = "SylaNor bounded native status read"
            };
            thread.SetApartmentState(_apartmentState);
            thread.Start();
        }
        catch
        {
            // No reader will complete if creating or starting the thread threw, so the gate must
            // be freed here.
            _gate.Release();
            throw;
        }

        var task = completion.Task;
        try
        {
            return await task.WaitAsync(_timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new NativeStatusUnavailableException("provider_timeout");
        }
        finally
        {
            if (task.IsCompleted)
            {
                _gate.Release();
            }
            else
            {
                // After a timeout or cancellation, the gate stays held until the read ends.
                // Reading Exception marks any fault as observed.
                _ = task.ContinueWith(completed =>
                {
                    _ = completed.Exception;
                    _gate.Release();
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }
    }
}
