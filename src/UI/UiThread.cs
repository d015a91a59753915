/*
 * Runs one background STA thread with a WinForms message pump and a hidden off-screen anchor form,
 * and lets other threads run work on it. EnsureStarted creates a Session and its thread under the
 * lock. Run publishes the thread's synchronization context through Ready and pumps until
 * ExitThread. Its finally then cancels Stop, runs any cleanup registered by Shutdown and completes
 * Exited. InvokeAsync, Post and Send queue work through Dispatch, which waits for Ready and then
 * posts to the context. Shutdown detaches the session, so a later EnsureStarted starts a fresh
 * one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OneNoteWechat.UI
{
    /// <summary>
    /// OneNote pumps all WM_COMMAND dispatch on its single STA thread.
    /// Modal WinForms (ShowDialog etc.) must not run on that thread, otherwise
    /// OneNote stops processing Ribbon / main-window clicks while a dialog is open,
    /// making the app appear frozen.
    /// This dedicated STA thread owns a message pump and a persistent anchor form,
    /// so dialogs are fully independent of OneNote's UI.
    /// </summary>
    public static class UiThread
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// The live session: null before EnsureStarted and after Shutdown, and replaced only under
        /// Gate.
        /// </summary>
        private static Session _session;
        /// <summary>
        /// Starts already completed, so Shutdown with no session ever started returns a finished
        /// task.
        /// </summary>
        private static Task _lastShutdown = Task.FromResult(true);

        private sealed class Session
        {
            internal Form Anchor;
            internal int ThreadId;
            internal Action Cleanup;
            /// <summary>
            /// Set under Gate when Run's finally begins. Shutdown then runs its cleanup itself
            /// instead of registering it on a session that has already read Cleanup, so no cleanup
            /// is lost.
            /// </summary>
            internal bool Finalizing;
            internal readonly CancellationTokenSource Stop =
                new CancellationTokenSource();
            /// <summary>
            /// Completes with the pump's context once the anchor handle exists, or faults if Run
            /// throws first. RunContinuationsAsynchronously keeps waiting code from running inline
            /// on the pump thread.
            /// </summary>
            internal readonly TaskCompletionSource<SynchronizationContext> Ready =
                new TaskCompletionSource<SynchronizationContext>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// Completed last in Run's finally, after any cleanup, so waiters know the thread is
            /// finished.
            /// </summary>
            internal readonly TaskCompletionSource<bool> Exited =
                new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>Completion of the most recently *started* session's full cleanup
        /// (captured under the same lock as publication, so callers always see the
        /// cleanup belonging to the session they just shut down).</summary>
        public static Task LastShutdown
        {
            get { lock (Gate) { return _lastShutdown; } }
        }

        public static void EnsureStarted()
        {
            lock (Gate)
            {
                // Does nothing while a session exists. Being a background thread, the pump does
                // not keep the process alive.
                if (_session != null) return;
                var session = new Session();
                _session = session;
                var thread = new Thread(() => Run(session))
                {
                    IsBackground = true,
                    Name = "OneNoteWechat.UiThread"
                };
                // Must be set before Start. WinForms dialogs need an STA thread.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
        }

        private static void Run(Session session)
        {
            try
            {
                session.ThreadId = Thread.CurrentThread.ManagedThreadId;
                try { Application.EnableVisualStyles(); } catch { }
                try { Application.SetCompatibleTextRenderingDefault(false); } catch { }

                using (var anchor = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual,
                    Location = new System.Drawing.Point(-32000, -32000),
                    Size = new System.Drawing.Size(1, 1),
                    Opacity = 0
                })
                {
                    session.Anchor = anchor;
                    // Reading Handle forces the anchor's window to be created on this thread, so
                    // it can serve as an owner before Application.Run starts.
                    var handle = anchor.Handle;
                    var context = new WindowsFormsSynchronizationContext();
                    SynchronizationContext.SetSynchronizationContext(context);
                    // The context is published before pumping starts. Work posted early waits in
                    // the message queue until Application.Run processes it.
                    session.Ready.TrySetResult(context);

                    // Hidden as soon as Application.Run shows it. Opacity 0 and the off-screen
                    // location keep it invisible until then.
                    anchor.Load += (s, e) => anchor.Hide();
                    Logging.Logger.Info("UI pump ready, thread=" + session.ThreadId);
                    Application.Run(anchor);
                }
            }
            catch (Exception ex)
            {
                session.Ready.TrySetException(ex);
                Logging.Logger.Error("UI pump failed", ex);
            }
            finally
            {
                // Cancels any Dispatch still waiting, so its task ends as cancelled instead of
                // hanging once the pump is gone.
                session.Stop.Cancel();
                Action cleanup;
                lock (Gate)
                {
                    session.Finalizing = true;
                    cleanup = session.Cleanup;
                    session.Cleanup = null;
                    session.Anchor = null;
                }
                // Cleanup runs on this thread, outside the lock, after the pump has exited.
                try { if (cleanup != null) cleanup(); }
                catch (Exception ex)
                {
                    Logging.Logger.Error("Session cleanup failed", ex);
                }
                Logging.Logger.Info("UI pump exited");
                session.Exited.TrySetResult(true);
            }
        }

        public static void Post(Action action)
        {
            // Fire-and-forget: only faults are logged. A cancelled call, whether there was no
            // session or shutdown began, is silent.
            InvokeAsync(() => { action(); return true; },
                CancellationToken.None).ContinueWith(
                t => Logging.Logger.Error("UI action failed", t.Exception),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        public static Task<T> InvokeAsync<T>(Func<T> action,
            CancellationToken cancellation)
        {
            Session session;
            lock (Gate) { session = _session; }
            if (session == null)
            {
                // No session: the task comes back already cancelled and the action never runs.
                return Task.FromCanceled<T>(new CancellationToken(true));
            }

            return Dispatch(session, action, cancellation);
        }

        private static async Task<T> Dispatch<T>(Session session, Func<T> action,
            CancellationToken cancellation)
        {
            // The linked token fires on session shutdown or on the caller's token. Its
            // registration completes the result as cancelled, which also ends the wait on Ready.
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(
                session.Stop.Token, cancellation))
            {
                var token = linked.Token;
                var result = new TaskCompletionSource<T>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                using (var registration = token.Register(() => result.TrySetCanceled()))
                {
                    // WhenAny lets cancellation interrupt the wait for Ready; the next line turns
                    // that into a cancelled task. If Ready faulted, awaiting it rethrows Run's
                    // startup exception.
                    await Task.WhenAny(session.Ready.Task, result.Task)
                        .ConfigureAwait(false);
                    linked.Token.ThrowIfCancellationRequested();
                    var context = await session.Ready.Task.ConfigureAwait(false);
                    Action execute = () =>
                    {
                        // Rechecked on the pump thread, because shutdown can be requested between
                        // posting and running.
                        if (token.IsCancellationRequested)
                        {
                            result.TrySetCanceled();
                            return;
                        }
                        try
                        {
                            result.TrySetResult(action());
                        }
                        catch (OperationCanceledException)
                        {
                            result.TrySetCanceled();
                        }
                        catch (Exception ex)
                        {
                            result.TrySetException(ex);
                        }
                    };
                    // Running inline when already on the pump thread keeps Send from blocking on
                    // work queued behind itself.
                    if (Thread.CurrentThread.ManagedThreadId == session.ThreadId)
                    {
                        execute();
                    }
                    else
                    {
                        context.Post(_ => execute(), null);
                    }
                    return await result.Task.ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Runs <paramref name="action"/> on the UI thread and blocks the caller
        /// until it finishes.
        /// </summary>
        public static T Send<T>(Func<T> action,
            CancellationToken cancellation = default(CancellationToken))
        {
            // Cancellation surfaces as OperationCanceledException. An exception from the action is
            // rethrown unwrapped.
            return InvokeAsync(action, cancellation).GetAwaiter().GetResult();
        }

        /// <summary>Parent handle for dialogs. Kept alive until the UI thread exits.</summary>
        public static IWin32Window Anchor
        {
            get { lock (Gate) { return _session?.Anchor; } }
        }

        /// <summary>
        /// Cooperative shutdown. Returns a task that completes only after the
        /// UI thread has exited and the cleanup action has run.
        /// </summary>
        public static Task Shutdown(Action cleanup = null)
        {
            Session session;
            Task previous;
            lock (Gate)
            {
                session = _session;
                _session = null;
                previous = _lastShutdown;
                // Detaching _session and swapping _lastShutdown happen in one locked step. A
                // session whose Run is already finalizing is treated as gone.
                if (session != null && !session.Finalizing)
                {
                    session.Cleanup = cleanup;
                    _lastShutdown = session.Exited.Task;
                }
                else
                {
                    session = null;
                }
            }

            if (session == null)
            {
                // No live session: the cleanup runs synchronously on the caller's thread, and the
                // previous shutdown task is returned.
                if (cleanup != null) cleanup();
                return previous;
            }

            session.Stop.Cancel();
            session.Ready.Task.ContinueWith(t =>
            {
                // If Ready never completed successfully, nothing is posted. Run's finally still
                // runs the registered cleanup.
                if (t.Status != TaskStatus.RanToCompletion) return;
                try
                {
                    t.Result.Post(_ =>
                    {
                        // Runs on the pump thread before Run's finally clears Anchor. It disposes
                        // the dialogs the anchor owns and then the anchor, before ExitThread stops
                        // the pump.
                        var anchor = session.Anchor;
                        if (anchor != null)
                        {
                            foreach (Form owned in anchor.OwnedForms)
                                owned.Dispose();
                            anchor.Dispose();
                        }
                        Application.ExitThread();
                    }, null);
                }
                catch (Exception ex)
                {
                    Logging.Logger.Error("UI shutdown post failed", ex);
                }
            }, TaskScheduler.Default);
            return session.Exited.Task;
        }
    }
}
