/*
 * Renders a chat history as one read-only, word-wrapping CPF TextBox document. Each message
 * becomes a full-width lane block, preceded by a centred day-header block when it has one.
 * Plain-text messages are drawn as an inline bubble made of styled text runs and emoji pictures.
 * Any other message, and any plain message with extras such as reactions or mention chips, also
 * gets an embedded MessageListItem control. The private HistoryTextBox subclass holds per-document
 * state: property-changed unsubscribe actions, the set of bubbles that already carry a translation
 * line, and the lanes whose hover strip it shows by hit-testing the mouse against laid-out lines.
 * Reset must run before a rebuild so old subscriptions and hover rows are released, and on Android
 * the subclass also keeps the view pinned to the bottom while arranging.
 */
using CPF;
using CPF.Controls;
using CPF.Documents;
using CPF.Drawing;
using CPF.Input;
using CPF.Styling;
using SignalCpf.Controls.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Color = CPF.Drawing.Color;
using FontStyle = CPF.Drawing.FontStyles;
using Point = CPF.Drawing.Point;
using Rect = CPF.Drawing.Rect;

namespace SignalCpf.Controls
{
    /// <summary>
    /// 聊天全文的单一内容视图：一个只读 CPF TextBox 而非 ListBox + 虚拟化面板。
    /// </summary>
    internal static class MessageHistoryDocument
    {
        // 气泡最大宽度占正文区比例。
        private const float BodyWidthRatio = 0.7f;

        /// <summary>
        /// Builds the host as the private HistoryTextBox subclass so the other entry points can
        /// cast to it; a plain TextBox passed to Reset or Add is left untouched.
        /// </summary>
        public static TextBox Create()
        {
            return new HistoryTextBox
            {
                Width = (FloatField)"100%",
                Height = (FloatField)"100%",
                IsReadOnly = true,
                WordWarp = true,
                HScrollBarVisibility = ScrollBarVisibility.Hidden,
                VScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = AppTheme.Surface,
                BorderFill = "Transparent",
            };
        }

        /// <summary>坐底：安卓下改为在排列中粘底。</summary>
        public static void PinToEnd(TextBox history)
        {
            // A HistoryTextBox picks the platform behaviour itself; any other TextBox just gets
            // ScrollToEnd.
            if (history is HistoryTextBox box)
            {
                box.PinToEnd();
            }
            else
            {
                history.ScrollToEnd();
            }
        }

        public static void Show(TextBox history, IEnumerable<MessageItemViewModel> messages)
        {
            // Reset runs first so the previous messages' handlers, translation marks and hover
            // rows are released before the new blocks are built.
            Reset(history);
            Append(history, messages);
        }

        /// <summary>清空文档与内嵌块及其文档样式。</summary>
        public static void Reset(TextBox history)
        {
            if (history is not HistoryTextBox host)
            {
                return;
            }
            // Handlers are detached before the blocks are cleared, otherwise old view models would
            // keep refilling bubbles that are no longer in the document.
            host.ClearDocumentBindings();

            Document document = history.Document!;
            ((Block)document).Children.Clear();
            // Styles are cleared as well, so the next Add starts numbering style indexes from 0
            // again.
            document.Styles.Clear();
        }

        public static void Append(TextBox history, IEnumerable<MessageItemViewModel> messages)
        {
            Add(history, messages, false);
        }

        /// <summary>分页前插：每条紧挨日期头插在最前面。</summary>
        public static void InsertFront(TextBox history, IEnumerable<MessageItemViewModel> messages)
        {
            Add(history, messages, true);
        }

