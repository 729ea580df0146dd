using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CPF;
using CPF.Threading;
using SignalCpf.Core.Util;

namespace SignalCpf.Controls.ViewModels;

/// <summary>
///     An ephemeral translation overlay.
///     消息翻译覆盖层。
/// </summary>
internal sealed class MessageProcessingOverlay
{
    /// <summary>
    ///     Marks a translation that is in flight.
    ///     标记正在进行的翻译。
    /// </summary>
    internal const string PendingText = "翻译中";

    /// <summary>
    ///     Stores the default translation font size.
    ///     默认翻译字号。
    /// </summary>
    internal const float DefaultFontSize = 13;

    /// <summary>
    ///     Caps concurrent remote translations.
    ///     限制远程翻译并发数。
    /// </summary>
    internal const int MaxConcurrency = 4;

    /// <summary>
    ///     Bounds UI writes per pump frame.
    /// </summary>
    internal const int WritesPerFrame = 16;

    /// <summary>
    ///     Serializes state and UI queues.
    ///     序列化状态和 UI 队列。
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    ///     Posts normal UI writes.
    ///     发布普通 UI 写入。
    /// </summary>
    private readonly Action<Action> _postToUi;

    /// <summary>
    ///     Yields one frame.
    ///     让出一帧。
    /// </summary>
    private readonly Func<Task> _yieldFrame;

    /// <summary>
    ///     Returns the current user id for translation requests.
    ///     返回翻译请求的当前用户 ID。
    /// </summary>
    private readonly Func<string?> _currentUserId;

    /// <summary>Stores the wait state.</summary>
    private readonly LinkedList<WorkItem> _wait = new();

    /// <summary>
    ///     Stores successful results before any clear.
    ///     成功翻译结果队列。
    /// </summary>
    private readonly List<UiOp> _results = [];

    /// <summary>Stores clear instructions.</summary>
    private readonly List<UiOp> _clears = [];

    /// <summary>Stores visual refresh instructions.</summary>
    private readonly List<UiOp> _styles = [];

    /// <summary>Stores in-flight markers.</summary>
    private readonly List<UiOp> _pendings = [];

    /// <summary>Stores an active translation processor.</summary>
    private Func<MessageProcessRequest, CancellationToken, Task<string?>>? _processor;

    /// <summary>Stores the current cancellation source.</summary>
    private CancellationTokenSource? _cts;

    /// <summary>Stores the current foreground color.</summary>
    private string? _foreground;

    /// <summary>
    ///     Stores the translation font size.
    ///     存储翻译字号。
    /// </summary>
    private float _fontSize = DefaultFontSize;

    /// <summary>Stores the current translation generation.</summary>
    private int _generation;

    /// <summary>Stores the running worker count.</summary>
    private int _running;

    /// <summary>Stores the open batch depth.</summary>
    private int _batchDepth;

    /// <summary>Stores whether the UI pump is scheduled.</summary>
    private int _pumpScheduled;

    /// <summary>
    /// The default post runs the action inline on the main thread and otherwise blocks in Invoke
    /// until it has run. The pump reads the Drain result as soon as the post returns, so a
    /// replacement post must also run the action before returning.
    /// </summary>
    public MessageProcessingOverlay(
        Action<Action>? postToUi = null, Func<Task>? yieldFrame = null, Func<string?>? currentUserId = null)
    {
        _currentUserId = currentUserId ?? (() => null);
        _postToUi = postToUi ?? (action =>
        {
            var dispatcher = Dispatcher.MainThread;
            if (dispatcher.CheckAccess()) action();
            else dispatcher.Invoke(action);
        });
        // By default a frame is yielded as a 1 ms delay, and the current user id is null.
        _yieldFrame = yieldFrame ?? (() => Task.Delay(1));
    }

    /// <summary>Gets whether a translation processor is installed.</summary>
    public bool IsEnabled => _processor != null;

    /// <summary>Gets the effective foreground color.</summary>
    public string Foreground =>
        !string.IsNullOrWhiteSpace(_foreground) ? _foreground : AppTheme.MessageTranslation;

    /// <summary>Gets the effective translation font size.</summary>
    public float FontSize => _fontSize;

    /// <summary>Updates the overlay style.</summary>
    public bool TrySetStyle(string? foreground = null, float? fontSize = null)
    {
        // A blank foreground or a null or non-positive size is ignored. The result is false when
        // neither was accepted.
        var changed = false;
        if (!string.IsNullOrWhiteSpace(foreground))
        {
            _foreground = foreground.Trim();
            changed = true;
        }

        if (fontSize is > 0)
        {
            _fontSize = fontSize.Value;
            changed = true;
        }

        return changed;
    }

