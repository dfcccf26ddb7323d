using System.Windows;
using System.Windows.Input;

namespace MelriVan;

/// <summary>单行输入框：标题 + 提示 + 初始值，确定后由 <see cref="Value"/> 取回输入。</summary>
public partial class InputDialog : Window
{
    public string Value { get; private set; }

    public InputDialog(string title, string prompt, string? initial)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        PromptText.Text = prompt;
        Value = initial ?? "";
        ValueBox.Text = Value;
        Loaded += (_, _) => { ValueBox.Focus(); ValueBox.SelectAll(); };
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        Value = ValueBox.Text.Trim();
        DialogResult = true;
        Close();
    }
}
