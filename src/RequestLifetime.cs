/*
 * Tracks one current request at a time: Begin cancels the previous lease's token and issues a new
 * one, IsCurrent tells a lease whether it has been superseded, and a lease's Dispose clears the
 * owner's slot only while it is still current.
 */
namespace Fortune.Core;

public sealed class RequestLifetime : IDisposable
{
    private RequestLease? _current;
    private bool _disposed;

    public RequestLease Begin()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Cancel();
        return _current = new RequestLease(this);
    }

    public void Cancel()
    {
        var current = _current;
        _current = null;
        // The old source is cancelled but not disposed here; that is left to the lease's own
        // Dispose.
        current?.Cancel();
    }

    public void Dispose()
    {
        _disposed = true;
        Cancel();
    }

    public sealed class RequestLease : IDisposable
    {
        private readonly RequestLifetime _owner;
        private readonly CancellationTokenSource _source;

        public RequestLease(RequestLifetime owner)
        {
            _owner = owner;
            _source = new CancellationTokenSource();
        }

        public CancellationToken Token => _source.Token;
        public bool IsCurrent => !_owner._disposed && ReferenceEquals(_owner._current, this);

        internal void Cancel() => _source.Cancel();

        public void Dispose()
        {
            // The check keeps disposal of a superseded lease from clearing a newer one.
            if (ReferenceEquals(_owner._current, this))
            {
                _owner._current = null;
            }
            _source.Dispose();
        }
    }
}
