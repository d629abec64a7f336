/*
 * Hosts a dockable chat pane inside Revit that sends the conversation to a chat API and lets the
 * model call Revit tools. A send appends the user's text to _conversation, and SendAndProcessAsync
 * then loops. Each pass posts the whole history, records the assistant reply and shows any text.
 * For each requested tool it raises an ExternalEvent so the handler runs inside Revit's API
 * context, then awaits a TaskCompletionSource that the handler's OnCompleted callback completes.
 * The tool results go back as one user message and the loop repeats until a reply asks for no
 * tools, while _isBusy keeps one exchange running at a time.
 */
using AnnoPro;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TextBox = System.Windows.Controls.TextBox;
using System.Windows.Input;
using System.Windows.Media;

namespace AppConfig;

public partial class ChatPanel : UserControl, IDockablePaneProvider
{
    /// <summary>
    /// Set by SetUIApplication after construction, and null until then.
    /// </summary>
    private UIApplication? _uiApp;
    private readonly ClaudeApiService _apiService;
    private readonly RevitToolHandler _toolHandler;
    private readonly ExternalEvent _toolEvent;
    /// <summary>
    /// Full message history sent on every request. It grows with each turn and only the Clear
    /// button empties it.
    /// </summary>
    private readonly List<ClaudeMessage> _conversation = new();
    /// <summary>
    /// True while an exchange is in flight. OnSend_Click returns early while it is set, so a second
    /// Enter cannot interleave requests.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Completion source for the single tool call currently awaited. It is replaced before each
    /// Raise and completed from the handler's OnCompleted callback.
    /// </summary>
    private TaskCompletionSource<string>? _toolTcs;

    /// <summary>
    /// Passed to ClaudeApiService together with the tool definitions in the constructor.
    /// </summary>
    private const string SystemPrompt =
        "You are an AI assistant embedded inside Autodesk Revit via the AnnoPro add-in. " +
        "You can query the Revit model using the provided tools. " +
        "Answer the user's questions about the model, elements, parameters, levels, rooms, etc. " +
        "When the user asks about model data, use the appropriate tool first. " +
        "For write operations (set_parameter_value, delete_elements), always confirm with the user before executing. " +
        "Keep answers concise and relevant to Revit/BIM. " +
        "Respond in the same language the user writes in.";

    /// <summary>
    /// InitializeComponent must run first so the controls named in XAML exist. Dispatcher.Invoke
    /// completes _toolTcs on the panel's UI thread whatever thread OnCompleted is called from.
    /// TrySetResult ignores a second completion instead of throwing.
    /// </summary>
    public ChatPanel()
    {
        InitializeComponent();

        _toolHandler = new RevitToolHandler
        {
            OnCompleted = result =>
            {
                Dispatcher.Invoke(() => _toolTcs?.TrySetResult(result));
            }
        };
        // Created once and raised for every tool call. Revit runs the handler later, when it next
        // processes external events, not inside Raise.
        _toolEvent = ExternalEvent.Create(_toolHandler);

        _apiService = new ClaudeApiService(
            RevitToolHandler.GetToolDefinitions(),
            SystemPrompt);
    }

    public void SetUIApplication(UIApplication uiApp) => _uiApp = uiApp;

    /// <summary>
    /// Revit calls this when the pane is registered. The panel itself becomes the pane content,
    /// docked on the right and tabbed behind the Properties palette.
    /// </summary>
    public void SetupDockablePane(DockablePaneProviderData data)
    {
        data.FrameworkElement = this;
        data.InitialState = new DockablePaneState
        {
            DockPosition = DockPosition.Right,
            TabBehind = Autodesk.Revit.UI.DockablePanes.BuiltInDockablePanes.PropertiesPalette
        };
    }

    /// <summary>
    /// Builds a small modal dialog in code. Save trims the text, stores it through AppConfig and
    /// writes the settings file at once. Cancel, Escape or closing the window leaves the stored key
    /// unchanged, and IsDefault and IsCancel map Enter and Escape to the two buttons.
    /// </summary>
    private void OnApiKey_Click(object sender, RoutedEventArgs e)
    {
        var win = new Window
        {
            Title = "Anthropic API Key",
            Width = 400, Height = 130,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false
        };
        var panel = new StackPanel { Margin = new System.Windows.Thickness(12) };
        var txt = new TextBox
        {
            Text = AppConfig.ClaudeApiKey ?? "",
            Margin = new System.Windows.Thickness(0, 0, 0, 8)
        };
        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var ok = new Button { Content = "Save", Width = 60, Margin = new System.Windows.Thickness(0, 0, 6, 0), IsDefault = true };
        var cancel = new Button { Content = "Cancel", Width = 60, IsCancel = true };
        ok.Click += (_, __) =>
        {
            AppConfig.ClaudeApiKey = txt.Text.Trim();
            AppConfig.Save();
            win.DialogResult = true;
            win.Close();
        };
        cancel.Click += (_, __) => { win.DialogResult = false; win.Close(); };
        btns.Children.Add(ok);
        btns.Children.Add(cancel);
        panel.Children.Add(txt);
        panel.Children.Add(btns);
        win.Content = panel;
        win.ShowDialog();
    }

