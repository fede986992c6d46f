/*
 * Runs an HttpListener on a loopback port so that the application can receive HTTP requests sent
 * to itself. StartListening must succeed first: it binds a preferred, given or system-chosen port
 * and records the port and address. A caller then waits for one request, either through
 * WaitingResponceAsync or through WaitingResponceAsync2. The first uses BeginGetContext,
 * ListenerCallback and a TaskCompletionSource; the second awaits GetContextAsync. Cancelling stops
 * the listener to end the pending wait, and Dispose or CancelListening stop, close and drop it.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;

namespace FTM.Sync.Shared
{
    // represents connection when application speaks to itself via localhost
    public class HttpListenerController : IDisposable
    {
        HttpListener _httpL = null;
        int _port = 0;
        Uri _listenerAddr = null;
        int _prefferedPort = 0;
        /// <summary>
        /// When true, a failed start keeps retrying the preferred port instead of falling back to a
        /// free one.
        /// </summary>
        bool _failIfCantCatchPrefferedPort = false;

        public HttpListenerController(int prefferedPort = 0, bool failIfCantCatchPrefferedPort = false)
        {
            _prefferedPort = prefferedPort;
            _failIfCantCatchPrefferedPort = failIfCantCatchPrefferedPort;
        }

        /// <summary>
        /// Returns the bound port, or 0 when no listener starts within five attempts; a non-zero
        /// port argument is used on every attempt. With preferred port 8080 and the fail flag off,
        /// 8080 is tried first, then free system-chosen ports if it is taken. With the flag on, all
        /// five attempts use 8080.
        /// </summary>
        public int StartListening(int port = 0)
        {
            // A listener that is already running is kept and its port returned; the new argument
            // is ignored.
            if (_httpL?.IsListening ?? false)
            {
                return this._port;
            }

            _httpL = null;
            _port = this._prefferedPort;
            int connectionsCount = 0;
            try
            {
                do
                {
                    // Binding a TcpListener to port 0 lets the system pick a free loopback port.
                    // The port is released right away, so another process may take it before
                    // HttpListener starts, which is why the loop retries. A preferred port is tried
                    // first and is kept for the retries while _port still holds it.
                    if (port == 0 && (_port == 0 || _prefferedPort == 0))
                    {
                        var lisener = new TcpListener(IPAddress.Loopback, port);
                        lisener.Start();
                        _port = ((IPEndPoint)lisener.LocalEndpoint).Port;
                        lisener.Stop();
                    } else if (port != 0)
                    {
                        _port = port;
                    }

                    _httpL = new HttpListener();
                    var builder = new UriBuilder("http", IPAddress.Loopback.ToString(), _port);
                    _listenerAddr = builder.Uri;
                    // Uri.ToString ends in a slash, which HttpListener requires of every prefix.
                    _httpL.Prefixes.Add(_listenerAddr.ToString());

                    try
                    {
                        _httpL.Start();
                    }
                    catch (HttpListenerException)
                    {
                        // recreate listener object and generate new port num
                        _httpL.Close();
                        _httpL = null;

                        if (!_failIfCantCatchPrefferedPort)
                        {
                            // port addres is still in use
                            _port = 0;
                        }
                    }

                    connectionsCount++;
                } while (_httpL == null && connectionsCount < 5);
            }
            catch
            {
                // Any other failure, such as the TcpListener not starting, ends the attempts, and
                // the method reports 0.
                _httpL?.Close();
                _httpL = null;
            }

            if (_httpL == null)
            {
                return 0;
            }

            return _port;
        }

        public int Port
        {
            get
            {
                return this._port;
            }
        }

        public Uri Address
        {
            get
            {
                return this._listenerAddr;
            }
        }

        // do receive in async way
        public Task<T> WaitingResponceAsync<T>(Func<HttpListenerContext, T> proccessRequestFunc, CancellationToken ct = default)
        {
            // Turns false once a request or an error arrives, so a later cancellation neither
            // stops the listener nor replaces the result.
            var canBeCanceled = true;
            var tcs = new TaskCompletionSource<T>();

            var asyncResultActions = new AsyncResultActions();
            asyncResultActions.ProccessRequest = (context) =>
            {
                canBeCanceled = false;
                try
                {
                    tcs.TrySetResult(proccessRequestFunc(context));
                }
                catch (Exception e)
                {
                    tcs.TrySetException(e);
                }
            };

            asyncResultActions.ProccessException = (e) =>
            {
                canBeCanceled = false;
                tcs.TrySetException(e);
            };

            // Needs a started listener. Each call takes one request, and the handler runs in the
            // callback, with any exception it throws placed on the task.
            var httpLAsyncResult = _httpL.BeginGetContext(ListenerCallback, asyncResultActions);

            // Cancellation first marks the task canceled, then stops the listener to end the
            // pending get.
            ct.Register(() =>
            {
                if (canBeCanceled)
                {
                    tcs.TrySetCanceled();
                    CancelWaitingResponce(httpLAsyncResult);
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Cancellation stops the listener held when the call began, so the pending GetContextAsync
        /// throws and the filter turns that into an OperationCanceledException. Other errors pass
        /// through unchanged.
        /// </summary>
        public async Task<T> WaitingResponceAsync2<T>(Func<HttpListenerContext, Task<T>> proccessRequestFunc, CancellationToken ct = default)
        {
            HttpListenerContext context;
            var localHttpL = _httpL;
            using (var _ = ct.Register(localHttpL.Stop))
            {
                try
                {
                    context = await _httpL.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    ct.ThrowIfCancellationRequested();
                    // unreachable
                    throw new InvalidOperationException();

                }
                catch
                {
                    throw;
                }
            }

            // The registration is already disposed here, so cancelling while the handler runs no
            // longer stops the listener.
            return await proccessRequestFunc(context);
        }

        private bool _disposedValue;

        /// <summary>
        /// Only the first call does any work; later calls return at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // dispose managed state (managed objects).
                    CancelListening();
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        class AsyncResultActions
        {
            public Action<HttpListenerContext> ProccessRequest;
            public Action<Exception> ProccessException;
        }

        /// <summary>
        /// Runs when a context arrives or the listener stops. If CancelListening has already
        /// dropped the listener, the ArgumentNullException goes to ProccessException, as any
        /// EndGetContext failure does, and a task already completed ignores it.
        /// </summary>
        private void ListenerCallback(IAsyncResult result)
        {
            var actions = result.AsyncState as AsyncResultActions;
            HttpListenerContext context = null;
            try
            {
                if (_httpL == null)
                {
                    throw new ArgumentNullException(nameof(this._httpL));
                }

                context = _httpL.EndGetContext(result);
                actions.ProccessRequest(context);
            }
            catch (Exception ex)
            {
                actions.ProccessException(ex);
            }
        }

        /// <summary>
        /// After this, StartListening has to run again before the next wait.
        /// </summary>
        public void CancelListening()
        {
            if (_httpL != null)
            {
                _httpL.Stop();
                _httpL.Close();
                _httpL = null;
            }
        }

        // Stopping the listener ends the pending get with an exception, which the already cancelled
        // task ignores. The listener stays stopped, so StartListening has to run again before
        // another wait.
        private void CancelWaitingResponce(IAsyncResult asyncRes)
        {
            if (asyncRes != null && _httpL != null)
            {
                try
                {
                    _httpL.Stop();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
