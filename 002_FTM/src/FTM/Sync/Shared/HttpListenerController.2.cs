using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using FTM.Shared.Logging;

namespace FTM.Sync.Shared
{
    /// <summary>
    /// Listens on the loopback address for a single browser callback at a time.
    /// </summary>
    public class HttpListenerController : IDisposable
    {
        private HttpListener _httpL;
        private int _port;
        private Uri _listenerAddr;
        private bool _disposedValue;

        public HttpListenerController()
        {
        }

        /// <summary>
        /// If already listening, returns the current port and ignores the argument. Otherwise it
        /// returns the last port tried, even when no start succeeded, so check the listener before
        /// waiting on it.
        /// </summary>
        public int StartListening(int port = 0)
        {
            // A previous listener that is not listening is dropped without Close.
            if (_httpL?.IsListening ?? false) return _port;

            _httpL = null;
            _port = 0;

            int attemptsCount = 0;

            try
            {
                do
                {
                    // Port 0 lets the system pick a free loopback port. The probe is stopped
                    // before HttpListener binds it, so another process can take it in between,
                    // which is why the loop retries.
                    if (port == 0)
                    {
                        //  get a random free port
                        var probe = new TcpListener(IPAddress.Loopback, port);
                        probe.Start();
                        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
                        probe.Stop();
                    }
                    else
                    {
                        // With a fixed port, every retry tries the same port.
                        _port = port;
                    }

                    _httpL = new HttpListener();
                    var baseUriBuilder = new UriBuilder("http", IPAddress.Loopback.ToString(), _port);
                    _listenerAddr = baseUriBuilder.Uri;
                    _httpL.Prefixes.Add(_listenerAddr.ToString());

                    try
                    {
                        _httpL.Start();
                    }
                    catch (HttpListenerException)
                    {
                        // Leaving _httpL null makes the loop try again: one first attempt plus up
                        // to 5 retries, 6 in all.
                        _httpL.Close();
                        _httpL = null;
                    }
                } while ((_httpL == null) && (attemptsCount++ < 5));
            }
            catch (Exception)
            {
                // Any other failure ends the attempts with no listener.
                _httpL?.Close();
                _httpL = null;
            }

            return _port;
        }
        #region WaitingResponceAsync

        public int Port => _port;

        public Uri Address => _listenerAddr;

        /// <summary>
        /// StartListening must have succeeded first, since _httpL is used directly. The task ends
        /// with the function's result, its exception, or cancellation.
        /// </summary>
        public Task<T> WaitingResponceAsync<T>(Func<HttpListenerContext, T> proccessRequestFunc, CancellationToken ct = default(CancellationToken))
        {
            var canBeCanceled = true;
            var tcs = new TaskCompletionSource<T>();
            var actionsObj = new AsyncResultActions
            {
                ProccessRequest = context =>
                {
                    // Once a request has arrived, cancellation no longer cancels the task.
                    canBeCanceled = false;

                    try
                    {
                        var result = proccessRequestFunc(context);
                        tcs.TrySetResult(result);
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                },
                ProccessException = e =>
                {
                    canBeCanceled = false;

                    tcs.TrySetException(e);
                },
            };

            //создаем то, что мы будем ждать
            var httpLAsyncResult = _httpL.BeginGetContext(ListenerCallback, actionsObj);

            //регистрируем обработку таймаута
            ct.Register(() =>
            {
                if (canBeCanceled)
                {
                    // Cancellation ends the pending get without stopping the listener.
                    CancelWaitingResponce(httpLAsyncResult);
                    tcs.TrySetCanceled();
                }
            }, useSynchronizationContext: false);

            return tcs.Task;
        }

        /// Можно через await, Но я в другом режиме
        public async Task<T> WaitingResponceAsync2<T>(Func<HttpListenerContext, Task<T>> proccessRequestFunc,
            CancellationToken ct = default(CancellationToken))
        {
            HttpListenerContext context;
            // Cancellation stops the listener, which makes GetContextAsync throw. The listener
            // stays stopped until started again.
            using (ct.Register(_httpL.Stop))
            {
                try
                {
                    context = await _httpL.GetContextAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    // Turns the failure caused by stopping into OperationCanceledException.
                    ct.ThrowIfCancellationRequested();
                    throw new InvalidOperationException(); // если отменено
                }
                catch
                {
                    throw;
                }
            }

            // ответ отправляем в ТС, т.к. ответ точно выполнится в нашем же потоке. В ожидаемом потоке нельзя -  тормозит
            var result = await proccessRequestFunc(context);
            return result;
        }
        #region дополнительные методы

        // реализация паттерна IDisposable.
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    CancelListening();
                }

                _disposedValue = true;
            }
        }

        // Этот код добавлен для правильной реализации шаблона высвобождаемого класса.
        public void Dispose()
        {
            // Не изменяйте этот код. Разместите код очистки выше, в методе Dispose(bool disposing).
            Dispose(true);
        }
        #endregion
        #region методы для WaitingResponceAsync

        /// Сработает, когда входящий запрос обработается асинхронно
        private void ListenerCallback(IAsyncResult result)
        {
            // Runs when a request arrives or the listener is stopped. Any failure, including one
            // from EndGetContext, is passed to ProccessException.
            var actions = result.AsyncState as AsyncResultActions;

            HttpListenerContext context = null;
            try
            {
                if (_httpL == null)
                    throw new ArgumentNullException(nameof(_httpL));

                // получаем контекст
                context = _httpL.EndGetContext(result);
                actions.ProccessRequest(context);
            }
            catch (Exception ex)
            {
                // сообщаем куда следует, что возникло исключение
                actions.ProccessException(ex);
            }
        }

        /// Останавливает прослушивание и освобождает слушатель
        public void CancelListening()
        {
            if (_httpL != null)
            {
                // Stop comes before Close, and _httpL is set to null so StartListening builds a
                // new listener.
                _httpL.Stop();
                _httpL.Close();
                _httpL = null;
            }
        }

        /// Вызывается при отмене ожидания запроса
        private void CancelWaitingResponce(IAsyncResult asyncRes)
        {
            if ((asyncRes != null) && (_httpL != null))
            {
                try
                {
                    // Errors while ending the pending get are ignored, since the wait is being
                    // abandoned.
                    _httpL.EndGetContext(asyncRes);
                }
                catch (Exception) { }
            }
        }
        #endregion
        #region внутренний класс для WaitingResponceAsync

        private class AsyncResultActions
        {
            public Action<HttpListenerContext> ProccessRequest;
            public Action<Exception> ProccessException;
        }
        #endregion
        #endregion
    }
}