    /// <summary>Reapplies style to one message.</summary>
    public void ApplyStyle(MessageItemViewModel message)
    {
        message.SetProcessedStyle(Foreground, FontSize);
    }

    /// <summary>Reapplies style to many messages.</summary>
    public void ApplyStyleAll(IEnumerable<MessageItemViewModel> messages)
    {
        // Only messages that already show a line are restyled. Each op is stamped with the current
        // generation, so a later invalidation drops it unapplied.
        lock (_gate)
        {
            foreach (var message in messages)
                if (message.HasProcessedLine)
                    _styles.Add(UiOp.Style(_generation, message));
        }

        KickPump();
    }

    /// <summary>
    ///     Enables translation processing.
    ///     启用翻译处理。
    /// </summary>
    public bool TryEnable(Func<MessageProcessRequest, CancellationToken, Task<string?>>? processor)
    {
        if (processor == null) return false;
        lock (_gate)
        {
            // Invalidating first drops every item and UI op made under the previous processor and
            // releases its waiters before the new processor and token take over.
            InvalidateLocked();
            _processor = processor;
            _cts = new CancellationTokenSource();
        }

        return true;
    }

    /// <summary>
    ///     Disables translation processing.
    ///     禁用翻译处理。
    /// </summary>
    public bool TryDisable()
    {
        lock (_gate)
        {
            // Disabling when already disabled returns false and leaves the generation untouched.
            if (_processor == null) return false;
            _processor = null;
            InvalidateLocked();
            return true;
        }
    }

    /// <summary>
    ///     Cancels in-flight translations without changing the enabled processor.
    ///     取消进行中的翻译但不改变已启用的处理器。
    /// </summary>
    public void CancelInFlight()
    {
        lock (_gate)
        {
            // InvalidateLocked leaves _cts null, and TryCreateLocked refuses work without a token.
            // A fresh source is therefore made, but only when a processor was installed.
            var processor = _processor;
            InvalidateLocked();
            if (processor == null) return;
            _processor = processor;
            _cts = new CancellationTokenSource();
        }
    }

    /// <summary>
    ///     Holds newly created work items until their UI shells are visible.
    ///     保持新创建的工作项直到 UI 外壳可见。
    /// </summary>
    public void BeginBatch()
    {
        lock (_gate)
        {
            // Batches nest. Workers stay held until the depth returns to zero, but the UI pump
            // still runs, so pending lines can draw during a batch.
            _batchDepth++;
        }
    }

    /// <summary>
    ///     Releases work items after every controller has committed.
    /// </summary>
    public void EndBatch()
    {
        var release = false;
        lock (_gate)
        {
            // An unmatched EndBatch is ignored so the depth never goes negative. Only the
            // outermost EndBatch starts workers.
            if (_batchDepth == 0) return;
            _batchDepth--;
            release = _batchDepth == 0;
        }

        if (release) KickWorkers();
    }

    /// <summary>
    ///     Clears all translation decorations.
    /// </summary>
    public void ClearAll(IEnumerable<MessageItemViewModel> messages)
    {
        lock (_gate)
        {
            foreach (var message in messages)
                if (message.HasProcessedLine)
                    _clears.Add(UiOp.Clear(_generation, message));
        }

        KickPump();
    }

    /// <summary>
    ///     Applies translation to messages.
    /// </summary>
    public void ApplyAll(IEnumerable<MessageItemViewModel> messages)
    {
        // AddFirst and Insert(0) reverse the input order. For messages A, B, C, both the wait list
        // and the pending ops become C, B, A, so the last message is drawn and started first.
        var source = messages as IList<MessageItemViewModel> ?? messages.ToList();
        var kick = false;
        lock (_gate)
        {
            foreach (var message in source)
                if (TryCreateLocked(message, out var item) && item != null)
                {
                    _wait.AddFirst(item);
                    _pendings.Insert(0, UiOp.Pending(item));
                }

            kick = _batchDepth == 0;
        }

        // The pump is kicked even inside a batch so the queued pending markers get drawn.
        if (kick) KickWorkers();
        KickPump();
    }

