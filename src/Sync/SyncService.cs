/*
 * Runs the background sync loop. Start creates a cancellation session, a timer that fires after 5
 * s and then every 60 s, and a network-availability handler. These, along with the manual entry
 * points, queue RunSync on the thread pool. RunSync lets only one run proceed at a time. It loads
 * the token, pulls the inbox in batches, fetches each article, and writes a OneNote page through
 * UiThread. It acknowledges an item only after its page has been written. Stop removes the timer
 * and handler and cancels the session token that queued runs check. A 401 from a pull clears the
 * stored credentials.
 */
using System;
using System.Windows.Forms;
using OneNoteWechat.Inbox;
using OneNoteWechat.Logging;
using OneNoteWechat.OneNote;
using OneNoteWechat.UI;
using OneNoteWechat.Wechat;

namespace OneNoteWechat.Sync
{
    /// <summary>
    /// Periodically pulls the inbox and mirrors each captured article into the
    /// local OneNote "微信收集" section. Polling (not a channel) keeps this
    /// outbound-only, so no firewall rule or open port is ever needed. Runs on a
    /// thread-pool timer; OneNote calls are marshalled to the UI thread.
    /// </summary>
    public static class SyncService
    {
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Guards _timer, _session and _networkChanged. _running is managed separately with
        /// Interlocked.
        /// </summary>
        private static readonly object Gate = new object();
        private static System.Threading.Timer _timer;
        private static int _running; // 0 = idle, 1 = a sync is in progress
        /// <summary>
        /// A non-null value means the service is started. Each queued run captures this source's
        /// token, so Cancel still reaches those runs after Stop nulls the field.
        /// </summary>
        private static System.Threading.CancellationTokenSource _session;
        /// <summary>
        /// Kept so that Stop unsubscribes exactly the delegate Start added.
        /// </summary>
        private static System.Net.NetworkInformation.NetworkAvailabilityChangedEventHandler _networkChanged;

        public static void Start()
        {
            lock (Gate)
            {
                // Makes a second Start while already running a no-op.
                if (_session != null)
                    return;

                _session = new System.Threading.CancellationTokenSource();
                // Captured in a local so the callbacks keep this session's token. A later Start
                // creates a fresh source, and runs from the old session stay cancelled.
                var cancellation = _session.Token;
                // Timer ticks that overlap a run still in progress are turned away by the _running
                // check in RunSync.
                _timer = new System.Threading.Timer(
                    _ => RunSync(false, cancellation),
                    null,
                    TimeSpan.FromSeconds(5),
                    Interval);

                _networkChanged = (sender, args) =>
                {
                    // Reacts only when connectivity returns, not when it drops.
                    if (args.IsAvailable)
                        System.Threading.ThreadPool.QueueUserWorkItem(_ => RunSync(false, cancellation));
                };
                System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += _networkChanged;
            }

            Logger.Info("SyncService started (interval=" + Interval + ")");
        }

        public static void Stop()
        {
            lock (Gate)
            {
                // Dispose does not wait for a callback that is already executing. Such a run stops
                // through the cancelled token instead.
                try { _timer?.Dispose(); }
                catch { }
                _timer = null;

                if (_networkChanged != null)
                {
                    System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= _networkChanged;
                    _networkChanged = null;
                }

                _session?.Cancel();
                _session = null;
            }

            Logger.Info("SyncService stop requested");
        }

        /// <summary>Manual "立即同步": announces the outcome even when nothing is new.</summary>
        public static void SyncNowManual()
        {
            RequestSync(true);
        }

        /// <summary>Silent one-shot check: shows no message box.</summary>
        public static void CheckNow()
        {
            RequestSync(false);
        }

        /// <summary>
        /// Does nothing when the service is not started, so a manual sync before Start or after
        /// Stop shows no message. Queuing inside the lock ties the run to the current session's
        /// token.
        /// </summary>
        private static void RequestSync(bool manual)
        {
            System.Threading.CancellationToken cancellation;
            lock (Gate)
            {
                if (_session == null)
                    return;

                cancellation = _session.Token;
                System.Threading.ThreadPool.QueueUserWorkItem(_ => RunSync(manual, cancellation));
            }
        }