        /// <summary>
        /// Walks the messages in order and emits an optional day-header block and then one lane
        /// block for each. With atFront, blocks go in at a running index that starts at 0, so a
        /// batch lands before the existing content in its own order rather than reversed.
        /// </summary>
        private static void Add(TextBox history, IEnumerable<MessageItemViewModel> messages, bool atFront)
        {
            // Sampled once per batch: every bubble and translation line in this batch keeps this
            // width even if the control is resized later.
            float bodyWidth = BodyPixelWidth(history);
            if (history is not HistoryTextBox host)
            {
                return;
            }
            Document document = history.Document!;

            int frontIndex = 0;
            foreach (MessageItemViewModel message in messages)
            {
                if (message.HasDayHeader)
                {
                    // The day header is a centred, full-width block holding one 12-point run in
                    // the meta colour.
                    var divider = new Block { Width = (FloatField)"100%", TextAlignment = TextAlignment.Center, WordWarp = true };
                    divider.Add(message.DayHeader, Style(document, AppTheme.MessageMeta, 12));
                    Place(document, divider, atFront, ref frontIndex);
                }

                // Outgoing lanes align right and incoming lanes align left; the bubble resets its
                // own alignment to left so its text reads normally.
                TextAlignment alignment = message.IsOutgoing ? TextAlignment.Right : TextAlignment.Left;
                var lane = new Block { Width = (FloatField)"100%", TextAlignment = alignment, WordWarp = true };
                bool plainText = IsPlainText(message);
                if (plainText)
                {
                    // MaxWidth caps the bubble at bodyWidth, for example 537.6 px when the control
                    // is 800 px wide.
                    var bubble = new InlineBlock
                    {
                        MaxWidth = (FloatField)bodyWidth,
                        WordWarp = true,
                        TextAlignment = TextAlignment.Left,
                        Background = new RoundedFill(message.BubbleBackground, UiMetrics.RadiusBubble),
                        Padding = new Thickness(9, 5, 9, 5),
                        Margin = new Thickness(16, 2, 16, 2),
                    };
                    FillBubble(history, document, bubble, message, bodyWidth);
                    // Keeps the bubble in sync after placement; the unsubscribe action is stored
                    // on the host so Reset can release it.
                    Watch(host, message, document, bubble, bodyWidth);
                    // 悬停操作按气泡外侧悬浮：绝不占气泡里的位置。
                    if (!OperatingSystem.IsAndroid())
                    {
                        var hover = new MessageHoverActions { DataContext = message };
                        var hoverLine = new InlineUIContainer { UIElement = hover };
                        // The strip goes on the side facing the middle: before a right-aligned
                        // outgoing bubble and after a left-aligned incoming one.
                        if (message.IsOutgoing)
                        {
                            lane.Add(hoverLine);
                            lane.Add(bubble);
                        }
                        else
                        {
                            lane.Add(bubble);
                            lane.Add(hoverLine);
                        }
                        // Registers the lane so that mouse movement over its visual row can reveal
                        // this strip.
                        host.TrackHover(lane, hover);
                    }
                    else
                    {
                        // Android gets no hover strip, only the bubble.
                        lane.Add(bubble);
                    }
                }
                // Non-plain messages are drawn wholly by MessageListItem. Plain ones that need
                // extras get one too, with its body and bubble hidden so the text is not drawn
                // twice, and with its day header hidden when a divider block was already emitted.
                if (!plainText || NeedsFullItem(message))
                {
                    // Reactions / Unread divider / SelectionMode checkbox are visual-tree
                    // features of the ListBox item template: keep those messages on that path.
                    lane.Add(new InlineUIContainer { UIElement = new MessageListItem { HideBodyText = plainText, HideBubble = plainText, HideDayHeader = message.HasDayHeader, DataContext = message } });
                }
                Place(document, lane, atFront, ref frontIndex);
            }
        }

        /// <summary>
        /// With atFront, inserts through the Children IList at frontIndex and advances it; if
        /// Children is not an IList, the block is appended at the end instead.
        /// </summary>
        private static void Place(Document document, Block block, bool atFront, ref int frontIndex)
        {
            if (atFront && ((Block)document).Children is System.Collections.IList list)
            {
                list.Insert(frontIndex, block);
                frontIndex++;
            }
            else
            {
                ((Block)document).Add(block);
            }
        }

        private static float BodyPixelWidth(TextBox history)
        {
            // 尚未布局时 ActualSize 为 0，按 800 估算。
            float w = history.ActualSize.Width;
            // Anything under 80 px counts as unlaid-out. For example, 800 gives (800 - 32) * 0.7 =
            // 537.6, while 200 gives 117.6, which is raised to the 120 floor.
            if (w < 80f) w = 800f;
            return MathF.Max(120f, (w - 32f) * BodyWidthRatio);
        }

