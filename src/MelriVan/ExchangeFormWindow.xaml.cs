using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelriVan.Services.Backend;

namespace MelriVan;

/// <summary>
/// 兑换表单：确认消耗的积分，实物商品填写联系方式，商品配置的自定义字段逐项填写。
/// 确定后由 <see cref="ContactInfo"/> / <see cref="CustomData"/> 交给调用方提交。
/// </summary>
public partial class ExchangeFormWindow : Window
{
    private readonly CastShopItem _item;
    private readonly List<(string Name, TextBox Box)> _fields = new();

    public string ContactInfo { get; private set; } = "";

    /// <summary>自定义字段 → 填写值；商品没有自定义字段时为 null。</summary>
    public Dictionary<string, string>? CustomData { get; private set; }

    public ExchangeFormWindow(CastShopItem item, double points)
    {
        _item = item;
        InitializeComponent();
        ItemNameText.Text = item.Name;
        CostText.Text = "消耗 " + CastJson.QtyText(item.PointsCost) + " 积分，当前 " + CastJson.QtyText(points)
            + "，兑换后剩余 " + CastJson.QtyText(points - item.PointsCost);
        ContactLabel.Text = item.IsPhysical ? "联系方式（收件人 / 电话 / 地址）" : "联系方式（选填）";
        foreach (var name in item.CustomFields.Where(f => !string.IsNullOrWhiteSpace(f)))
        {
            FieldsPanel.Children.Add(new TextBlock { Text = name, Margin = new Thickness(0, 8, 0, 2) });
            var box = new TextBox();
            FieldsPanel.Children.Add(box);
            _fields.Add((name, box));
        }
        Loaded += (_, _) => ContactBox.Focus();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        var contact = ContactBox.Text.Trim();
        // 实物需要寄送，联系方式必填
        if (_item.IsPhysical && contact.Length == 0) { ShowError("请填写联系方式"); return; }
        var empty = _fields.FirstOrDefault(f => f.Box.Text.Trim().Length == 0);
        if (empty.Box != null) { ShowError("请填写「" + empty.Name + "」"); return; }

        ContactInfo = contact;
        if (_fields.Count > 0)
        {
            // 字段名可能重复，后填的覆盖先填的
            CustomData = new Dictionary<string, string>();
            foreach (var f in _fields) CustomData[f.Name] = f.Box.Text.Trim();
        }
        DialogResult = true;
        Close();
    }

    private void ShowError(string msg)
    {
        ErrorText.Text = msg;
        ErrorText.Visibility = Visibility.Visible;
    }
}