        private static void RunSync(bool manual, System.Threading.CancellationToken cancellation)
        {
            // Drops runs that were queued before Stop cancelled the session.
            if (cancellation.IsCancellationRequested)
                return;

            // Atomically moves the flag from 0 to 1. A concurrent caller sees 1 and leaves, and
            // only a manual caller is told why. The finally block resets the flag.
            if (System.Threading.Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                if (manual) ShowMessage("同步正在进行中，请稍候。", MessageBoxIcon.Information);
                return;
            }

            try
            {
                var token = CredentialStore.LoadToken();
                if (token == null)
                {
                    if (manual) ShowMessage("尚未绑定微信，请先点击「绑定微信」。",
                        MessageBoxIcon.Warning);
                    return;
                }

                var inbox = new InboxClient();
                Logger.Info(manual ? "Manual inbox check" : "Automatic inbox check");
                var fetcher = new ArticleFetcher();
                // fallback counts link cards written. Each is also counted in written once its ack
                // succeeds, or in failed if the ack throws.
                int written = 0, fallback = 0, failed = 0;
                string lastPageId = null;

                // Up to ten pull batches of 20; an item whose sync fails stays
                // unacked and is pulled again by a later run.
                long cursor = 0;
                // Caps a run at 10 batches of 20, which is 200 items. Anything left waits for the
                // next run.
                for (int batch = 0; batch < 10; batch++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Each batch asks past the last item of the one before, so an item that failed
                    // is not written or counted again in this run.
                    var items = inbox.Pull(token, limit: 20, cancellation: cancellation, cursor: cursor);
                    cancellation.ThrowIfCancellationRequested();
                    if (items.Count == 0) break;
                    // The last item's Sequence becomes the next cursor. For example, a batch
                    // ending at sequence 60 makes the next request use cursor=60.
                    cursor = items[items.Count - 1].Sequence;

                // The section is resolved once per batch on the UI thread, and a new
                // OneNoteService is created there for the COM calls.
                string sectionId = UiThread.Send(() => new OneNoteService(cancellation).EnsureSection(), cancellation);
                foreach (var item in items)
                {
                    try
                    {
                        cancellation.ThrowIfCancellationRequested();
                        Article article = null;
                        // An empty Url skips fetching and goes straight to a link card.
                        if (!string.IsNullOrEmpty(item.Url))
                        {
                            // A fetch error other than cancellation is logged and leaves article
                            // null, as does a page with no article body. Either way the item falls
                            // back to a link card.
                            try { article = fetcher.Fetch(item.Url, cancellation); }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (System.Exception ex)
                            {
                                Logger.Warn("抓取失败 " + item.Url + ": " + ex.Message);
                            }
                        }

                        string pageId = UiThread.Send(() =>
                        {
                            var svc = new OneNoteService(cancellation);
                            if (article != null)
                                return svc.WriteArticlePage(sectionId,
                                    FirstNonEmpty(article.Title, item.Title, "微信文章"), item.Url, article.BodyHtml);
                            fallback++;
                            return svc.WriteLinkCardPage(sectionId,
                                FirstNonEmpty(item.Title, "微信文章"), item.Url, item.Description);
                        }, cancellation);

                        cancellation.ThrowIfCancellationRequested();
                        // Acknowledging only after the page exists means a failure before this
                        // point leaves the item in the inbox. If the ack itself throws, the page
                        // stays and a later run writes the item again.
                        inbox.Acknowledge(token, item.Id, cancellation);
                        lastPageId = pageId;
                        written++;
                        Logger.Info("已同步: " + item.Title + " (" + item.Id + ")");
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation aborts the whole run instead of being counted as an item
                        // failure.
                        throw;
                    }
                    catch (System.Exception ex)
                    {
                        // leave unacked — a later pull will retry
                        failed++;
                        // A 401 raised by Acknowledge lands here and is counted as a failure. Only
                        // a 401 from Pull reaches the outer handler that clears the credentials.
                        Logger.Error("同步条目失败: " + item.Id, ex);
                    }
                }

                    // A short batch means the inbox is drained.
                    if (items.Count < 20)
                        break;
                }

                Logger.Info("同步完成: 成功=" + written + " 降级=" + fallback + " 失败=" + failed);
                // Result messages appear only for manual runs that were not cancelled.
                if (manual && !cancellation.IsCancellationRequested)
                {
                    if (written == 0 && failed == 0)
                    {
                        ShowMessage("没有待同步的文章。\r\n\r\n把公众号文章分享给公众号后再试。",
                            MessageBoxIcon.Information);
                        return;
                    }

                    string msg = "同步完成：" + written + " 篇文章已写入「微信收集」分区。";
                    if (fallback > 0) msg += "\r\n其中 " + fallback + " 篇正文提取失败，已保存为链接卡片。";
                    if (failed > 0) msg += "\r\n" + failed + " 篇同步失败，将在下次自动重试。";
                    ShowMessage(msg, MessageBoxIcon.Information);
                    // The callback checks cancellation again at the moment it runs.
                    if (lastPageId != null)
                    {
                        UiThread.Post(() =>
                        {
                            if (!cancellation.IsCancellationRequested)
                                new OneNoteService(cancellation).NavigateTo(lastPageId);
                        });
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Logger.Info("Sync cancelled during shutdown");
            }
            catch (UnauthorizedAccessException)
            {
                // Clearing the credentials makes later runs stop at the null-token check instead
                // of calling the server again.
                Logger.Warn("设备令牌失效，清除本地凭据");
                CredentialStore.Clear();
                if (manual) ShowMessage("绑定已失效，请重新绑定微信。", MessageBoxIcon.Warning);
            }
            catch (System.Exception ex)
            {
                Logger.Error("同步失败", ex);
                if (manual && !cancellation.IsCancellationRequested)
                    ShowMessage("同步失败：" + RootMessage(ex) + "\r\n\r\n详情见日志：%AppData%\\OneNoteWechat\\logs",
                        MessageBoxIcon.Error);
            }
            finally
            {
                // Resets the flag on every exit path, including cancellation, so later runs can
                // proceed.
                System.Threading.Interlocked.Exchange(ref _running, 0);
            }
        }

        /// <summary>
        /// Skips null or whitespace values and trims the winner; for example, ("  ", " Hi ")
        /// returns "Hi". If all values are blank, the fixed default title is returned.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values)
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            return "微信文章";
        }

        /// <summary>OneNote COM faults hide the useful detail in the inner exception.</summary>
        private static string RootMessage(System.Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            return ex.Message;
        }

        /// <summary>
        /// Posted to the UI thread with UiThread.Anchor as the owner window, because RunSync runs
        /// on pool threads.
        /// </summary>
        private static void ShowMessage(string text, MessageBoxIcon icon)
        {
            UiThread.Post(() =>
                MessageBox.Show(UiThread.Anchor, text, "微信收集", MessageBoxButtons.OK, icon));
        }
    }
}