        private static void Watch(HistoryTextBox history, MessageItemViewModel message, Document document, Block body, float bodyWidth)
        {
            // Only view models that implement INotifyPropertyChanged are watched. Body or
            // MetaLabel changes rebuild the whole bubble, while ProcessedLine or ProcessedDisplay
            // changes only add a translation line if the bubble lacks one.
            if (message is not INotifyPropertyChanged observable)
            {
                return;
            }
            PropertyChangedEventHandler handler = (_, e) =>
            {
                if (e.PropertyName is nameof(MessageItemViewModel.Body) or nameof(MessageItemViewModel.MetaLabel))
                {
                    FillBubble(history, document, body, message, bodyWidth);
                }
                else if (e.PropertyName is "ProcessedLine" or "ProcessedDisplay")
                {
                    EnsureTranslation(history, document, body, message, bodyWidth);
                }
            };
            observable.PropertyChanged += handler;
            // The unsubscribe closure captures the same handler instance, so removal matches the
            // subscription exactly.
            history.AddDetach(() => observable.PropertyChanged -= handler);
        }

        private static bool IsPlainText(MessageItemViewModel message)
        {
            // The bubble path needs visible body text and none of the richer content kinds; a
            // message that fails any check is drawn by MessageListItem alone.
            return message.HasVisibleBody && !message.HasAttachment && !message.HasQuote
                && !message.HasStoryReply && !message.HasLinkPreview && !message.HasSharedContact
                && !message.HasPoll && !message.IsViewOnce;
        }

        private static bool NeedsFullItem(MessageItemViewModel message)
        {
            // Any one of these flags is enough to add a MessageListItem beneath a plain bubble.
            return message.HasUnreadDivider || message.IsSelectionMode || message.HasReactions
                || message.HasReactionAuthors || message.HasReactionAuthorUsernameLine || message.HasBodyLink
                || message.HasAdminDeleteUsernameLine || message.ShowMentionChip0 || message.ShowMentionChip1
                || message.ShowMentionChip2 || message.ShowMentionChip3 || message.ShowMentionChip4;
        }

        private static void FillBubble(TextBox history, Document document, Block bubble, MessageItemViewModel message, float bodyWidth)
        {
            // Forgetting the translation mark first lets the EnsureTranslation call at the end
            // re-add the line that Children.Clear is about to remove.
            if (history is HistoryTextBox wrapper)
            {
                wrapper.ForgetTranslation(bubble);
            }
            bubble.Children.Clear();
            // Body text uses the message's bubble foreground at 13 points, reusing an existing
            // style entry when one matches.
            short body = Style(document, message.BubbleForeground, 13);
            if (message.HasSenderLabel)
            {
                short sender = Style(document, message.IsOutgoing ? AppTheme.MessageMetaOutgoing : AppTheme.Accent, 11);
                bubble.Add(message.SenderLabel, sender);
                // The newline carries the sender style and puts the label on its own line above
                // the body.
                bubble.Add("\n", sender);
            }
            AddText(bubble, message.Body, body);
            // The meta label is an embedded TextBlock that ignores hits, so it never intercepts
            // clicks meant for the bubble.
            if (message.MetaLabel.Length > 0)
            {
                bubble.Add(new InlineUIContainer
                {
                    UIElement = new TextBlock
                    {
                        Text = message.MetaLabel,
                        FontSize = 10,
                        FontFamily = "Microsoft YaHei UI",
                        Foreground = message.IsOutgoing ? AppTheme.MessageMetaOutgoing : AppTheme.MessageMeta,
                        MarginLeft = 8,
                        MarginTop = 4,
                        IsHitTestVisible = false,
                    },
                });
            }
            EnsureTranslation(history as HistoryTextBox, document, bubble, message, bodyWidth);
        }

