/*
 * The dialog behind «Из запущенных программ…»: a list of the windows that could be captured right
 * now, as WindowScan finds them, each with its title and exe. A double click or «Добавить» sets
 * SelectedExe and SelectedTitle and closes with DialogResult true; «Отмена», Esc or the close box
 * leave both null. The window is built in code, as the toast is.
 */
using System.Windows;
using System.Windows.Controls;

namespace FrameLab.UI;

/// <summary>
/// Выбор игры среди окон, открытых сейчас: профиль создаётся по её exe.
/// </summary>
public sealed class ProcessPickerWindow : Window
{
    private readonly ListBox _list = new() { Margin = new Thickness(12, 12, 12, 0) };

    /// <summary>Имя exe выбранного окна; null, пока ничего не выбрано.</summary>
    public string? SelectedExe { get; private set; }
    /// <summary>Заголовок выбранного окна.</summary>
    public string? SelectedTitle { get; private set; }

    public ProcessPickerWindow()
    {
        Title = "Из запущенных программ";
        Width = 460;
        Height = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        foreach (var window in WindowScan.CapturableWindows())
            _list.Items.Add(new ListBoxItem { Content = window.Title + "  ·  " + window.Exe, Tag = window });
        _list.MouseDoubleClick += (_, _) => Choose();

        var add = new Button { Content = "Добавить", IsDefault = true, MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
        add.Click += (_, _) => Choose();
        var cancel = new Button { Content = "Отмена", IsCancel = true, MinWidth = 90 };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12),
            Children = { add, cancel },
        };
        var empty = new TextBlock
        {
            Text = "Окон, которые можно захватить, сейчас нет. Запустите игру в окне или в окне без рамки.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 12, 12, 0),
            Visibility = _list.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed,
        };
        var root = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(empty, Dock.Top);
        root.Children.Add(buttons);
        root.Children.Add(empty);
        root.Children.Add(_list);
        Content = root;
    }

    /// <summary>Takes the selected window; without a selection the dialog stays open.</summary>
    private void Choose()
    {
        if ((_list.SelectedItem as ListBoxItem)?.Tag is not ScannedWindow window) return;
        SelectedExe = window.Exe;
        SelectedTitle = window.Title;
        DialogResult = true;
    }
}