    /// <summary>
    /// Clearing both collections keeps the visible transcript and the history sent to the API in
    /// step, so the next question starts a fresh conversation.
    /// </summary>
    private void OnClear_Click(object sender, RoutedEventArgs e)
    {
        _conversation.Clear();
        pnlMessages.Children.Clear();
    }

    /// <summary>
    /// Enter sends and Shift+Enter is left to the text box. Setting Handled stops the Enter from
    /// also reaching the text box.
    /// </summary>
    private void OnInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            e.Handled = true;
            OnSend_Click(sender, e);
        }
    }

    /// <summary>
    /// Declared async void because it is an event handler; SendAndProcessAsync catches its own
    /// exceptions. Blank input, or input typed while an exchange is running, is ignored without
    /// clearing the box.
    /// </summary>
    private async void OnSend_Click(object sender, RoutedEventArgs e)
    {
        var question = txtInput.Text.Trim();
        if (string.IsNullOrEmpty(question) || _isBusy) return;

        txtInput.Text = "";
        AddMessageBubble("You", question, isUser: true);
        _conversation.Add(new ClaudeMessage { Role = "user", Content = question });

        await SendAndProcessAsync();
    }

    /// <summary>
    /// Runs one user turn to completion, possibly over several requests. A question answered
    /// directly takes one request and ends at the break. A question that triggers two tool calls
    /// takes one request, two tool runs, one tool_result message, and a second request whose plain
    /// answer ends the loop.
    /// </summary>
    private async Task SendAndProcessAsync()
    {
        _isBusy = true;
        btnSend.IsEnabled = false;
        AddThinkingIndicator();

        try
        {
            while (true)
            {
                // The whole history is resent each time because the messages API keeps no state
                // between calls.
                var response = await _apiService.SendAsync(_conversation);

                // Extract content blocks for the conversation history
                var contentBlocks = new List<ContentBlock>();
                string textSoFar = "";
                List<ContentBlock> toolUses = new();

                // Every block is kept for history, but only text and tool_use blocks are acted on.
                // Several text blocks are joined into one bubble.
                foreach (var block in response.Content)
                {
                    // Add to content blocks for history
                    contentBlocks.Add(block);

                    if (block.Type == "text")
                    {
                        textSoFar += block.Text;
                    }
                    else if (block.Type == "tool_use")
                    {
                        toolUses.Add(block);
                    }
                }

                // Add assistant message to conversation
                _conversation.Add(new ClaudeMessage
                {
                    Role = "assistant",
                    Content = contentBlocks.Select(b => {
                        // Each block is rebuilt as a dictionary with just the keys its type uses.
                        // Tool_use entries keep the id that the later tool_result must refer to.
                        var dict = new Dictionary<string, object?> { { "type", b.Type } };
                        if (b.Type == "text") dict["text"] = b.Text;
                        if (b.Type == "tool_use") { dict["id"] = b.Id; dict["name"] = b.Name; dict["input"] = b.Input; }
                        return dict;
                    }).ToList()
                });

                // Whitespace-only text is not shown. When text is shown, the thinking line is
                // removed before the answer bubble is added.
                if (!string.IsNullOrWhiteSpace(textSoFar))
                {
                    RemoveThinkingIndicator();
                    AddMessageBubble("Claude", textSoFar);
                }

                // Stops when the reply requests no tools or when its stop reason is anything other
                // than tool_use.
                if (toolUses.Count == 0 || response.StopReason != "tool_use")
                    break;

                // Execute each tool call inside Revit
                var toolResults = new List<ContentBlock>();
                // Tools run one after another, each awaited before the next is raised, so
                // ToolName, ToolInput and _toolTcs never serve two calls at once.
                foreach (var tu in toolUses)
                {
                    RemoveThinkingIndicator();
                    AddToolCallIndicator(tu.Name);

                    // A fresh source is assigned before Raise so the handler's completion reaches
                    // this call rather than an earlier, already completed one.
                    _toolTcs = new TaskCompletionSource<string>();
                    _toolHandler.ToolName = tu.Name;
                    // Input is a nullable value, and a missing input becomes its default.
                    _toolHandler.ToolInput = tu.Input.GetValueOrDefault();
                    _toolEvent.Raise();

                    // The await frees the UI thread without blocking it, and the continuation
                    // resumes here on that thread once OnCompleted sets the result.
                    string result = await _toolTcs.Task;
                    // Removes the "Using tool" line, which carries the same thinking tag.
                    RemoveThinkingIndicator();

                    toolResults.Add(new ContentBlock
                    {
                        Type = "tool_result",
                        ToolUseId = tu.Id,
                        ToolResultContent = result
                    });
                }

                // All results go back in a single user message, each carrying the tool_use_id of
                // the call it answers.
                _conversation.Add(new ClaudeMessage
                {
                    Role = "user",
                    Content = toolResults.Select(tr => new Dictionary<string, object?>
                    {
                        { "type", "tool_result" },
                        { "tool_use_id", tr.ToolUseId },
                        { "content", tr.ToolResultContent }
                    }).ToList()
                });

                // Shown again while the next request, now carrying the tool results, is in flight.
                AddThinkingIndicator();
            }
        }
        catch (Exception ex)
        {
            // An error bubble ends the turn, and the history keeps whatever was appended before
            // the failure.
            RemoveThinkingIndicator();
            AddMessageBubble("Error", ex.Message, isError: true);
        }
        finally
        {
            // Runs on success and failure alike, so the busy flag and the send button are always
            // reset and any leftover indicator is removed.
            RemoveThinkingIndicator();
            _isBusy = false;
            btnSend.IsEnabled = true;
            txtInput.Focus();
        }
    }

    /// <summary>
    /// User messages align right with a wide left margin, and the others align left with a wide
    /// right margin. isError takes precedence over isUser for the background, and the view scrolls
    /// to the newest message.
    /// </summary>
    private void AddMessageBubble(string sender, string text, bool isUser = false, bool isError = false)
    {
        var bubble = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new System.Windows.Thickness(10, 6, 10, 6),
            Margin = new System.Windows.Thickness(isUser ? 40 : 0, 4, isUser ? 0 : 40, 4),
            Background = isError
                ? new SolidColorBrush(Color.FromRgb(0xFD, 0xE2, 0xE2))
                : isUser
                    ? new SolidColorBrush(Color.FromRgb(0xDC, 0xEE, 0xFD))
                    : new SolidColorBrush(Color.FromRgb(0xF3, 0xF4, 0xF6)),
            HorizontalAlignment = isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left
        };
        var tb = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = isError ? new SolidColorBrush(Color.FromRgb(0xB9, 0x1C, 0x1C)) : Brushes.Black
        };
        bubble.Child = tb;
        pnlMessages.Children.Add(bubble);
        scrollMessages.ScrollToEnd();
    }

    /// <summary>
    /// The "thinking" tag is what RemoveThinkingIndicator searches for.
    /// </summary>
    private void AddThinkingIndicator()
    {
        var tb = new TextBlock
        {
            Text = "Thinking…",
            FontStyle = FontStyles.Italic,
            Foreground = Brushes.Gray,
            Margin = new System.Windows.Thickness(0, 4, 0, 4),
            Tag = "thinking"
        };
        pnlMessages.Children.Add(tb);
        scrollMessages.ScrollToEnd();
    }

    /// <summary>
    /// Tagged like the thinking line, so the same remove call clears it once the tool returns.
    /// </summary>
    private void AddToolCallIndicator(string toolName)
    {
        var tb = new TextBlock
        {
            FontStyle = FontStyles.Italic,
            Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80)),
            Margin = new System.Windows.Thickness(0, 2, 0, 2),
            Tag = "thinking"
        };
        tb.Inlines.Add(new System.Windows.Documents.Run("Using tool: ") { FontWeight = FontWeights.Normal });
        tb.Inlines.Add(new System.Windows.Documents.Run(toolName) { FontWeight = FontWeights.SemiBold });
        pnlMessages.Children.Add(tb);
        scrollMessages.ScrollToEnd();
    }

    /// <summary>
    /// Searches from the end and removes only the last tagged element. With none present it does
    /// nothing, so the repeated calls in SendAndProcessAsync need no checks.
    /// </summary>
    private void RemoveThinkingIndicator()
    {
        for (int i = pnlMessages.Children.Count - 1; i >= 0; i--)
        {
            if (pnlMessages.Children[i] is FrameworkElement fe && fe.Tag as string == "thinking")
            {
                pnlMessages.Children.RemoveAt(i);
                break;
            }
        }
    }
}