        private static void EnsureTranslation(HistoryTextBox? history, Document document, Block bubble, MessageItemViewModel message, float bodyWidth)
        {
            // TryMarkTranslation returns false when the bubble is already marked, so repeated
            // notifications add at most one translation line per fill; without a HistoryTextBox
            // nothing is added.
            if (!message.HasProcessedLine || history == null || !history.TryMarkTranslation(bubble))
            {
                return;
            }
            short style = Style(document, message.BubbleForeground, 13);
            bubble.Add("\n", style);
            // The line is wrapped in a transparent Border whose DataContext is the message, with
            // its width taken from the batch's bodyWidth.
            bubble.Add(new InlineUIContainer { UIElement = new Border { BorderStroke = "0", Background = "Transparent", DataContext = message, Child = TranslationLine.Create(bodyWidth) } });
        }

        private static void AddText(Block body, string text, short style)
        {
            // Emoji segments that have an image become 16x16 pictures. Emoji without an image fall
            // through to the text branch and are added as characters, and empty text segments are
            // skipped.
            foreach (EmojiSegment segment in EmojiSegmenter.Split(text))
            {
                if (segment.Kind == EmojiSegmentKind.Emoji
                    && EmojiImageLoader.GetImage(segment.Value) is Image glyph)
                {
                    body.Add(new InlineUIContainer
                    {
                        UIElement = new CPF.Controls.Picture
                        {
                            Source = glyph,
                            Width = (FloatField)16,
                            Height = (FloatField)16,
                            Stretch = Stretch.Uniform,
                            IsHitTestVisible = false,
                        },
                    });
                }
                else if (segment.Value.Length > 0)
                {
                    body.Add(segment.Value, style);
                }
            }
        }