    /// <summary>Applies translation and waits until its UI work is decided.</summary>
    public Task ApplyAsync(MessageItemViewModel message)
    {
        // Ineligible messages get an already completed task. Otherwise the task completes once the
        // result is drawn or the work is dropped.
        WorkItem? item;
        var drawNow = true;
        lock (_gate)
        {
            if (!TryCreateLocked(message, out item)) return Task.CompletedTask;
            // Inside an Android batch the pending line is not drawn immediately.
            drawNow = !OperatingSystem.IsAndroid() || _batchDepth == 0;
        }

        // The pending line is painted outside the lock on the calling thread, not through the
        // pump.
        if (drawNow) PaintPendingNow(message);

        var kick = false;
        var skipped = false;
        lock (_gate)
        {
            // An invalidation or disable may have happened between the two locks. The item is then
            // dropped instead of queued.
            if (item!.Generation != _generation || _processor == null)
            {
                item.Done.TrySetResult(true);
                skipped = true;
            }
            else
            {
                _wait.AddFirst(item);
                kick = _batchDepth == 0;
            }
        }

        if (skipped)
        {
            // The pending text is removed only if it is still showing for the body that was
            // requested, so an edited message or a real result is left alone.
            if (message.ProcessedLine == PendingText &&
                string.Equals(message.Body, item!.Request.Body, StringComparison.Ordinal))
                message.ClearProcessedLine();
            return item.Done.Task;
        }

        if (kick) KickWorkers();
        return item!.Done.Task;
    }

    /// <summary>Draws a pending line without waiting for worker scheduling.</summary>
    private void PaintPendingNow(MessageItemViewModel message)
    {
        message.SetProcessedLine(PendingText);
        ApplyStyle(message);
    }

    /// <summary>Creates one work item when the message is eligible.</summary>
    private bool TryCreateLocked(MessageItemViewModel message, out WorkItem? item)
    {
        // A message needs an installed processor and token, must not be deleted, and must have a
        // visible body. The processor, token and generation are captured here so later enable,
        // disable or cancel calls can be detected.
        item = null;
        if (_processor == null || _cts == null) return false;
        if (message.IsDeleted || !message.HasVisibleBody) return false;
        item = new WorkItem(
            message,
            new MessageProcessRequest(
                message.Id, message.ConversationId, message.Body, message.IsOutgoing, message.IsGroup,
                _currentUserId()),
            _processor, _cts.Token, _generation);
        return true;
    }

