/*
 * Walks the user through binding this machine. With no stored token, it requests a bind code from
 * the server, shows it, and polls every three seconds until the server reports the account bound;
 * it then saves the device id and token and calls SyncService.CheckNow. With a stored token, it
 * asks the server for the status and shows either the bound view with an unbind button or, after
 * clearing credentials, the unbound view. Network calls run on ThreadPool threads, and UI updates
 * return through BeginInvokeSafe, which drops them once the dialog is closed.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using OneNoteWechat.Inbox;
using OneNoteWechat.Logging;
using OneNoteWechat.Sync;

namespace OneNoteWechat.UI
{
    /// <summary>
    /// 绑定 UI: 不再让用户粘贴绑定码。
    /// 点「获取绑定码」→ 服务器生成绑定码 →
    /// 弹窗展示并自动轮询服务器, 用户把码发给公众号后自动完成绑定。
    /// </summary>
    public class BindDialog : Form
    {
        private readonly Label _statusLabel;
        private readonly Label _codeLabel;
        private readonly Button _actionButton;
        private readonly Button _unbindButton;
        /// <summary>
        /// A WinForms timer, so Tick runs on the dialog's own thread. Only the network call inside
        /// each tick moves to the pool.
        /// </summary>
        private System.Windows.Forms.Timer _pollTimer;
        /// <summary>
        /// Token from the latest CreatePairing. It is shared with pool threads and held only until
        /// a poll claims it with CompareExchange after a successful bind.
        /// </summary>
        private string _pendingToken;
        private string _pendingDeviceId;
        /// <summary>
        /// Counts ticks since StartPolling. At 3000 ms per tick, 200 ticks is 600 seconds, the
        /// ten-minute code lifetime shown to the user.
        /// </summary>
        private int _pollCount;
        /// <summary>
        /// Read from pool threads, hence volatile. Once true, no credentials are saved and no
        /// posted callbacks run.
        /// </summary>
        private volatile bool _closed;

        /// <summary>
        /// Marks the dialog closed before base disposal, so pool callbacks still in flight see the
        /// flag and skip their UI updates.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _closed = true;
            if (disposing) StopPolling();
            base.Dispose(disposing);
        }

        public BindDialog()
        {
            Text = "绑定微信";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 260);
            Font = new Font("Microsoft YaHei UI", 9f);

            _statusLabel = new Label
            {
                Location = new Point(20, 20),
                Size = new Size(380, 60),
                Text = "点击下方按钮获取绑定码，然后在微信中\r\n将绑定码发送给公众号即可完成绑定。"
            };
            _codeLabel = new Label
            {
                Location = new Point(20, 85),
                Size = new Size(380, 60),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Consolas", 28f, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 120, 90),
                Text = ""
            };
            _actionButton = new Button
            {
                Location = new Point(110, 165),
                Size = new Size(200, 36),
                Text = "获取绑定码"
            };
            _actionButton.Click += OnAction;
            _unbindButton = new Button
            {
                Location = new Point(110, 210),
                Size = new Size(200, 30),
                Text = "解除绑定",
                Visible = false
            };
            _unbindButton.Click += OnUnbind;

            Controls.Add(_statusLabel);
            Controls.Add(_codeLabel);
            Controls.Add(_actionButton);
            Controls.Add(_unbindButton);

            Load += (s, e) => RefreshState();
            FormClosed += (s, e) => StopPolling();
        }

        /// <summary>
        /// With no token, it resets to the unbound view synchronously. Otherwise it checks the
        /// status off the UI thread. An unauthorized reply clears the credentials and is treated as
        /// unbound. Any other error is treated as bound, so a network failure does not throw away a
        /// working binding.
        /// </summary>
        private void RefreshState()
        {
            var token = CredentialStore.LoadToken();
            if (token == null)
            {
                _statusLabel.Text = "点击下方按钮获取绑定码，然后在微信中\r\n将绑定码发送给公众号即可完成绑定。";
                _actionButton.Text = "获取绑定码";
                _actionButton.Enabled = true;
                _unbindButton.Visible = false;
                _codeLabel.Text = "";
                return;
            }

            _statusLabel.Text = "正在检查绑定状态...";
            _actionButton.Enabled = false;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                bool bound = false;
                try
                {
                    bound = new InboxClient().GetStatus(token).OfficialAccountBound;
                }
                catch (UnauthorizedAccessException)
                {
                    CredentialStore.Clear();
                }
                catch (Exception ex)
                {
                    Logger.Warn("GetStatus failed: " + ex.Message);
                    bound = true;
                }

                BeginInvokeSafe(() =>
                {
                    if (bound)
                    {
                        _statusLabel.Text = "已绑定微信。OneNote 打开时每 60 秒自动检查，\r\n新文章自动保存到「微信收集」分区。";
                        _codeLabel.Text = "✓ 已绑定";
                        _codeLabel.Font = new Font("Microsoft YaHei UI", 20f, FontStyle.Bold);
                        _actionButton.Visible = false;
                        _unbindButton.Visible = true;
                    }
                    else
                    {
                        // Not bound: the credentials are cleared and RefreshState runs again,
                        // which now takes the no-token branch.
                        CredentialStore.Clear();
                        RefreshState();
                    }
                });
            });
        }

        /// <summary>
        /// The button stays disabled while the request runs and, on success, for the whole polling
        /// period. It is re-enabled only on failure, together with the error text.
        /// </summary>
        private void OnAction(object sender, EventArgs e)
        {
            _actionButton.Enabled = false;
            _statusLabel.Text = "正在获取绑定码...";

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var pairing = new InboxClient().CreatePairing("OneNote 插件 " + Environment.MachineName);
                    // Stored before StartPolling is posted, so the first tick already has a token
                    // to poll with.
                    _pendingToken = pairing.AccessToken;
                    _pendingDeviceId = pairing.DeviceId;
                    BeginInvokeSafe(() =>
                    {
                        _codeLabel.Text = pairing.Code;
                        _statusLabel.Text = "请在微信中将以下绑定码发送给公众号\r\n（10 分钟内有效），发送后自动完成绑定：";
                        StartPolling();
                    });
                }
                catch (Exception ex)
                {
                    Logger.Error("CreatePairing failed", ex);
                    BeginInvokeSafe(() =>
                    {
                        _statusLabel.Text = "获取绑定码失败：" + ex.Message;
                        _actionButton.Enabled = true;
                    });
                }
            });
        }

        private void StartPolling()
        {
            // Any earlier timer is disposed first, so requesting a new code never leaves two
            // timers running.
            StopPolling();
            _pollCount = 0;
            _pollTimer = new System.Windows.Forms.Timer { Interval = 3000 };
            _pollTimer.Tick += (s, e) =>
            {
                _pollCount++;
                if (_pollCount > 200)
                {
                    // The code has expired: back to the unbound view, so a new one can be requested.
                    StopPolling();
                    // With no stored credentials, RefreshState resets the view synchronously, so
                    // the expiry text set on the next line is what stays shown.
                    RefreshState();
                    _statusLabel.Text = "绑定码已过期，请点击下方按钮重新获取。";
                    return;
                }
                // Copied to a local, so the pool thread compares against exactly the token this
                // tick saw.
                var token = _pendingToken;
                // A token exists only after a successful CreatePairing, and until its binding succeeds.
                if (token == null) { StopPolling(); return; }

                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        var status = new InboxClient().GetStatus(token);
                        // A dialog already closed does not save credentials even if the bind
                        // succeeded; of overlapping polls, only the one that takes the token goes on.
                        if (status.OfficialAccountBound && !_closed
                            && Interlocked.CompareExchange(ref _pendingToken, null, token) == token)
                        {
                            // Saved on the pool thread before the UI update is posted, so the
                            // binding persists even if the dialog closes before that callback
                            // runs.
                            CredentialStore.Save(_pendingDeviceId, token);
                            SyncService.CheckNow();
                            BeginInvokeSafe(() =>
                            {
                                StopPolling();
                                RefreshState();
                                MessageBox.Show(this,
                                    "绑定成功！现在把公众号文章分享给公众号，即可自动同步到 OneNote。",
                                    "微信收集", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Poll errors are only logged. The timer keeps ticking until the bind
                        // succeeds, the code expires or the dialog closes.
                        Logger.Warn("Poll status failed: " + ex.Message);
                    }
                });
            };
            _pollTimer.Start();
        }

        /// <summary>
        /// A null timer means there is nothing to stop, so Dispose, FormClosed and the tick paths
        /// can all call this repeatedly.
        /// </summary>
        private void StopPolling()
        {
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
                _pollTimer.Dispose();
                _pollTimer = null;
            }
        }

        /// <summary>
        /// The server unbind is best effort: a failure is logged, and local credentials are cleared
        /// either way, so the dialog always ends in the unbound view.
        /// </summary>
        private void OnUnbind(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, "确定解除绑定吗？解绑后公众号消息将不再同步到 OneNote。",
                "微信收集", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            var token = CredentialStore.LoadToken();
            _unbindButton.Enabled = false;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    if (token != null)
                        new InboxClient().Unbind(token);
                }
                catch (Exception ex)
                {
                    Logger.Warn("Unbind failed: " + ex.Message);
                }
                CredentialStore.Clear();
                BeginInvokeSafe(() =>
                {
                    _unbindButton.Enabled = true;
                    _actionButton.Visible = true;
                    // Restores the code font and the action button that the bound view replaced or
                    // hid, before RefreshState draws the unbound state.
                    _codeLabel.Font = new Font("Consolas", 28f, FontStyle.Bold);
                    RefreshState();
                });
            });
        }

        /// <summary>Marshal a callback onto the dialog's own (UI) thread, if it's still open.</summary>
        private void BeginInvokeSafe(Action action)
        {
            // Checked twice: before posting, and again on the UI thread, because the dialog can
            // close between the post and its run. An exception from BeginInvoke during that race
            // is swallowed.
            try
            {
                if (!_closed && IsHandleCreated && !IsDisposed)
                    BeginInvoke(new Action(() => { if (!_closed) action(); }));
            }
            catch { }
        }
    }
}
