/*
 * Shows two tabbed views in one desktop widget: a list of dated countdown events and a Pomodoro
 * timer. State is loaded once from ToolStore under the widget id and configures the Pomodoro.
 * Changes to events, durations, the finished count and the chosen tab are written back through
 * Save or ShowTab. While the timer runs, a one-second DispatcherTimer feeds pomo.Tick, and a
 * finished phase comes back through PhaseFinished, which stops that ticker, saves and notifies.
 * Settings edits go through a four-slot working copy that ApplySettings pushes into the timer, the
 * store and the summary chip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ClearDesk;

/// <summary>Countdown days and a Pomodoro timer on the desktop.</summary>
public class CountdownWindow : ToolWidget
{
    /// <summary>
    /// Persisted widget state, loaded in the constructor and then changed in place; every save
    /// writes this same object.
    /// </summary>
    CountdownData data;
    readonly Pomodoro pomo;
    readonly StackPanel eventList;
    readonly Grid countdownView;
    readonly Grid pomodoroView;
    readonly TextBox nameBox;
    readonly TextBox dateBox;
    readonly TextBlock hint;
    readonly TextBlock clockText;
    readonly TextBlock phaseText;
    readonly TextBlock doneText;
    StackPanel buttons;
    readonly DispatcherTimer second;
    Button tabCount;
    Button tabPomo;
    Button startButton;
    Button summaryButton;
    /// <summary>
    /// Repeat flag for the next event that is added; AddEvent reads it but does not reset it, so it
    /// stays on across several additions.
    /// </summary>
    bool yearly;
    readonly StackPanel pomoMain;
    readonly StackPanel pomoSettings;
    readonly TextBox[] stepBoxes;
    /// <summary>
    /// Working copy of the settings, indexed 0 work, 1 short rest, 2 long rest, 3 rounds. The same
    /// index selects the matching entry in stepBoxes and the range used by PomodoroSettings.Clamp
    /// and TryParse.
    /// </summary>
    readonly int[] stepValues;
    readonly TextBlock settingsHint;

    /// <summary>Test-visible current time.</summary>
    internal Func<DateTime> Now = () => DateTime.Now;

    /// <summary>A second reference to the same timer the tests drive.</summary>
    internal Pomodoro PomodoroTimer => pomo;

    /// <summary>
    /// The cast holds because summaryButton's content is a TextBlock, and ApplySettings replaces it
    /// only with another TextBlock.
    /// </summary>
    internal string SummaryText => ((TextBlock)summaryButton.Content).Text;

    internal CountdownData Data => data;

    public CountdownWindow() : base("countdown", "倒计时", 360, 120, 300, 360)
    {
        // Normalize runs before Configure, so the timer starts from the data as Normalize leaves
        // it.
        data = ToolStore.Load<CountdownData>(State.Id);
        PomodoroSettings.Normalize(data);
        pomo = new Pomodoro();
        pomo.Configure(data.WorkMinutes, data.ShortMinutes, data.LongMinutes, data.LongEvery);
        // The finished count is only carried over on the day it was made.
        if (data.CompletedDate == Now().ToString("yyyy-MM-dd")) pomo.Completed = data.CompletedToday;
        // Subscribed before the ticker exists, so no phase can finish unobserved.
        pomo.PhaseFinished += OnPhaseFinished;

        // Tabs on top, the two views share the rest.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        // Both tab buttons go through ShowTab, which also stores the choice.
        tabCount = TextButton("倒数日", () => ShowTab(false));
        tabPomo = TextButton("番茄钟", () => ShowTab(true));
        tabs.Children.Add(tabCount);
        tabs.Children.Add(tabPomo);
        root.Children.Add(tabs);

        // ---- countdown days: the list, then the entry boxes ----
        countdownView = new Grid();
        countdownView.RowDefinitions.Add(new RowDefinition());
        countdownView.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        eventList = new StackPanel();
        countdownView.Children.Add(Scroller(eventList));
        var entry = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        var boxes = new Grid();
        boxes.ColumnDefinitions.Add(new ColumnDefinition());
        boxes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        nameBox = Input("名称，例如 期末考试");
        nameBox.MaxLength = 60;
        dateBox = Input("日期：12/26、30天后");
        dateBox.Margin = new Thickness(4, 0, 0, 0);
        Grid.SetColumn(dateBox, 1);
        // Enter in either box submits the entry; Handled stops the key from being processed any
        // further.
        nameBox.KeyDown += (_, e) => { if (e.Key == Key.Return) { AddEvent(); e.Handled = true; } };
        dateBox.KeyDown += (_, e) => { if (e.Key == Key.Return) { AddEvent(); e.Handled = true; } };
        boxes.Children.Add(nameBox);
        boxes.Children.Add(dateBox);
        entry.Children.Add(boxes);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        // Declared as null first so the click lambda can refer to the button it belongs to; the
        // assignment finishes before any click can happen.
        Button repeat = null;
        repeat = TextButton("○ 每年重复", () =>
        {
            yearly = !yearly;
            ((TextBlock)repeat.Content).Text = (yearly ? "● " : "○ ") + "每年重复";
            ((TextBlock)repeat.Content).Foreground = yearly ? Accent : Brushes.White;
        });
        actions.Children.Add(repeat);
        actions.Children.Add(TextButton("添加", () => AddEvent(), true));
        entry.Children.Add(actions);
        hint = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(255, 200, 107)), Margin = new Thickness(2, 4, 0, 0) };
        entry.Children.Add(hint);
        Grid.SetRow(entry, 1);
        countdownView.Children.Add(entry);
        Grid.SetRow(countdownView, 1);
        root.Children.Add(countdownView);

        // ---- Pomodoro: phase, big clock, buttons, cadence chip, today's count; or the settings ----
        pomodoroView = new Grid();
        pomoMain = new StackPanel();
        phaseText = new TextBlock { FontSize = 12.5, Foreground = Dim, HorizontalAlignment = HorizontalAlignment.Center };
        clockText = new TextBlock { FontSize = 50, FontWeight = FontWeights.Light, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center };
        buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 6) };
        startButton = TextButton("开始", ToggleRun, true);
        buttons.Children.Add(startButton);
        // Reset also stops the ticker, so a reset timer is not ticked while it shows its full
        // length.
        buttons.Children.Add(TextButton("重置", () => { pomo.Reset(); second.Stop(); Refresh(); }));
        // Initial chip text comes from the timer after Configure; ApplySettings later swaps in a
        // fresh TextBlock carrying the same format.
        summaryButton = TextButton(PomodoroSettings.Summary(pomo.WorkMinutes, pomo.ShortMinutes, pomo.LongMinutes, pomo.LongEvery) + "  ⚙", () => ShowPomodoroSettings(true));
        summaryButton.HorizontalAlignment = HorizontalAlignment.Center;
        summaryButton.Margin = new Thickness(0, 8, 0, 0);
        doneText = new TextBlock { FontSize = 11.5, Foreground = Dim, HorizontalAlignment = HorizontalAlignment.Center };
        pomoMain.Children.Add(phaseText);
        pomoMain.Children.Add(clockText);
        pomoMain.Children.Add(buttons);
        pomoMain.Children.Add(summaryButton);
        pomoMain.Children.Add(doneText);
        // The settings panel shares pomodoroView's single cell with pomoMain; ShowPomodoroSettings
        // shows exactly one of the two.
        pomoSettings = new StackPanel { Visibility = Visibility.Collapsed };
        stepBoxes = new TextBox[4];
        stepValues = new int[4];
        settingsHint = new TextBlock { FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(255, 200, 107)) };
        // Must run after stepBoxes, stepValues and settingsHint exist, because it fills stepBoxes
        // and lays out settingsHint.
        BuildPomodoroSettings();
        pomodoroView.Children.Add(pomoMain);
        pomodoroView.Children.Add(pomoSettings);
        Grid.SetRow(pomodoroView, 1);
        root.Children.Add(pomodoroView);
        Body.Children.Add(root);

        // The one-second ticker runs only while the timer runs (ToggleRun); a finished phase
        // stops it in OnPhaseFinished.
        second = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // A true result from Tick means the phase changed, so the whole view is refreshed;
        // otherwise only the clock text moves.
        second.Tick += (_, _) => { if (pomo.Tick(Now())) Refresh(); else UpdateClock(); };
        // Days left change at midnight, so the list is rebuilt once the date moves on.
        DateTime shownDay = Now().Date;
        // shownDay is captured by the callback, so the list is rebuilt only when the date differs
        // from the last one shown, not on every call.
        Tick(60000, () => { if (Now().Date != shownDay) { shownDay = Now().Date; RebuildEvents(); } });

        // Restores the last chosen tab; ShowTab writes the flag back straight away.
        ShowTab(data.PomodoroTab);
        Refresh();
    }

    /// <summary>
    /// Stops the one-second ticker so it no longer drives the timer after the widget closes.
    /// </summary>
    protected override void OnWidgetClosed() => second.Stop();

    /// <summary>
    /// The guard covers calls made before buttons and summaryButton are assigned. DefaultHeight is
    /// floored at 1 before it is passed to WidgetLook.Gap as b.
    /// </summary>
    protected override void OnResponsive(double extraW, double extraH)
    {
        if (buttons == null || summaryButton == null) return;
        double b = Math.Max(1, DefaultHeight);
        buttons.Margin = new Thickness(0, WidgetLook.Gap(10, extraH, b, 3), 0, WidgetLook.Gap(6, extraH, b, 3));
        summaryButton.Margin = new Thickness(0, WidgetLook.Gap(8, extraH, b, 3), 0, 0);
        // The done line gets Gap(0) plus however much Gap(6) grew beyond 6. For example, if Gap(6,
        // ...) returns 9, three extra units are added.
        doneText.Margin = new Thickness(0, WidgetLook.Gap(0, extraH, b, 3) + (WidgetLook.Gap(6, extraH, b, 3) - 6), 0, 0);
        // Once there is more than one unit of extra height, the main stack is centred instead of
        // stretched.
        pomoMain.VerticalAlignment = extraH > 1 ? VerticalAlignment.Center : VerticalAlignment.Stretch;
    }

    internal void TestShowTab(bool pomodoro) => ShowTab(pomodoro);

    /// <summary>
    /// Copies the live count and durations into data and stamps today's date. The constructor
    /// restores the count only when this stamp matches the current day.
    /// </summary>
    void Save()
    {
        data.CompletedToday = pomo.Completed;
        data.CompletedDate = Now().ToString("yyyy-MM-dd");
        data.WorkMinutes = pomo.WorkMinutes;
        data.ShortMinutes = pomo.ShortMinutes;
        data.LongMinutes = pomo.LongMinutes;
        data.LongEvery = pomo.LongEvery;
        ToolStore.Save(State.Id, data);
    }

    /// <summary>
    /// Saves data directly, so only the tab flag changes along with whatever data already holds;
    /// the live timer values are not copied in.
    /// </summary>
    void ShowTab(bool pomodoro)
    {
        data.PomodoroTab = pomodoro;
        countdownView.Visibility = pomodoro ? Visibility.Collapsed : Visibility.Visible;
        pomodoroView.Visibility = pomodoro ? Visibility.Visible : Visibility.Collapsed;
        ((TextBlock)tabPomo.Content).Foreground = pomodoro ? Brushes.White : Dim;
        ((TextBlock)tabCount.Content).Foreground = pomodoro ? Dim : Brushes.White;
        ((TextBlock)tabPomo.Content).FontWeight = pomodoro ? FontWeights.SemiBold : FontWeights.Normal;
        ((TextBlock)tabCount.Content).FontWeight = pomodoro ? FontWeights.Normal : FontWeights.SemiBold;
        ToolStore.Save(State.Id, data);
    }

    /// <summary>Start, pause or resume.</summary>
    internal void ToggleRun()
    {
        // The ticker follows pomo.Running as it stands after Start or Pause. If Start leaves the
        // timer stopped, the ticker stays stopped too.
        if (pomo.Running) pomo.Pause(Now());
        else pomo.Start(Now());
        if (pomo.Running) second.Start(); else second.Stop();
        Refresh();
    }

    // ---------- The duration settings ----------

    void BuildPomodoroSettings()
    {
        var heading = Label("番茄钟设置", 14, Brushes.White);
        heading.FontWeight = FontWeights.SemiBold;
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        heading.Margin = new Thickness(0, 0, 0, 8);
        pomoSettings.Children.Add(heading);

        // One unit per settings row, in stepValues order; the last row counts rounds, not minutes.
        string[] unit = { "分钟", "分钟", "分钟", "轮" };
        for (int row = 0; row < 4; row++)
        {
            // A per-iteration copy of row: a for-loop variable is shared across iterations, so
            // lambdas capturing row directly would all see 4.
            int index = row;
            var line = new Grid { Margin = new Thickness(18, 3, 18, 3) };
            line.ColumnDefinitions.Add(new ColumnDefinition());
            // Column 0 takes the label with star width; the four auto columns hold the down
            // button, the box, the up button and the unit.
            for (int i = 0; i < 4; i++) line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var label = Label(PomodoroSettings.Names[row], 12.5, null);
            label.VerticalAlignment = VerticalAlignment.Center;
            var down = IconButton("\uE738", "减少", () => Step(index, -1), 11);
            var up = IconButton("\uE710", "增加", () => Step(index, +1), 11);
            var box = Input(PomodoroSettings.RangeText(row), 13);
            box.Width = 52;
            box.TextAlignment = TextAlignment.Center;
            box.Margin = new Thickness(4, 0, 4, 0);
            box.MaxLength = 3;
            stepBoxes[row] = box;
            // Commit on focus change so a typed value sticks, and on Enter.
            box.LostFocus += (_, _) => CommitStep(index);
            // Enter commits the typed value just as losing focus does, and is marked handled.
            box.KeyDown += (_, e) => { if (e.Key == Key.Return) { CommitStep(index); e.Handled = true; } };
            // Wheel works too.
            box.MouseWheel += (_, e) => { Step(index, e.Delta > 0 ? 1 : -1); e.Handled = true; };

            var unitText = Label(unit[row], 11.5, Dim);
            unitText.Margin = new Thickness(4, 0, 0, 0);
            unitText.VerticalAlignment = VerticalAlignment.Center;

            Grid.SetColumn(down, 1);
            Grid.SetColumn(box, 2);
            Grid.SetColumn(up, 3);
            Grid.SetColumn(unitText, 4);
            line.Children.Add(label);
            line.Children.Add(down);
            line.Children.Add(box);
            line.Children.Add(up);
            line.Children.Add(unitText);
            pomoSettings.Children.Add(line);
        }

        // Presets, for the people who don’t want to think about it.
        var presets = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(10, 8, 10, 2) };
        foreach (var preset in PomodoroSettings.Presets)
        {
            var p = preset;
            // Each preset goes through SetAll, so its values are clamped like hand-entered ones.
            var change = TextButton(preset.Name, () => SetAll(p.Work, p.Short, p.Long, p.Rounds), false);
            change.Margin = new Thickness(2);
            presets.Children.Add(change);
        }

        settingsHint.HorizontalAlignment = HorizontalAlignment.Center;
        settingsHint.Margin = new Thickness(0, 4, 0, 4);
        settingsHint.TextWrapping = TextWrapping.Wrap;
        settingsHint.TextAlignment = TextAlignment.Center;

        // Closing the settings calls ShowPomodoroSettings(false), which refreshes the main view.
        var done = TextButton("完成", () => ShowPomodoroSettings(false), true);
        done.HorizontalAlignment = HorizontalAlignment.Center;
        done.Padding = new Thickness(26, 6, 26, 6);

        pomoSettings.Children.Add(presets);
        pomoSettings.Children.Add(settingsHint);
        pomoSettings.Children.Add(done);
    }

    /// <summary>
    /// Opening seeds stepValues from the timer, so edits start from the live durations and not from
    /// stale box text. The hint is set only while the timer runs, otherwise cleared.
    /// </summary>
    internal void ShowPomodoroSettings(bool show)
    {
        if (show)
        {
            stepValues[0] = pomo.WorkMinutes;
            stepValues[1] = pomo.ShortMinutes;
            stepValues[2] = pomo.LongMinutes;
            stepValues[3] = pomo.LongEvery;
            settingsHint.Text = pomo.Running ? "新的时长从下一个阶段开始生效" : "";
            ShowStepValues();
        }
        pomoSettings.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        pomoMain.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        // Only closing refreshes; opening shows the boxes just filled by ShowStepValues.
        if (!show) Refresh();
    }

    void ShowStepValues()
    {
        for (int i = 0; i < 4; i++) stepBoxes[i].Text = stepValues[i].ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>One click changes one value. Values are clamped to the allowed range.</summary>
    internal void Step(int index, int delta)
    {
        // Each click is clamped and applied at once. A step that would leave the allowed range
        // leaves the value at its end, and ApplySettings still runs.
        stepValues[index] = PomodoroSettings.Clamp(index, stepValues[index] + delta);
        ShowStepValues();
        ApplySettings();
    }

    /// <summary>Commit a typed number. Returns false with a message if the text makes no sense.</summary>
    internal bool CommitStep(int index)
    {
        // On bad text the message is shown and the box reverts to the last committed value.
        // stepValues and the timer stay unchanged.
        if (!PomodoroSettings.TryParse(index, stepBoxes[index].Text, out int value, out string message))
        {
            settingsHint.Text = message;
            stepBoxes[index].Text = stepValues[index].ToString(CultureInfo.InvariantCulture);
            return false;
        }
        stepValues[index] = value;
        settingsHint.Text = "";
        ApplySettings();
        return true;
    }

    internal void SetAll(int work, int shortRest, int longRest, int rounds)
    {
        // Each argument is clamped by its own index, so one value out of range does not reject the
        // others.
        stepValues[0] = PomodoroSettings.Clamp(0, work);
        stepValues[1] = PomodoroSettings.Clamp(1, shortRest);
        stepValues[2] = PomodoroSettings.Clamp(2, longRest);
        stepValues[3] = PomodoroSettings.Clamp(3, rounds);
        ShowStepValues();
        ApplySettings();
    }

    void ApplySettings()
    {
        // Every change reconfigures the timer and saves right away; there is no separate confirm
        // step.
        pomo.Configure(stepValues[0], stepValues[1], stepValues[2], stepValues[3]);
        Save();
        // The chip under the buttons shows the live cadence.
        summaryButton.Content = new TextBlock
        {
            Text = PomodoroSettings.Summary(pomo.WorkMinutes, pomo.ShortMinutes, pomo.LongMinutes, pomo.LongEvery) + "  ⚙",
            FontSize = 13,
            Foreground = Brushes.White,
        };
        // Only the clock is redrawn; phase text and button labels wait for the next Refresh.
        UpdateClock();
    }

    void OnPhaseFinished(Pomodoro.Phase done, Pomodoro.Phase next)
    {
        // Stopping here means the next phase waits for the user to press start. Save stores the
        // finished count.
        second.Stop();
        Save();
        // The break length is the next phase's length, cut to whole minutes by the int cast; for
        // example, 5.9 minutes shows as 5.
        string body = done == Pomodoro.Phase.Work
            ? $"专注结束，已完成 {pomo.Completed} 个番茄。休息 {(int)pomo.Length(next).TotalMinutes} 分钟吧。"
            : $"休息结束，开始下一个专注。";
        // Errors from the balloon, sound or toast are swallowed, so a failed notification cannot
        // break phase handling.
        try
        {
            Notify("番茄钟", body);
            Toast("\uE7E7", done == Pomodoro.Phase.Work ? "专注结束" : "休息结束");
        }
        catch { }
    }

    void UpdateClock() => clockText.Text = Pomodoro.Format(pomo.Remaining(Now()));

    void Refresh()
    {
        UpdateClock();
        phaseText.Text = $"{Pomodoro.PhaseName(pomo.Current)} · {(pomo.Running ? "进行中" : "已暂停")}";
        // When the timer is stopped and Left still equals the full length of the current phase,
        // nothing has run yet, so the ready label replaces the paused one.
        if (!pomo.Running && pomo.Left == pomo.Length(pomo.Current))
            phaseText.Text = $"{Pomodoro.PhaseName(pomo.Current)} · 准备开始";
        ((TextBlock)startButton.Content).Text = pomo.Running ? "暂停" : (pomo.Left < pomo.Length(pomo.Current) ? "继续" : "开始");
        // Refresh also rebuilds the event list, so each call to it rebuilds every row.
        doneText.Text = $"今日已完成 {pomo.Completed} 个番茄";
        RebuildEvents();
    }

    // ---------- Countdown list ----------

    /// <summary>Add from the entry box. Returns false with a hint when the date is unreadable.</summary>
    internal bool AddEvent()
    {
        // The date is parsed relative to Now and checked before the name. With a bad date and an
        // empty name, only the date hint appears; nothing is added or saved.
        var date = CountdownLogic.ParseDate(dateBox.Text, Now());
        if (date == null) { hint.Text = "看不懂这个日期：试试 12/26、2027-06-07 或 30天后"; return false; }
        string name = nameBox.Text.Trim();
        if (name.Length == 0) { hint.Text = "请先写上名称"; return false; }
        data.Events.Add(new CountdownEvent
        {
            Name = name.Length > 60 ? name.Substring(0, 60) : name,
            Date = date.Value.ToString("yyyy-MM-dd"),
            Yearly = yearly,
        });
        // Both boxes clear after a successful add; the repeat toggle keeps its state.
        nameBox.Text = dateBox.Text = "";
        hint.Text = "";
        Save();
        RebuildEvents();
        return true;
    }

    void RebuildEvents()
    {
        // The list is rebuilt from scratch each time, in the order CountdownLogic.Sorted returns
        // for today.
        eventList.Children.Clear();
        var today = Now().Date;
        foreach (var e in CountdownLogic.Sorted(data.Events, today))
        {
            var ev = e;
            // The code relies on DaysLeft giving a value for each sorted event; .Value throws if
            // it is null.
            int days = CountdownLogic.DaysLeft(ev, today)!.Value;

            // The transparent background makes the whole row hit-testable, so MouseEnter and
            // MouseLeave fire over empty space too.
            var row = new Grid { Margin = new Thickness(0, 2, 0, 4), Background = Brushes.Transparent };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel();
            info.Children.Add(new TextBlock
            {
                Text = ev.Name,
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = days < 0 ? Dim : Brushes.White,
            });
            info.Children.Add(new TextBlock { Text = ev.Date + (ev.Yearly ? " · 每年" : ""), FontSize = 10.5, Foreground = Dim });

            // Negative days mean the date has passed; such rows use the smaller dim text.
            var count = new TextBlock { Text = CountdownLogic.DaysText(days), FontSize = days < 0 ? 12 : 18 };
            // Colour bands: past dates are dim, 0 to 7 days amber, later ones white. For example,
            // 7 days shows amber and 8 shows white.
            count.Foreground = days < 0 ? Dim : days <= 7 ? new SolidColorBrush(Color.FromRgb(255, 200, 107)) : Brushes.White;
            count.VerticalAlignment = VerticalAlignment.Center;
            count.Margin = new Thickness(8, 0, 4, 0);

            // Deleting removes the captured event from data, saves, and rebuilds the list.
            var del = IconButton("\uE711", "删除", () =>
            {
                data.Events.Remove(ev);
                Save();
                RebuildEvents();
            }, 10);
            // Opacity keeps the auto column's width fixed while the icon is hidden, so rows do not
            // shift on hover.
            del.Opacity = 0;
            row.MouseEnter += (_, _) => del.Opacity = 1;
            row.MouseLeave += (_, _) => del.Opacity = 0;

            Grid.SetColumn(count, 1);
            Grid.SetColumn(del, 2);
            row.Children.Add(info);
            row.Children.Add(count);
            row.Children.Add(del);
            eventList.Children.Add(row);
        }

        // With no events, a single hint line takes the place of the rows.
        if (eventList.Children.Count == 0)
            eventList.Children.Add(new TextBlock
            {
                Text = "还没有倒数日。例如：期末考试  2027-01-10；生日  05/20 并点“每年重复”。",
                FontSize = 12, Foreground = Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 0, 0),
            });
    }

    /// <summary>Shows a tray balloon and plays the system sound.</summary>
    internal static Action<string, string> Notify = (title, text) =>
    {
        // A static, replaceable notifier; a failure to play the sound is swallowed after the
        // balloon is shown.
        Program.Balloon(title, text);
        try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
    };
}