    /// <summary>Invalidates every pending and completed translation.</summary>
    private void InvalidateLocked()
    {
        // Raising the generation makes every queued item and UI op stale. Items already running
        // keep their old token, which is now canceled.
        _generation++;
        var oldCts = _cts;
        _cts = null;
        try
        {
            oldCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        oldCts?.Dispose();

        // Every waiter is completed so no ApplyAsync caller is left waiting on work that will
        // never run.
        foreach (var item in _wait) item.Done.TrySetResult(true);
        _wait.Clear();

        CompleteAndClear(_results);
        CompleteAndClear(_clears);
        CompleteAndClear(_styles);
        CompleteAndClear(_pendings);
    }

    /// <summary>Completes queued waiters and clears one queue.</summary>
    private static void CompleteAndClear(List<UiOp> ops)
    {
        foreach (var op in ops) op.Done?.TrySetResult(true);
        ops.Clear();
    }

    /// <summary>Queues a remote result, replacing its pending marker.</summary>
    private void EnqueueResultLocked(WorkItem item, string? result)
    {
        // The pending op for the same message instance is removed so a late pending marker cannot
        // paint over the result.
        _pendings.RemoveAll(op => ReferenceEquals(op.Message, item.Message));
        _results.Add(UiOp.Result(item, result));
    }

    /// <summary>
    /// Starts ready workers up to the configured concurrency.
    /// 启动可用的工作线程达到配置的并发数。
    /// </summary>
    private void KickWorkers()
    {
        List<WorkItem>? ready = null;
        lock (_gate)
        {
            if (_batchDepth > 0) return;
            // At most MaxConcurrency (4) requests run at once. Stale or canceled items are
            // completed and skipped without taking a slot.
            while (_running < MaxConcurrency && _wait.First != null)
            {
                var item = _wait.First.Value;
                _wait.RemoveFirst();
                if (item.Generation != _generation || item.Token.IsCancellationRequested)
                {
                    item.Done.TrySetResult(true);
                    continue;
                }

                _running++;
                (ready ??= []).Add(item);
            }
        }

        if (ready == null) return;
        // Workers start outside the lock, so the processor never runs under _gate.
        foreach (var item in ready) _ = RunWorkerAsync(item);
    }

    /// <summary>Runs one remote translation request.</summary>
    private async Task RunWorkerAsync(WorkItem item)
    {
        try
        {
            string? result = null;
            var canceled = false;
            try
            {
                // Task.Run keeps the processor's synchronous part off the caller's thread. If the
                // token is already canceled, Task.Run throws OperationCanceledException instead of
                // starting.
                result = await Task.Run(
                    async () => await item.Processor(item.Request, item.Token).ConfigureAwait(false),
                    item.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                canceled = true;
            }
            catch
            {
                // Any other failure becomes a null result, which ApplyOp treats as clearing the
                // line.
                result = null;
            }

            if (canceled || item.Token.IsCancellationRequested)
            {
                item.Done.TrySetResult(true);
                return;
            }

            var queued = false;
            lock (_gate)
            {
                // A result is queued only while its generation is current and a processor is still
                // installed. Otherwise only the waiter is completed.
                if (item.Generation == _generation && _processor != null)
                {
                    EnqueueResultLocked(item, result);
                    queued = true;
                }
            }

            if (queued) KickPump();
            else item.Done.TrySetResult(true);
        }
        finally
        {
            lock (_gate)
            {
                // This runs even after a failure, so _running stays accurate and the next waiting
                // item can start.
                _running--;
            }

            KickWorkers();
        }
    }

    /// <summary>Schedules a UI drain when needed.</summary>
    private void KickPump()
    {
        // The compare-exchange lets only one pump run at a time. Later kicks just add to the
        // queues it is draining.
        if (Interlocked.CompareExchange(ref _pumpScheduled, 1, 0) != 0) return;
        _ = RunPumpAsync();
    }

    /// <summary>Drains queued UI writes.</summary>
    private async Task RunPumpAsync()
    {
        try
        {
            while (true)
            {
                var more = false;
                _postToUi(() => { more = Drain(); });
                if (!more) break;
                await _yieldFrame().ConfigureAwait(false);
            }
        }
        finally
        {
            // The flag is reset before the queues are rechecked. Ops queued after the last Drain
            // saw the flag still set, so without this restart they could sit undrawn.
            Interlocked.Exchange(ref _pumpScheduled, 0);
            var restart = false;
            lock (_gate)
            {
                restart = HasUiLocked();
            }

            if (restart) KickPump();
        }
    }

    /// <summary>
    /// Applies up to one bounded UI batch on the UI thread.
    /// </summary>
    private bool Drain()
    {
        // At most WritesPerFrame (16) ops are drawn per call. Stale ops are completed without
        // using a slot, and drawing happens outside the lock.
        var batch = new List<UiOp>(WritesPerFrame);
        var more = false;
        lock (_gate)
        {
            while (batch.Count < WritesPerFrame)
            {
                var op = DequeueNextLocked();
                if (op == null) break;
                if (!ShouldApplyLocked(op))
                    op.Done?.TrySetResult(true);
                else
                    batch.Add(op);
            }

            more = HasUiLocked();
        }

        foreach (var op in batch) ApplyOp(op);
        return more;
    }

    /// <summary>Dequeues the next UI operation.</summary>
    private UiOp? DequeueNextLocked()
    {
        // Results go first, then clears, styles and pending markers, so a pending marker never
        // outruns a result already waiting.
        if (TryTake(_results, out var op)) return op;
        if (TryTake(_clears, out op)) return op;
        if (TryTake(_styles, out op)) return op;
        if (TryTake(_pendings, out op)) return op;
        return null;
    }

    /// <summary>Takes one queued UI operation.</summary>
    private static bool TryTake(List<UiOp> list, out UiOp? op)
    {
        if (list.Count == 0)
        {
            op = null;
            return false;
        }

        op = list[0];
        list.RemoveAt(0);
        return true;
    }

    /// <summary>Returns whether UI operations are queued.</summary>
    private bool HasUiLocked()
    {
        return _results.Count > 0 || _clears.Count > 0 || _styles.Count > 0 || _pendings.Count > 0;
    }

    /// <summary>Validates a queued operation immediately before drawing it.</summary>
    private bool ShouldApplyLocked(UiOp op)
    {
        if (op.Generation != _generation) return false;
        return op.Kind switch
        {
            UiKind.Pending => SameMessage(op) && _results.All(result => !ReferenceEquals(result.Message, op.Message)) &&
                              op.Message.ProcessedLine.Length == 0,
            UiKind.Result => SameMessage(op),
            UiKind.Clear or UiKind.Style => op.Message.HasProcessedLine,
            _ => false
        };
    }

    /// <summary>Checks that a UI operation targets the exact retained message.</summary>
    private static bool SameMessage(UiOp op)
    {
        // The id and body recorded when the op was created must still match, so a result for text
        // that has since been edited is dropped.
        return string.Equals(op.Message.Id, op.MessageId, StringComparison.Ordinal) &&
               string.Equals(op.Message.Body, op.Body, StringComparison.Ordinal);
    }

    /// <summary>Applies one UI operation.</summary>
    private void ApplyOp(UiOp op)
    {
        // An invalidation can land between the locked check in Drain and this write, so the
        // generation is read again here.
        if (Volatile.Read(ref _generation) != op.Generation)
        {
            op.Done?.TrySetResult(true);
            return;
        }

        switch (op.Kind)
        {
            case UiKind.Result:
                // A blank or null result removes the pending line instead of drawing empty text.
                if (string.IsNullOrWhiteSpace(op.Text))
                    op.Message.ClearProcessedLine();
                else
                {
                    op.Message.SetProcessedLine(op.Text);
                    ApplyStyle(op.Message);
                }

                // Only Result ops carry a completion signal.
                op.Done?.TrySetResult(true);
                break;
            case UiKind.Clear:
                op.Message.ClearProcessedLine();
                break;
            case UiKind.Style:
                ApplyStyle(op.Message);
                break;
            case UiKind.Pending:
                PaintPendingNow(op.Message);
                break;
        }
    }

    /// <summary>Stores one pending translation request.</summary>
    private sealed class WorkItem(
        MessageItemViewModel message,
        MessageProcessRequest request,
        Func<MessageProcessRequest, CancellationToken, Task<string?>> processor,
        CancellationToken token,
        int generation)
    {
        public MessageItemViewModel Message { get; } = message;

        public MessageProcessRequest Request { get; } = request;

        public Func<MessageProcessRequest, CancellationToken, Task<string?>> Processor { get; } = processor;

        public CancellationToken Token { get; } = token;

        public int Generation { get; } = generation;

        /// <summary>
        /// Continuations run asynchronously, so code awaiting Done never runs inline while
        /// TrySetResult is called under _gate.
        /// </summary>
        public TaskCompletionSource<bool> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>Kinds of UI write.</summary>
    private enum UiKind
    {
        Result,
        Clear,
        Style,
        Pending
    }

    /// <summary>Stores one UI write operation.</summary>
    private sealed class UiOp
    {
        private UiOp(
            UiKind kind, int generation, MessageItemViewModel message, string messageId, string body, string? text,
            TaskCompletionSource<bool>? done)
        {
            Kind = kind;
            Generation = generation;
            Message = message;
            MessageId = messageId;
            Body = body;
            Text = text;
            Done = done;
        }

        /// <summary>Gets the operation kind.</summary>
        public UiKind Kind { get; }

        /// <summary>Gets the generation at creation time.</summary>
        public int Generation { get; }

        /// <summary>Gets the target view model.</summary>
        public MessageItemViewModel Message { get; }

        /// <summary>Gets the eligibility message identifier.</summary>
        public string MessageId { get; }

        /// <summary>Gets the eligibility body text.</summary>
        public string Body { get; }

        /// <summary>Gets the translation text for Result operations.</summary>
        public string? Text { get; }

        /// <summary>Gets an optional completion signal.</summary>
        public TaskCompletionSource<bool>? Done { get; }

        /// <summary>Creates a result operation.</summary>
        public static UiOp Result(WorkItem item, string? text)
        {
            // The id and body come from the request snapshot, not the live message, so SameMessage
            // catches edits made after the request was created.
            return new UiOp(
                UiKind.Result, item.Generation, item.Message, item.Request.MessageId, item.Request.Body, text,
                item.Done);
        }

        /// <summary>Creates a pending operation.</summary>
        public static UiOp Pending(WorkItem item)
        {
            return new UiOp(
                UiKind.Pending, item.Generation, item.Message, item.Request.MessageId, item.Request.Body, null, null);
        }

        /// <summary>Creates a clear operation.</summary>
        public static UiOp Clear(int generation, MessageItemViewModel message)
        {
            // Clear and Style snapshot the message as it is when queued.
            return new UiOp(UiKind.Clear, generation, message, message.Id, message.Body, null, null);
        }

        /// <summary>Creates a style operation.</summary>
        public static UiOp Style(int generation, MessageItemViewModel message)
        {
            return new UiOp(UiKind.Style, generation, message, message.Id, message.Body, null, null);
        }
    }
}
