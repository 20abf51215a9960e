// Part of the stand-in for the Windows platform: a plain console view of the app instead of a
// screen. After each step it prints the current page's visible labels, entries, buttons and list
// items, numbered, and it reads typed commands that type into an entry, press a button or tapped
// label, or select a list item. Alerts, action sheets, prompts and pickers are printed and answered
// by the next typed line.
using System.Collections;
using System.Reflection;
using System.Text;
using Microsoft.Maui.Controls.Internals;

namespace Mivatix.DESC.Client.ConsoleHost;

internal sealed class HostConsole(UiLoop loop)
{
    private const string Help =
        "commands: press <n|text> · type <n|placeholder> = <text> · select <n|text> · show · quit";

    private readonly object _lock = new();
    private readonly Queue<TaskCompletionSource<string?>> _questions = new();
    private List<(string Kind, string Text, Action<string> Act)> _targets = [];
    private string _printed = string.Empty;
    private string _previous = string.Empty;
    private DateTime _printedAt;

    public void Print(string text)
    {
        lock (_lock)
            Console.WriteLine(text);
    }

    /// <summary>Prints the question and answers with the next typed line.</summary>
    public Task<string?> AskAsync(string question)
    {
        var answer = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock)
        {
            _questions.Enqueue(answer);
            Console.WriteLine(question);
            Console.WriteLine("?");
        }
        return answer.Task;
    }

    public async Task<bool> ShowAlertAsync(Page page, AlertArguments alert)
    {
        string options = alert.Accept is null ? $"[enter] {alert.Cancel}" : $"[1] {alert.Accept}  [2] {alert.Cancel}";
        string? answer = (await AskAsync($"[alert] {alert.Title}\n{alert.Message}\n{options}"))?.Trim();
        return alert.Accept is not null
               && (answer == "1" || string.Equals(answer, alert.Accept, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<string> ShowActionSheetAsync(Page page, ActionSheetArguments sheet)
    {
        var choices = sheet.Buttons.Where(b => b is not null).ToList();
        if (sheet.Destruction is not null)
            choices.Insert(0, sheet.Destruction);
        string list = string.Join("  ", choices.Select((c, i) => $"[{i + 1}] {c}"));
        string? answer = (await AskAsync($"[action sheet] {sheet.Title}\n{list}  [enter] {sheet.Cancel ?? "Cancel"}"))?.Trim();
        if (int.TryParse(answer, out int n) && n >= 1 && n <= choices.Count)
            return choices[n - 1];
        return choices.FirstOrDefault(c => string.Equals(c, answer, StringComparison.OrdinalIgnoreCase)) ?? sheet.Cancel!;
    }

    public async Task<string> ShowPromptAsync(Page page, PromptArguments prompt)
    {
        string? answer = await AskAsync($"[prompt] {prompt.Title}\n{prompt.Message}\ntype the text for {prompt.Accept} (empty: {prompt.Cancel})");
        // An empty answer gives null, so accepting with empty text reads as cancel. MAUI's prompt
        // returns an empty string when accepted empty, and null only on cancel.
        return string.IsNullOrEmpty(answer) ? null! : answer;
    }

    /// <summary>Reads commands from the console and keeps printing the page as it changes.</summary>
    public void Start()
    {
        Print(Help);
        IDispatcherTimer timer = loop.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(250);
        timer.Tick += (_, _) => Refresh(force: false);
        timer.Start();

        new Thread(ReadCommands) { IsBackground = true, Name = "console input" }.Start();
    }

    private void ReadCommands()
    {
        while (Console.ReadLine() is { } line)
        {
            TaskCompletionSource<string?>? question = null;
            lock (_lock)
            {
                Console.WriteLine("> " + line);
                if (_questions.Count > 0)
                    question = _questions.Dequeue();
            }

            if (question is not null)
                question.SetResult(line);
            else
                loop.Dispatch(() => Execute(line.Trim()));
        }

        loop.Dispatch(Host.Quit);
    }

    private void Execute(string line)
    {
        string verb = line.Split(' ', 2)[0].ToLowerInvariant();
        string rest = line.Length > verb.Length ? line[(verb.Length + 1)..].Trim() : string.Empty;
        switch (verb)
        {
            case "":
                return;
            case "show":
                Refresh(force: true);
                return;
            case "quit":
                Application.Current?.Quit();
                return;
            case "type":
                int equals = rest.IndexOf('=');
                if (equals < 0)
                {
                    Print("usage: type <n|placeholder> = <text>");
                    return;
                }
                Act("entry", rest[..equals].Trim(), rest[(equals + 1)..].Trim());
                return;
            case "press":
            case "select":
                Act(verb == "press" ? "press" : "item", rest, string.Empty);
                return;
            default:
                Print(Help);
                return;
        }
    }

    /// <summary>Finds the target by its number or its text in the page as last printed, and acts on it.</summary>
    private void Act(string kind, string target, string value)
    {
        var candidates = _targets.Select((t, i) => (Number: i + 1, Target: t)).Where(t => t.Target.Kind == kind).ToList();
        var found = int.TryParse(target, out int number)
            ? candidates.Where(t => t.Number == number).ToList()
            : candidates.Where(t => string.Equals(t.Target.Text, target, StringComparison.OrdinalIgnoreCase)).ToList() is { Count: > 0 } exact
                ? exact
                : candidates.Where(t => t.Target.Text.Contains(target, StringComparison.OrdinalIgnoreCase)).ToList();

        if (found.Count == 0)
        {
            Print($"[host] no {kind} '{target}' on this page");
            return;
        }

        found[0].Target.Act(value);
        Refresh(force: true);
    }

    /// <summary>Prints the page when it has changed and settled, or when asked; during a long run of changes, every two seconds.</summary>
    private void Refresh(bool force)
    {
        var targets = new List<(string Kind, string Text, Action<string> Act)>();
        string text;
        try
        {
            text = Render(targets);
        }
        catch (Exception ex)
        {
            text = "[host] the page could not be read: " + ex.Message;
        }

        bool settled = text == _previous || DateTime.UtcNow - _printedAt > TimeSpan.FromSeconds(2);
        _previous = text;
        if (!force && (text == _printed || !settled))
            return;

        _printed = text;
        _printedAt = DateTime.UtcNow;
        _targets = targets;
        Print(text);
    }

    private static string Render(List<(string Kind, string Text, Action<string> Act)> targets)
    {
        var sb = new StringBuilder();
        Page? page = Application.Current?.Windows.FirstOrDefault()?.Page;
        sb.AppendLine($"=== {page?.GetType().Name ?? "(no page)"}{(string.IsNullOrEmpty(page?.Title) ? string.Empty : " · " + page.Title)} ===");
        if (page is not null)
        {
            if (Shell.GetTitleView(page) is View titleView)
                Walk(titleView, sb, targets, "  title bar: ");
            if (page is ContentPage { Content: { } content })
                Walk(content, sb, targets, "  ");
        }
        sb.Append("===");
        return sb.ToString();
    }

    private static void Walk(Element element, StringBuilder sb, List<(string Kind, string Text, Action<string> Act)> targets, string indent)
    {
        if (element is VisualElement { IsVisible: false })
            return;

        switch (element)
        {
            case Label label:
                RenderLabel(label, sb, targets, indent);
                return;
            case Button button:
                targets.Add(("press", button.Text ?? string.Empty, _ => Press(button)));
                sb.AppendLine($"{indent}[{targets.Count}] ({button.Text}){(button.IsEnabled ? string.Empty : " disabled")}");
                return;
            case Entry entry:
                targets.Add(("entry", entry.Placeholder ?? string.Empty, value => entry.Text = value));
                sb.AppendLine($"{indent}[{targets.Count}] entry '{entry.Placeholder}': {entry.Text}{(entry.IsEnabled ? string.Empty : " (disabled)")}");
                return;
            case ActivityIndicator indicator:
                if (indicator.IsRunning)
                    sb.AppendLine($"{indent}(working…)");
                return;
            case ProgressBar bar:
                sb.AppendLine($"{indent}progress {bar.Progress:P0}");
                return;
            case CollectionView list:
                RenderList(list, sb, targets, indent);
                return;
        }

        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            Walk(child, sb, targets, indent);
    }

    private static void RenderLabel(Label label, StringBuilder sb, List<(string Kind, string Text, Action<string> Act)> targets, string indent)
    {
        string text = TextOf(label);
        var taps = label.GestureRecognizers.OfType<TapGestureRecognizer>()
                        .Concat(label.FormattedText?.Spans.SelectMany(s => s.GestureRecognizers.OfType<TapGestureRecognizer>()) ?? [])
                        .ToList();
        if (taps.Count > 0)
        {
            // An icon font's glyph means nothing on the console.
            if (text.All(c => char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.PrivateUse))
                text = "(icon)";
            targets.Add(("press", text, _ => taps.ForEach(tap => Tap(tap, label))));
            sb.AppendLine($"{indent}[{targets.Count}] «{text}»");
        }
        else if (!string.IsNullOrWhiteSpace(text))
        {
            sb.AppendLine(indent + text.Replace("\n", "\n" + indent));
        }
    }

    private static void RenderList(CollectionView list, StringBuilder sb, List<(string Kind, string Text, Action<string> Act)> targets, string indent)
    {
        if (list.ItemsSource is not IEnumerable source)
            return;

        foreach (object? entry in source)
        {
            if (list.IsGrouped)
            {
                if (list.GroupHeaderTemplate is not null)
                    sb.AppendLine($"{indent}-- {Describe(list, list.GroupHeaderTemplate, entry, sb, targets)} --");
                if (entry is IEnumerable group)
                {
                    foreach (object? item in group)
                        RenderItem(list, item, sb, targets, indent + "  ");
                }
            }
            else
            {
                RenderItem(list, entry, sb, targets, indent);
            }
        }
    }

    private static void RenderItem(CollectionView list, object? item, StringBuilder sb, List<(string Kind, string Text, Action<string> Act)> targets, string indent)
    {
        var nested = new StringBuilder();
        string text = list.ItemTemplate is null ? item?.ToString() ?? string.Empty : Describe(list, list.ItemTemplate, item, nested, targets);
        targets.Add(("item", text, _ => list.SelectedItem = item));
        int number = targets.Count;
        sb.AppendLine($"{indent}[{number}] {text}{(Equals(list.SelectedItem, item) ? " (selected)" : string.Empty)}{nested.ToString().TrimEnd()}");
    }

    /// <summary>The visible texts of an item's template, on one line; its buttons are numbered after it.</summary>
    private static string Describe(CollectionView list, DataTemplate template, object? item, StringBuilder nested, List<(string Kind, string Text, Action<string> Act)> targets)
    {
        if (template is DataTemplateSelector selector)
            template = selector.SelectTemplate(item, list);
        if (template.CreateContent() is not View view)
            return item?.ToString() ?? string.Empty;

        view.BindingContext = item;
        var texts = new List<string>();
        Collect(view, texts, nested, targets);
        return string.Join(" · ", texts);
    }

    private static void Collect(Element element, List<string> texts, StringBuilder nested, List<(string Kind, string Text, Action<string> Act)> targets)
    {
        if (element is VisualElement { IsVisible: false })
            return;
        switch (element)
        {
            case Label label:
                string text = TextOf(label);
                if (!string.IsNullOrWhiteSpace(text))
                    texts.Add(text.Trim());
                return;
            case Button button:
                targets.Add(("press", button.Text ?? string.Empty, _ => Press(button)));
                nested.Append($"  [{targets.Count}] (menu)");
                return;
        }

        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            Collect(child, texts, nested, targets);
    }

    private static string TextOf(Label label) =>
        label.FormattedText is { } formatted ? string.Concat(formatted.Spans.Select(s => s.Text)) : label.Text ?? string.Empty;

    private static void Press(Button button)
    {
        if (!button.IsEnabled)
        {
            Console.WriteLine($"[host] ({button.Text}) is disabled");
            return;
        }
        ((IButton)button).Clicked();
    }

    private static void Tap(TapGestureRecognizer tap, View sender)
    {
        MethodInfo? send = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (send is not null)
        {
            object?[] args = send.GetParameters().Select(p => p.ParameterType.IsInstanceOfType(sender) ? sender : null).ToArray();
            send.Invoke(tap, args);
        }
        else if (tap.Command?.CanExecute(tap.CommandParameter) == true)
        {
            tap.Command.Execute(tap.CommandParameter);
        }
    }
}
