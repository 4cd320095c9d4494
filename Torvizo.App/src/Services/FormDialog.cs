using System.Windows;
using System.Windows.Controls;

namespace Torvizo.App.Services;

/// <summary>Piccolo modulo a campi (scelte, testi, caselle) in una finestra di dialogo.</summary>
public sealed class FormDialog
{
    private readonly DialogBox _box;
    private readonly Dictionary<string, Func<string>> _texts = new();
    private readonly Dictionary<string, CheckBox> _checks = new();

    public FormDialog(string title, string message, string okText, bool danger = false) =>
        _box = new DialogBox(title, message, okText, "Annulla", danger);

    public FormDialog Choice(string key, string label, string[] options, string? selected = null)
    {
        var combo = new ComboBox { ItemsSource = options, SelectedItem = selected ?? options.FirstOrDefault() };
        Field(label, combo, null);
        _texts[key] = () => combo.SelectedItem as string ?? "";
        return this;
    }

    public FormDialog Text(string key, string label, string value, string? hint = null)
    {
        var box = new TextBox { Text = value };
        Field(label, box, hint);
        _texts[key] = () => box.Text.Trim();
        return this;
    }

    public FormDialog Check(string key, string label, bool value)
    {
        var check = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 8, 0, 0) };
        _box.Add(check);
        _checks[key] = check;
        return this;
    }

    public bool Show() => _box.Show();

    public string GetText(string key) => _texts[key]();

    public bool GetBool(string key) => _checks[key].IsChecked == true;

    private void Field(string label, Control control, string? hint)
    {
        _box.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 2) });
        _box.Add(control);
        if (hint is not null)
            _box.Add(new TextBlock { Text = hint, FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
    }
}
