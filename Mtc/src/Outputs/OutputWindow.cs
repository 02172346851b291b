#nullable disable

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mtc.Outputs;

/// <summary>
/// The window that shows a command's output (/ui). Until closing is allowed, its button and its
/// close box cancel the command; then they close the window, which ends the program.
/// </summary>
public class OutputWindow : Window, IOutput
{
    private readonly OutputText _text;
    private readonly Button _button = new() { Content = "Cancel", Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Right };
    private Action _cancel;
    private Action _onClosed;
    private bool _canClose;

    public OutputWindow()
    {
        Width = 700;
        Height = 450;
        OutputTextBox = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        var panel = new DockPanel();
        DockPanel.SetDock(_button, Dock.Bottom);
        panel.Children.Add(_button);
        panel.Children.Add(OutputTextBox);
        Content = panel;

        _button.Click += (_, _) =>
        {
            if (_canClose)
                Close();
            else
                _cancel?.Invoke();
        };
        Closing += (_, e) =>
        {
            if (!_canClose)
            {
                e.Cancel = true;
                _cancel?.Invoke();
            }
        };
        Closed += (_, _) => _onClosed?.Invoke();

        _text = new OutputText(block => Dispatcher.Invoke(() =>
        {
            OutputTextBox.AppendText(block + Environment.NewLine);
            OutputTextBox.ScrollToEnd();
        }));
    }

    public TextBox OutputTextBox { get; }

    public void SetTitle(string title) => Dispatcher.Invoke(() => Title = title);

    public void SetCancellationAction(Action cancel) => _cancel = cancel;

    public void AllowClose() => Dispatcher.Invoke(() =>
    {
        _canClose = true;
        _button.Content = "Close";
    });

    /// <summary>Allows closing, and runs <paramref name="onClosed"/> once the user has closed the window.</summary>
    public void AllowClose(Action onClosed)
    {
        _onClosed = onClosed;
        AllowClose();
    }

    /// <summary>Runs <paramref name="beforeClose"/>, then closes the window.</summary>
    public void Close(Action beforeClose) => Dispatcher.Invoke(() =>
    {
        beforeClose();
        _canClose = true;
        Close();
    });

    public void WriteLine(string format, params object[] args) => _text.WriteLine(format, args);

    public void StartBuffer() => _text.StartBuffer();

    public void FlushBuffer() => _text.FlushBuffer();

    public void SetConsoleMode(bool consoleMode)
        => Dispatcher.Invoke(() => OutputTextBox.FontFamily = new FontFamily(consoleMode ? "Consolas" : "Segoe UI"));
}
