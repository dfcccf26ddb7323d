/*
 * Holds the constant strings for the onboarding guide: the element names to highlight, the title
 * and body text for each step, and one toast message.
 */
namespace MelriVan.Services;

/// <summary>新手引导各步骤：Target* 为 MainWindow 中元素的名字（FindName），Title*/Body* 为说明文字。</summary>
public static class MacroGuideResources
{
    /// <summary>
    /// These must equal element names in MainWindow exactly, because elements are looked up by
    /// name; renaming an element there requires changing the value here too.
    /// </summary>
    public const string TargetWelcomeCard = "LeftPanel";
    public const string TargetPlayScreen = "VideoBorder";
    public const string TargetConnectGuide = "ConnectGuidePanel";
    public const string TargetDeviceCard = "DeviceGrid";
    public const string TargetCoopDevices = "CoopDeviceListGrid";
    public const string TargetShop = "ShopList";
    public const string TargetNodeBatch = "NodeBatchBtn";
    public const string TargetNodeTree = "NodeTree";

    /// <summary>
    /// Each Title constant pairs with the Body constant of the same suffix; TitleInstallApp and
    /// TitleScanDownload have no Target constant of their own in this class.
    /// </summary>
    public const string TitleWelcome = "欢迎使用 MelriVan";
    public const string BodyWelcome = "用数据线或同一局域网连接安卓手机，即可在电脑上看到并操控手机画面。";
    public const string TitlePlayScreen = "投屏画面";
    public const string BodyPlayScreen = "手机画面显示在这里：鼠标点击、拖动、滚轮即可操作手机，键盘可直接输入。";
    public const string TitleInstallApp = "安装手机端";
    public const string BodyInstallApp = "首次使用需要在手机上安装配套应用，下载地址以二维码形式显示在这里。";
    public const string TitleScanDownload = "扫码下载";
    public const string BodyScanDownload = "用手机扫描二维码下载安装，安装后重新插上数据线即可自动连接。";
    public const string TitleDevicesCard = "设备列表";
    public const string BodyDevicesCard = "已连接的手机都会列在这里，单击切换当前设备，Ctrl/Shift 点击可多选群控。";
    public const string TitleCoopDevices = "群控设备";
    public const string BodyCoopDevices = "选中的多台设备会同步执行你在当前设备上的操作。";
    public const string TitleShop = "积分商城";
    public const string BodyShop = "用签到、投屏获得的积分在这里兑换商品。";
    public const string TitleNodeBatch = "批量节点操作";
    public const string BodyNodeBatch = "在节点工具中选中控件后，可一键对它执行点击、输入等操作。";
    public const string TitleNodeTree = "控件树";
    public const string BodyNodeTree = "节点工具会列出当前界面的控件层级，便于定位与编写脚本。";

    /// <summary>
    /// Not part of any guide step; it is a standalone message text.
    /// </summary>
    public const string ToastUacDeclined = "管理员授权被拒绝，未能重置该 USB 设备；重新插拔手机后可再次尝试";
}