        /// <summary>
        /// 按字号、前景、背景复用已有的文档样式，没有时新建一个。
        /// </summary>
        private static short Style(Document document, string foreground, float fontSize, string background = "Transparent")
        {
            // Linear search over the document's styles: font size matches within 0.1, and colours
            // compare as case-insensitive strings of the stored values, so identical requests
            // share one index.
            foreach (DocumentStyle existing in document.Styles)
            {
                if (Math.Abs(existing.FontSize - fontSize) < .1f
                    && string.Equals(existing.Foreground?.ToString(), foreground, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(existing.Background?.ToString(), background, StringComparison.OrdinalIgnoreCase))
                {
                    return (short)document.Styles.IndexOf(existing);
                }
            }
            // A new style is appended, so its index is Count - 1 after the Add.
            var style = new DocumentStyle { FontSize = fontSize, FontFamily = "Microsoft YaHei UI", Foreground = foreground, Background = background };
            document.Styles.Add(style);
            return (short)(document.Styles.Count - 1);
        }

        /// <summary>
        /// Keeps the bookkeeping for one document. Entries are added by Watch, EnsureTranslation
        /// and TrackHover, and they are dropped together by ClearDocumentBindings.
        /// </summary>
        private sealed class HistoryTextBox : TextBox
        {
            private readonly List<Action> _detach = new();
            /// <summary>
            /// Holds bubbles that currently contain a translation line; membership is by reference.
            /// </summary>
            private readonly HashSet<Block> _translationSlots = new();
            /// <summary>
            /// Lanes are kept in insertion order, and UpdateHover takes the first lane whose row
            /// matches.
            /// </summary>
            private readonly List<(Block Lane, MessageHoverActions Actions)> _hoverRows = new();
            private MessageHoverActions? _shown;

            public bool TryMarkTranslation(Block bubble)
            {
                // HashSet.Add returns true only when the bubble was not already in the set.
                return _translationSlots.Add(bubble);
            }

            public void ForgetTranslation(Block bubble)
            {
                _translationSlots.Remove(bubble);
            }
            public void AddDetach(Action detach)
            {
                _detach.Add(detach);
            }

            public void ClearDocumentBindings()
            {
                // Runs every stored unsubscribe action before clearing the list, so each handler
                // is removed once.
                foreach (Action detach in _detach)
                {
                    detach();
                }
                _detach.Clear();
                _translationSlots.Clear();
                ClearHoverRows();
            }

            public void ClearHoverRows()
            {
                // The visible strip is hidden before the rows are forgotten, so it cannot stay
                // visible after a rebuild.
                _shown?.Show(false);
                _shown = null;
                _hoverRows.Clear();
            }

            public void TrackHover(Block lane, MessageHoverActions actions)
            {
                _hoverRows.Add((lane, actions));
                // Entering a strip shows it directly; leaving it hides it only if it is still the
                // one shown, so a later strip is not hidden by accident.
                actions.MouseEnter += (_, _) => ShowHover(actions);
                actions.MouseLeave += (_, _) => { if (ReferenceEquals(_shown, actions)) { ShowHover(null); } };
            }

            protected override void OnInitialized()
            {
                base.OnInitialized();
                // Mouse events on the inner document view are tracked too, with the Y coordinate
                // shifted by the two elements' offsets into this control's space.
                if (TextBoxView is UIElement view)
                {
                    // 文档视图上的坐标换算到本控件坐标。
                    view.MouseMove += (_, e) => UpdateHover(e.Location.Y + view.ActualOffset.Y - ActualOffset.Y);
                    view.MouseLeave += (_, _) => { if (_shown is not { IsMouseOver: true }) { ShowHover(null); } };
                }
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                UpdateHover(e.Location.Y);
            }

            protected override void OnMouseLeave(MouseEventArgs e)
            {
                base.OnMouseLeave(e);
                // 鼠标移到操作按钮时也会先触发文档离开：只有真的离开两者才收起。
                if (_shown is not { IsMouseOver: true })
                {
                    ShowHover(null);
                }
            }

            private void UpdateHover(float localY)
            {
                // Adds the current scroll offset to turn a control-local Y into a document Y. A
                // lane in selection mode ends the search with nothing shown, and no match hides
                // the current strip.
                float documentY = localY + ScrollY();
                MessageHoverActions? hit = null;
                foreach ((Block lane, MessageHoverActions actions) in _hoverRows)
                {
                    if (RowContains(lane, documentY))
                    {
                        // 选择态屏蔽操作。
                        if (actions.DataContext is IMessageItemActions state && state.IsSelectionMode)
                        {
                            break;
                        }
                        hit = actions;
                        break;
                    }
                }
                ShowHover(hit);
            }

            // 取行块在文档中的序号所在的视觉行，判断纵坐标是否落在该行范围内。
            private static bool RowContains(Block lane, float documentY)
            {
                // Lanes detached from a document never match.
                Document? document = lane.Document;
                if (document == null)
                {
                    return false;
                }
                int index = -1;
                // Finds the lane's position among the document's top-level children by reference.
                for (int i = 0; i < document.Children.Count; i++)
                {
                    if (ReferenceEquals(document.Children[i], lane))
                    {
                        index = i;
                        break;
                    }
                }
                if (index < 0)
                {
                    return false;
                }
                foreach (TextLine line in document.Lines)
                {
                    // A TextLine covers children Start through Start + Count - 1; for example,
                    // Start 4 and Count 2 covers lanes 4 and 5. The row starts at line.Y plus the
                    // lane's Top and spans the taller of lane and line.
                    if (index >= line.Start && index < line.Start + line.Count)
                    {
                        float top = line.Y + lane.Top;
                        return documentY >= top && documentY < top + MathF.Max(lane.Height, line.Height);
                    }
                }
                return false;
            }

            private void ShowHover(MessageHoverActions? actions)
            {
                // Repeated calls with the strip already shown return early, which avoids toggling
                // opacity on every mouse move.
                if (ReferenceEquals(_shown, actions))
                {
                    return;
                }
                _shown?.Show(false);
                actions?.Show(true);
                _shown = actions;
            }

            /// <summary>安卓下排列时是否粘底。</summary>
            private bool _stickToEnd;
            /// <summary>坐底代数：只有最近一次坐底请求才能撤销粘底。</summary>
            private int _stickGeneration;

            public void PinToEnd()
            {
                // Off Android this is just ScrollToEnd.
                if (!OperatingSystem.IsAndroid())
                {
                    ScrollToEnd();
                    return;
                }
                _stickToEnd = true;
                // Each call bumps the generation, and the flag is cleared two queued callbacks
                // later only if no newer PinToEnd has run, so a quick second call keeps sticking
                // for its own full window.
                int generation = ++_stickGeneration;
                InvalidateArrange();
                BeginInvoke(() => BeginInvoke(() =>
                {
                    if (generation == _stickGeneration)
                    {
                        _stickToEnd = false;
                    }
                }));
            }

            /// <summary>
            /// Both members are looked up once for all instances. Either may be null when not
            /// found, and every use checks for that.
            /// </summary>
            private static readonly System.Reflection.FieldInfo? PresenterOffsetField =
                typeof(ScrollContentPresenter).GetField("<VerticalOffset>k__BackingField",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            private static readonly System.Reflection.PropertyInfo? ChildrenProperty =
                typeof(UIElement).GetProperty("Children",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

            private void StickViewer(ScrollViewer viewer, in Rect rect)
            {
                // The target is content height minus viewport height, floored at 0 and capped by
                // VerticalMaximum when that is set; for example, content 3000 and viewport 700
                // gives 2300.
                ScrollContentPresenter? present = FindPresenter(viewer);
                // 优先用内容实测高度，取不到时退回文档高度。
                float contentHeight = present?.Child?.ActualSize.Height is > 1f and var h ? h : (base.Document?.Height ?? 0f);
                float viewportHeight = viewer.ActualSize.Height > 1f ? viewer.ActualSize.Height : rect.Height;
                if (contentHeight <= 1f || viewportHeight <= 1f)
                {
                    return;
                }
                float target = MathF.Max(0f, contentHeight - viewportHeight);
                if (viewer.VerticalMaximum > 1f)
                {
                    target = MathF.Min(target, viewer.VerticalMaximum);
                }
                // Writes the field behind the presenter's VerticalOffset directly, and only when
                // it is off by more than half a pixel.
                if (present != null && PresenterOffsetField is not null && Math.Abs(present.VerticalOffset - target) > .5f)
                {
                    PresenterOffsetField.SetValue(present, target);
                }
                if (viewer.VerticalMaximum > 1f && Math.Abs(viewer.VerticalOffset - target) > .5f)
                {
                    viewer.VerticalOffset = target;
                }
                // The viewer is arranged again with the same rect so the new offsets take effect
                // in this pass.
                viewer.Arrange(rect);
            }

            /// <summary>
            /// Depth-first search through the Children property read by reflection; an element
            /// without readable children ends that branch.
            /// </summary>
            private static ScrollContentPresenter? FindPresenter(UIElement element)
            {
                if (element is ScrollContentPresenter presenter)
                {
                    return presenter;
                }
                if (ChildrenProperty?.GetValue(element) is not System.Collections.IEnumerable children)
                {
                    return null;
                }
                foreach (object child in children)
                {
                    if (child is UIElement childElement && FindPresenter(childElement) is { } found)
                    {
                        return found;
                    }
                }
                return null;
            }

            protected override void OnLayoutUpdated()
            {
                // On Android the base handler is skipped entirely, and while sticking each layout
                // pass re-pins every ScrollViewer child to the bottom.
                if (!OperatingSystem.IsAndroid())
                {
                    base.OnLayoutUpdated();
                    return;
                }
                if (!_stickToEnd)
                {
                    return;
                }
                Rect rect = new Rect(0, 0, ActualSize.Width, ActualSize.Height);
                foreach (UIElement child in Children)
                {
                    if (child is ScrollViewer viewer)
                    {
                        StickViewer(viewer, rect);
                    }
                }
            }

            private float ScrollY()
            {
                // Returns the first ScrollViewer child's offset, or 0 when there is none.
                foreach (UIElement child in Children)
                {
                    if (child is ScrollViewer viewer)
                    {
                        return viewer.VerticalOffset;
                    }
                }
                return 0;
            }

            private int _arrangeDepth;

            /// <summary>
            /// Calls that arrive while an arrange is already running return finalSize without
            /// arranging, and the finally restores the counter even when a child arrange throws.
            /// </summary>
            protected override Size ArrangeOverride(in Size finalSize)
            {
                // 防止排列重入。
                if (_arrangeDepth > 0)
                {
                    return finalSize;
                }
                _arrangeDepth++;
                try
                {
                    Rect rect = new Rect(0, 0, finalSize.Width, finalSize.Height);
                    foreach (UIElement child in Children)
                    {
                        if (child is ScrollViewer viewer)
                        {
                            // Each ScrollViewer child fills the whole arranged area.
                            viewer.Arrange(rect);
                            // 粘底：把文档底顶在视口底。
                            if (OperatingSystem.IsAndroid() && _stickToEnd)
                            {
                                StickViewer(viewer, rect);
                            }
                        }
                    }
                }
                finally
                {
                    _arrangeDepth--;
                }
                return finalSize;
            }
        }
    }

    /// <summary>气泡旁的悬浮动作：…(菜单) ↩(回复) ♡(点赞)。</summary>
    public class MessageHoverActions : Control
    {
        /// <summary>
        /// Each button occupies a 26 px square slot around a 16 px icon, which gives an inset of
        /// (26 - 16) / 2 = 5 px on each side.
        /// </summary>
        private const float Slot = 26f, Icon = 16f;

        private CPF.Effects.OpacityEffect? _fade;

        public void Show(bool show)
        {
            // Does nothing before InitializeComponent has created the opacity effect.
            if (_fade == null)
            {
                return;
            }
            // 用透明度显隐，收起时不参与命中。
            _fade.Opacity = show ? 1 : 0;
            IsHitTestVisible = show;
        }

        /// <summary>
        /// The strip starts fully transparent and ignores hits, and holds three buttons in a row:
        /// context menu, reply, and react with the first react emoji.
        /// </summary>
        protected override void InitializeComponent()
        {
            Background = "Transparent";
            Height = Slot;
            // 初始收起：不参与命中。
            IsHitTestVisible = false;
            _fade = new CPF.Effects.OpacityEffect { Opacity = 0 };
            Effect = _fade;
            Children.Add(new CPF.Controls.StackPanel
            {
                Orientation = Orientation.Horizontal,
                Height = Slot,
                Children =
                {
                    IconButton("…", vm => vm.RequestContextMenu()),
                    IconButton("↩", vm => vm.RequestReply()),
                    IconButton("♡", vm => vm.RequestReact(vm.ReactEmoji1)),
                }
            });
        }

        /// <summary>
        /// The icon face is offset by the inset inside its slot and takes a highlight background
        /// through a trigger while the mouse is over it.
        /// </summary>
        private UIElement IconButton(string glyph, Action<IMessageItemActions> onClick)
        {
            float inset = (Slot - Icon) / 2;
            var face = new CPF.Controls.Border
            {
                Width = Icon,
                Height = Icon,
                MarginLeft = inset,
                MarginTop = inset,
                CornerRadius = (CornerRadius)"4",
                Background = "Transparent",
                BorderFill = null,
                BorderStroke = "0",
                Child = IconVisual(glyph),
            };
            face.Triggers.Add(new Trigger
            {
                Property = "IsMouseOver",
                PropertyConditions = v => v is true,
                Setters = { { "Background", "190,230,253" } },
            });
            face.MouseDown += (s, e) =>
            {
                // A left press runs the action only outside selection mode, but it is marked
                // handled either way so it goes no further.
                if (e is { MouseButton: MouseButton.Left })
                {
                    if (DataContext is IMessageItemActions vm && !vm.IsSelectionMode)
                    {
                        onClick(vm);
                    }
                    e.Handled = true;
                }
            };
            return new CPF.Controls.Border
            {
                Width = Slot,
                Height = Slot,
                Background = null,
                BorderFill = null,
                BorderStroke = "0",
                Child = face,
            };
        }

        // 优先用内置 emoji 图片，取不到时回退为字体字形。
        private static UIElement IconVisual(string glyph)
        {
            // Both variants are 16 px and ignore hits, so presses land on the face border that
            // owns the MouseDown handler.
            if (EmojiImageLoader.GetImage(glyph) is Image image)
            {
                return new CPF.Controls.Picture
                {
                    Source = image,
                    Width = Icon,
                    Height = Icon,
                    Stretch = Stretch.Uniform,
                    IsHitTestVisible = false,
                };
            }
            return new CPF.Controls.TextBlock
            {
                Text = EmojiImageLoader.CanonicalGlyph(glyph),
                FontSize = Icon,
                Width = Icon,
                Height = Icon,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Middle,
                Foreground = AppTheme.Icon,
                FontFamily = "SignalCpfEmoji",
                IsHitTestVisible = false,
            };
        }
    }
}
