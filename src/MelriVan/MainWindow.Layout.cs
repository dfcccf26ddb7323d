/*
 * Builds the main window entirely in code. InitializeComponent assembles a three-row root grid
 * holding the title bar, a five-page TabControl, the status bar, and two full-window layers for
 * toasts and the first-run guide. Each Build method creates its page, stores in an internal field
 * every element that other partial-class code touches, wires those elements to handlers defined
 * elsewhere in the class, and returns the panel it made. ApplyInitialState runs last because it
 * reads fields from every builder. The small static helpers at the end shorten the building of
 * elements, panels and list item templates.
 */
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using MelriVan.Models;
using MelriVan.Services;
using MelriVan.Services.Backend;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace MelriVan
{
    /// <summary>
    /// 主控制台窗口：标题栏（投屏与节点分栏标签）+ 三栏区（投屏控制/中央视频/节点资源）+ 快捷操作 + 状态栏
    /// </summary>
    public partial class MainWindow : Window
    {
        // ==================== 标题栏 ====================
        internal Grid WindowRootGrid;
        /// <summary>
        /// Holds the three window buttons and the five navigation radios. TitleBar_MouseDown is
        /// attached to this border. ApplyInitialState finds the radios by index through the panel
        /// they share inside it.
        /// </summary>
        internal Border ChromeTitleBar;
        /// <summary>
        /// This is the only title radio checked during construction; the other four stay unchecked
        /// until one is chosen. The node-page radio has no field and is reached only through the
        /// shared parent panel.
        /// </summary>
        internal RadioButton NavTabScreen;
        internal RadioButton NavTabResource;
        internal RadioButton NavTabShop;
        internal RadioButton NavTabProfile;
        internal Button BtnThemeToggle;
        internal Path IconTheme;
        internal Button TopAvatarBtn;
        internal Ellipse TopAvatarCircle;
        internal Path TopAvatarGlyph;
        internal ContextMenu TopAvatarMenu;
        /// <summary>
        /// Pages are added in the order screen, resource, shop, node, profile. SelectedIndex maps
        /// one-to-one onto the title radios in that same order, so adding or reordering a page
        /// means reordering the radios as well.
        /// </summary>
        internal TabControl MainTabControl;

        // ==================== 投屏：左栏 ====================
        internal ColumnDefinition LeftColumn;
        /// <summary>
        /// CenterColumn, LeftColumn and RightColumn all start as default one-star columns. The
        /// left, centre and right panels therefore split the screen page's width equally until
        /// other code sets a Width.
        /// </summary>
        internal ColumnDefinition CenterColumn;
        internal ColumnDefinition RightColumn;
        internal DockPanel LeftPanel;
        internal Border VideoToggleBtn;
        internal Path VideoToggleIcon;
        internal Border CardOrientationBtn;
        internal TextBlock CardOrientationBtnText;
        internal Border WirelessBtn;
        internal Border QqGroupBarBtn;
        internal Canvas MarqueeCanvas;
        internal TextBlock LeftAnnouncementText;
        /// <summary>
        /// This is the announcement TextBlock's RenderTransform. A render transform is applied
        /// after arrangement, so changing its X shifts the text inside MarqueeCanvas without
        /// causing a new layout pass.
        /// </summary>
        internal TranslateTransform MarqueeTransform;
        /// <summary>
        /// A one-cell grid that stacks the device cards, the login prompt, the connect guide and
        /// the drag box. Later children draw over earlier ones, so the drag box sits above the
        /// cards.
        /// </summary>
        internal Grid DeviceSelectHost;
        internal ItemsControl DeviceGrid;
        internal Border LoginPromptPanel;
        internal TextBlock LoginPromptDeviceHint;
        internal Border ConnectGuidePanel;
        internal Image GuideQrExternal;
        /// <summary>
        /// The drag-selection box over the device cards. It starts collapsed and aligned top-left,
        /// so only its Width, Height and Margin decide where it appears.
        /// </summary>
        internal Border DeviceSelectionRect;

        // ==================== 投屏：中央视频 ====================
        internal Border CenterPanel;
        internal DockPanel CenterDock;
        internal Border TopInfoBar;
        internal Button VideoMaxBtn;
        internal TextBlock FpsText;
        internal Border ActiveDeviceIndexBadge;
        internal TextBlock ActiveDeviceIndex;
        internal TextBlock ActiveDeviceName;
        internal Button BtnAudioForward;
        internal Path BtnAudioForwardIcon;
        internal ToggleButton BtnClipboardSync;
        internal ToggleButton BtnVirtualCam;
        internal Slider BrightnessSlider;
        internal StackPanel BottomPanel;
        internal Button BtnQuickPhrase;
        internal TextBox ImeInputBox;
        internal Border VideoBorder;
        /// <summary>
        /// The image sits at the bottom of this grid, with the drag hint, waiting, connecting,
        /// performance and file-transfer layers stacked above it in that order. The file-transfer
        /// overlay therefore covers all the others when several are visible.
        /// </summary>
        internal Grid VideoGrid;
        internal Image VideoImage;
        internal Border DragHintOverlay;
        internal StackPanel WaitingPanel;
        internal StackPanel ConnectingPanel;
        internal TextBlock ConnectingWaitText;
        internal Border PerfOverlay;
        internal TextBlock PerfTitle;
        internal TextBlock PerfResolution;
        internal TextBlock PerfFps;
        internal TextBlock PerfLatency;
        internal TextBlock PerfUsbBw;
        internal TextBlock PerfBitrate;
        internal TextBlock PerfDropRate;
        internal Border FileTransferOverlay;
        internal TextBlock FileTransferText;
        internal ProgressBar FileTransferProgress;
        internal TextBlock FileTransferPercent;
        internal Button FileTransferCancelBtn;

        // ==================== 投屏：右栏 ====================
        internal Border LotteryCard;
        internal Border LotteryCardBadge;
        internal Button BtnLotteryCard;
        internal TextBlock LotteryCardSubText;
        internal TextBlock LotteryCardCastText;
        internal TextBlock LotteryCardTodayText;
        internal Border CarouselBorder;
        internal Border CarouselImageBorder;
        /// <summary>
        /// Painted as the Background of CarouselImageBorder. An ImageBrush stretches its image to
        /// fill the whole border by default, so swapping ImageSource is all a slide change needs.
        /// </summary>
        internal ImageBrush CarouselImageBrush;
        internal Border CarouselPlaceholder;
        internal TextBlock AnnouncementText;
        internal TextBlock CoopSelectedCountText;
        internal Button BtnGroupSelect;
        internal Grid CoopDeviceListGrid;
        /// <summary>
        /// Set to extended selection when the templates are built, so Ctrl and Shift clicks add to
        /// or extend the selection.
        /// </summary>
        internal ListBox CoopDeviceList;
        /// <summary>
        /// The drag box for the cooperation list. It is added after the list in the same grid cell,
        /// so it draws above the rows.
        /// </summary>
        internal Border SelectionRect;

        // ==================== 设备资源 ====================
        internal Button ResourceRefreshBtn;
        internal TextBlock ResourceRefreshGlyph;
        internal Button ResourcePrevBtn;
        internal TextBlock ResourcePageText;
        internal Button ResourceNextBtn;
        internal WrapPanel ResourceCateBar;
        internal ItemsControl ResourceList;
        internal TextBlock ResourceEmpty;

        // ==================== 积分商城 ====================
        internal Button ShopRefreshBtn;
        internal Grid ShopPointsFloatHost;
        internal AnimatedNumberText ShopPointsText;
        internal TextBlock ShopSpentText;
        internal ItemsControl ShopList;
        internal StackPanel ShopEmpty;
        internal TextBlock ShopEmptyText;
        internal ItemsControl ExchangeList;
        internal StackPanel ExchangeEmpty;
        internal TextBlock ExchangeEmptyText;
        internal TextBlock ShopTipText;

        // ==================== 节点 ====================
        internal Button NodeDeviceBtn;
        internal TextBlock NodeDeviceIndex;
        internal TextBlock NodeDeviceName;
        internal Button NodeCaptureBtn;
        internal Button NodeBoxAllBtn;
        /// <summary>
        /// This toggle has its own handler, NodeInvisibleFilter_Click. The eight filter toggles
        /// after it all share NodeFilter_Click.
        /// </summary>
        internal ToggleButton NodeFilterInvisible;
        internal ToggleButton NodeFilterClickable;
        internal ToggleButton NodeFilterScrollable;
        internal ToggleButton NodeFilterCheckable;
        internal ToggleButton NodeFilterLongClick;
        internal ToggleButton NodeFilterFocusable;
        internal ToggleButton NodeFilterEditText;
        internal ToggleButton NodeFilterHasText;
        internal ToggleButton NodeFilterHasId;
        internal TextBox NodeSearchBox;
        internal ToggleButton NodeFindModeToggle;
        /// <summary>
        /// Filled with four find types, with the first selected, and created disabled.
        /// </summary>
        internal ComboBox NodeFindType;
        internal Button NodeBatchBtn;
        internal ContextMenu NodeBatchMenu;
        internal Button NodeClearBtn;
        internal Button NodeWindowsBtn;
        /// <summary>
        /// A non-hit-testable arrow inside NodeWindowsBtn. Clicks pass through to the button. Its
        /// IsChecked only mirrors whether NodeWindowsPopup is open, through the popup's Opened and
        /// Closed events.
        /// </summary>
        internal ToggleButton NodeWindowsDropBtn;
        internal TextBlock NodeCountText;
        internal Label NodeSelectedIdLabel;
        internal TextBlock TreeColBtnText;
        internal Button NodeFocusBtn;
        internal Border NodeCapChip;
        internal TextBlock NodeCapChipText;
        internal Border NodeImageBorder;
        internal Grid NodeImageGrid;
        internal Image NodeImage;
        /// <summary>
        /// A canvas layered directly above the node screenshot in the same grid cell. Anything
        /// placed on it is positioned in the canvas's own coordinates over the image.
        /// </summary>
        internal Canvas NodeOverlay;
        internal Rectangle DevSelRect;
        internal Border DevSelActions;
        internal Border DevLoupe;
        internal Border DevLoupeSwatch;
        internal TextBlock DevLoupeText;
        internal Border DevHintBar;
        internal TextBlock NodeEmptyHint;
        internal MenuItem DevCopyCoordItem;
        internal MenuItem DevCopyColorItem;
        internal MenuItem DevCopyRegionItem;
        internal Border NodeCountChipBorder;
        internal TextBlock NodeCountChipText;
        internal Border NodeSelectedChipBorder;
        internal TextBlock NodeSelectedChipText;
        internal TreeView NodeTree;
        internal Button NodeLocatorCopyBtn;
        internal Button NodeInfoCopyBtn;
        internal StackPanel NodeInfoPanel;
        /// <summary>
        /// Both popups use StaysOpen = false, so a click anywhere outside the popup closes it.
        /// </summary>
        internal Popup NodeWindowsPopup;
        internal ItemsControl NodeWindowsList;
        internal Popup NodeDevicePopup;
        internal ItemsControl NodeDeviceList;

        // ==================== 个人中心 ====================
        internal StackPanel ProfileLoggedOutPanel;
        internal StackPanel ProfileLoggedInPanel;
        internal TextBlock ProfileAvatarText;
        internal TextBlock ProfileUserNameText;
        internal Border ProfileMemberBadge;
        internal TextBlock ProfileMemberBadgeText;
        internal TextBlock ProfileExpireText;
        internal Grid ProfilePointsFloatHost;
        internal AnimatedNumberText ProfilePointsText;
        internal TextBlock ProfileTotalPointsText;
        internal TextBlock ProfileCastText;
        internal TextBlock ProfileOnlineText;
        internal Button BtnInviteCopy;
        internal TextBlock ProfileInviteText;
        internal TextBlock ProfileRegisterTimeText;
        internal TextBlock ProfileLastLoginText;
        internal Button ProfileRechargeBtn;
        internal Button ProfileLogoutBtn;
        internal Button BtnCheckin;
        internal TextBlock CheckinTileSubText;
        internal Button BtnLottery;
        internal Button BtnRecords;
        internal Button BtnDevices;
        internal Button BtnGuide;
        internal Button BtnNotices;
        /// <summary>
        /// Used as the entire content of BtnNotices, so the notices tile shows this dot as its only
        /// content.
        /// </summary>
        internal Border NoticeBadgeDot;
        internal Button BtnQqGroup;
        internal Button BtnWechatGroup;
        internal Button BtnContact;
        internal Button BtnAppDownload;
        internal Button BtnFeedback;
        internal Button BtnApiDocs;
        internal Button BtnCheckUpdate;
        internal StackPanel ProfileLogActions;
        internal TextBlock LogCountText;
        internal Button LogClearBtn;
        internal Button LogPauseBtn;
        internal DockPanel ProfileLogPanel;
        internal ListBox LogList;

        // ==================== 状态栏 / 提示 / 新手引导 ====================
        internal TextBlock StatusDot;
        internal TextBlock StatusBarText;
        internal TextBlock PipelineText;
        internal TextBlock BrokenCountText;
        internal TextBlock VersionText;
        /// <summary>
        /// Spans all three root rows and is added after the tab control and the status bar, so
        /// toasts draw over both. It starts collapsed and takes no mouse input.
        /// </summary>
        internal ItemsControl ToastHost;
        /// <summary>
        /// Also spans every root row and is the root grid's last child, so the guide draws above
        /// the toasts too. Any layer added to the root grid after it would cover the guide.
        /// </summary>
        internal Grid GuideOverlay;
        internal Path GuideMask;
        internal Border GuideHighlight;
        internal Border GuideBubble;
        internal TextBlock GuideTitle;
        internal TextBlock GuideBody;
        internal TextBlock GuideStepIndicator;
        internal Button GuidePrevBtn;
        internal Button GuideNextBtn;

        /// <summary>
        /// Window-level input and size handlers are attached first; then the tree is built
        /// top-down. BuildTitleBar must run before NavTabScreen.IsChecked is set, and Checked fires
        /// synchronously, so TitleTab_Checked runs with all five pages present but before the
        /// status bar, toasts and guide exist. The root grid is wrapped in an AllowDrop border so
        /// drag events cover the whole window. ApplyInitialState must come last because it reads
        /// fields set by every builder.
        /// </summary>
        private void InitializeComponent()
        {
            SizeChanged += Window_SizeChanged;
            PreviewKeyDown += Window_PreviewKeyDown;
            PreviewKeyUp += Window_PreviewKeyUp;
            PreviewMouseDown += Window_PreviewMouseDown;
            Deactivated += Window_Deactivated;

            WindowRootGrid = new Grid();
            WindowRootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            WindowRootGrid.RowDefinitions.Add(new RowDefinition());
            WindowRootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var titleBar = BuildTitleBar();

            MainTabControl = new TabControl();
            MainTabControl.Items.Add(new TabItem { Content = BuildScreenTab() });
            MainTabControl.Items.Add(new TabItem { Content = BuildResourceTab() });
            MainTabControl.Items.Add(new TabItem { Content = BuildShopTab() });
            MainTabControl.Items.Add(new TabItem { Content = BuildNodeTab() });
            MainTabControl.Items.Add(new TabItem { Content = BuildProfileTab() });

            NavTabScreen.IsChecked = true;
            var statusBar = BuildStatusBar();
            ToastHost = new ItemsControl();
            var guideOverlay = BuildGuideOverlay();

            Grid.SetRow(MainTabControl, 1);
            Grid.SetRow(statusBar, 2);
            Grid.SetRowSpan(ToastHost, 3);
            Grid.SetRowSpan(guideOverlay, 3);
            AddChildren(WindowRootGrid, titleBar, MainTabControl, statusBar, ToastHost, guideOverlay);

            // 整窗拖放宿主：文件拖入投送到设备
            var dropHost = new Border { AllowDrop = true, Child = WindowRootGrid };
            dropHost.DragEnter += Window_DragEnter;
            dropHost.DragLeave += Window_DragLeave;
            dropHost.Drop += Window_DragDrop;
            Content = dropHost;

            ApplyInitialState();
        }

        /// <summary>
        /// Overlays, popups and drag rectangles start hidden; item templates and the names the
        /// first-run guide looks up with FindName are set up here.
        /// </summary>
        private void ApplyInitialState()
        {
            // Every element listed here must already exist, so this method depends on all the
            // builders having run. Collapsed elements take no layout space and receive no mouse
            // input, unlike Hidden ones.
            foreach (var el in new UIElement[] { VideoImage, GuideOverlay, FileTransferOverlay, DragHintOverlay, PerfOverlay, ConnectingPanel,
                         DeviceSelectionRect, SelectionRect, DevSelRect, DevSelActions, DevLoupe, DevHintBar, ToastHost })
                el.Visibility = Visibility.Collapsed;
            // These elements would default to Stretch inside their grids, and a Stretch element
            // with a fixed Width is centred. Left and Top make Margin an offset from the top-left
            // corner instead: Margin 40,20 with Width 100 spans x 40 to 140.
            foreach (var el in new FrameworkElement[] { DeviceSelectionRect, SelectionRect, DevSelRect, DevSelActions, DevLoupe })
            {
                el.HorizontalAlignment = HorizontalAlignment.Left;
                el.VerticalAlignment = VerticalAlignment.Top;
            }
            // A chained assignment gives both selection borders the same blue brush and the same
            // 1-pixel outline.
            DeviceSelectionRect.BorderBrush = SelectionRect.BorderBrush = Brushes.DodgerBlue;
            DeviceSelectionRect.BorderThickness = SelectionRect.BorderThickness = new Thickness(1);
            // DevSelRect is a Shape rather than a Border, so its outline comes from Stroke and
            // StrokeThickness instead of BorderBrush.
            DevSelRect.Stroke = Brushes.DodgerBlue;
            DevSelRect.StrokeThickness = 1;
            // Both sides of the loupe's colour square are set to 24 device-independent units.
            DevLoupeSwatch.Width = DevLoupeSwatch.Height = 24;
            // A transparent background lets a press on the empty device area start the drag box.
            DeviceSelectHost.Background = Brushes.Transparent;
            // A Slider's default range is 0 to 10. The brightness control uses 0 to 100, so a
            // thumb halfway along reads 50.
            BrightnessSlider.Minimum = 0;
            BrightnessSlider.Maximum = 100;

            // Elements built in code get no name scope, and RegisterName throws without one, so a
            // new scope is attached to the window first. Each target name must be distinct,
            // because registering the same name twice in one scope throws.
            NameScope.SetNameScope(this, new NameScope());
            // Each guide target constant is mapped to the element built above. The first-run guide
            // can then find its highlight targets by name with FindName.
            RegisterName(MacroGuideResources.TargetWelcomeCard, LeftPanel);
            RegisterName(MacroGuideResources.TargetPlayScreen, VideoBorder);
            RegisterName(MacroGuideResources.TargetConnectGuide, ConnectGuidePanel);
            RegisterName(MacroGuideResources.TargetDeviceCard, DeviceGrid);
            RegisterName(MacroGuideResources.TargetCoopDevices, CoopDeviceListGrid);
            RegisterName(MacroGuideResources.TargetShop, ShopList);
            RegisterName(MacroGuideResources.TargetNodeBatch, NodeBatchBtn);
            RegisterName(MacroGuideResources.TargetNodeTree, NodeTree);

            // This call has to follow the builders because it sets templates and handlers directly
            // on DeviceGrid, CoopDeviceList, NodeTree, ToastHost and the other lists.
            BuildItemTemplates();

            // The title radios and the tab strip stay in step, so a tab chosen either way gets the
            // same lazy loading (the radios sit in ChromeTitleBar, which standard chrome hides).
            var navRadios = ((Panel)NavTabScreen.Parent).Children.OfType<RadioButton>().ToList();
            // SelectionChanged is a bubbling routed event. Selection changes in list boxes and
            // combo boxes inside any page also reach this handler, so e.Source is checked to keep
            // only the tab control's own changes.
            MainTabControl.SelectionChanged += (_, e) =>
            {
                // navRadios holds the five radios in panel order, with the window buttons filtered
                // out, so tab index 3 checks the node radio. An index of -1 is skipped. If the
                // radio is already checked, no Checked event fires, so there is no loop back into
                // the tab control.
                if (e.Source == MainTabControl && MainTabControl.SelectedIndex is int i && i >= 0 && i < navRadios.Count)
                    navRadios[i].IsChecked = true;
            };
        }

        /// <summary>
        /// The five radios share one parent and no GroupName, so WPF treats them as one group and
        /// checking one unchecks the others. Buttons and radios mark MouseLeftButtonDown handled,
        /// so pressing them does not run TitleBar_MouseDown.
        /// </summary>
        private Border BuildTitleBar()
        {
            NavTabScreen = NewRadio(TitleTab_Checked);
            NavTabResource = NewRadio(TitleTab_Checked);
            NavTabShop = NewRadio(TitleTab_Checked);
            // The node radio is only a local variable. Code outside this method reaches it through
            // the parent panel's children, by position.
            var navTabNode = NewRadio(TitleTab_Checked);
            NavTabProfile = NewRadio(TitleTab_Checked);

            ChromeTitleBar = new Border
            {
                Child = Stack(Orientation.Horizontal,
                    NewButton(BtnMinimize_Click), NewButton(BtnMaximize_Click), NewButton(BtnClose_Click),
                    NavTabScreen, NavTabResource, NavTabShop, navTabNode, NavTabProfile)
            };
            ChromeTitleBar.MouseLeftButtonDown += TitleBar_MouseDown;
            return ChromeTitleBar;
        }

        // 投屏分栏：左（设备列表）/ 中（视频）/ 右（活动与协同）
        private Grid BuildScreenTab()
        {
            // All three columns are created with the default one-star width.
            LeftColumn = new ColumnDefinition();
            CenterColumn = new ColumnDefinition();
            RightColumn = new ColumnDefinition();

            var grid = new Grid();
            grid.ColumnDefinitions.Add(LeftColumn);
            grid.ColumnDefinitions.Add(CenterColumn);
            grid.ColumnDefinitions.Add(RightColumn);

            // The three panels are built before the column assignment. The left panel keeps the
            // default column 0.
            var left = BuildLeftPanel();
            var center = BuildCenterPanel();
            var right = BuildRightPanel();
            Grid.SetColumn(center, 1);
            Grid.SetColumn(right, 2);
            return AddChildren(grid, left, center, right);
        }

        /// <summary>
        /// Docking order sets the vertical layout: the button row is docked first so it sits above
        /// the marquee. DeviceSelectHost is added last and fills the remaining height, because a
        /// DockPanel fills with its last child by default.
        /// </summary>
        private DockPanel BuildLeftPanel()
        {
            // A chevron that SetCenterCollapsed turns about its centre.
            VideoToggleIcon = new Path { Data = Geometry.Parse("M0,0 L6,6 L0,12"), Stroke = Brushes.Gray, StrokeThickness = 2, RenderTransformOrigin = new Point(0.5, 0.5) };
            // These four controls are Borders, not Buttons. Their handlers receive
            // MouseButtonEventArgs and run on the press rather than on release, as a Button's
            // Click does.
            VideoToggleBtn = NewClickBorder(VideoToggleBtn_Click, VideoToggleIcon);
            CardOrientationBtnText = new TextBlock();
            CardOrientationBtn = NewClickBorder(CardOrientationBtn_Click, CardOrientationBtnText);
            WirelessBtn = NewClickBorder(WirelessBar_Click, new TextBlock { Text = "无线" });
            // BtnQqGroup_Click also serves the profile tile, which is a real Button. One method
            // fits both delegate types because a handler that takes RoutedEventArgs converts to
            // MouseButtonEventHandler.
            QqGroupBarBtn = NewClickBorder(BtnQqGroup_Click, new TextBlock { Text = "QQ群" });

            MarqueeTransform = new TranslateTransform();
            LeftAnnouncementText = new TextBlock { RenderTransform = MarqueeTransform };
            // A Canvas neither clips its child nor limits its width, so the announcement TextBlock
            // keeps its natural width however long the text is.
            MarqueeCanvas = AddChildren(new Canvas(), LeftAnnouncementText);

            DeviceGrid = new ItemsControl();
            // The handler runs whenever the list's rendered size changes, for example when the
            // window or the left column is resized.
            DeviceGrid.SizeChanged += DeviceGrid_SizeChanged;
            LoginPromptDeviceHint = new TextBlock();
            LoginPromptPanel = new Border { Child = Stack(Orientation.Vertical, LoginPromptDeviceHint, NewButton(LoginPromptBtn_Click)) };
            GuideQrExternal = new Image();
            ConnectGuidePanel = new Border { Child = GuideQrExternal };
            DeviceSelectionRect = new Border();
            // The login prompt and connect guide share the device grid's cell and draw over the
            // cards when visible. The drag box, added last, draws over everything in the cell.
            DeviceSelectHost = AddChildren(new Grid(), DeviceGrid, LoginPromptPanel, ConnectGuidePanel, DeviceSelectionRect);
            // These handlers sit on the host grid, so presses bubble up to them from the cards as
            // well. A press on a card's own button is marked handled by that button and does not
            // reach them.
            DeviceSelectHost.MouseLeftButtonDown += DevicePanel_MouseLeftButtonDown;
            DeviceSelectHost.MouseLeftButtonUp += DevicePanel_MouseLeftButtonUp;
            DeviceSelectHost.MouseMove += DevicePanel_MouseMove;

            LeftPanel = AddChildren(new DockPanel(),
                Docked(Stack(Orientation.Horizontal, VideoToggleBtn, CardOrientationBtn, WirelessBtn, QqGroupBarBtn), Dock.Top),
                Docked(MarqueeCanvas, Dock.Top),
                DeviceSelectHost);
            return LeftPanel;
        }

        /// <summary>
        /// TopInfoBar and the quick bar are both docked to the top, in that order, so the info bar
        /// is the upper row. BottomPanel is docked below the video, and VideoBorder, added last,
        /// fills what remains.
        /// </summary>
        private Border BuildCenterPanel()
        {
            VideoMaxBtn = NewButton(VideoMaxBtn_Click);
            FpsText = new TextBlock();
            ActiveDeviceIndex = new TextBlock();
            ActiveDeviceIndexBadge = new Border { Child = ActiveDeviceIndex };
            ActiveDeviceName = new TextBlock();
            TopInfoBar = new Border
            {
                Child = Stack(Orientation.Horizontal,
                    VideoMaxBtn, NewButton(FpsText_Click, FpsText), ActiveDeviceIndexBadge, ActiveDeviceName)
            };

            // 快捷操作：导航键、音量、音频转发、脚本、传文件、剪贴板、虚拟摄像头、亮度
            BtnAudioForwardIcon = new Path();
            // The button's content is the BtnAudioForwardIcon path, so changing that path's Data
            // changes what the button shows.
            BtnAudioForward = NewButton(BtnAudioForward_Click, BtnAudioForwardIcon);
            BtnClipboardSync = NewToggle(BtnClipboardSync_Click);
            BtnVirtualCam = NewToggle(BtnVirtualCam_Click);
            BrightnessSlider = new Slider();
            // The Thumb inside the Slider's template raises DragStarted and DragCompleted as
            // bubbling routed events. Slider exposes no CLR events for them, so handlers are
            // attached with AddHandler to catch them as they bubble out of the template.
            BrightnessSlider.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(BrightnessSlider_DragStarted));
            BrightnessSlider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(BrightnessSlider_DragCompleted));
            var quickBar = Stack(Orientation.Horizontal,
                NewButton(BtnBack_Click), NewButton(BtnHome_Click), NewButton(BtnRecent_Click),
                NewButton(BtnVolDown_Click), NewButton(BtnVolUp_Click), BtnAudioForward,
                NewButton(BtnOpenScriptWindow_Click), NewButton(BtnTransferFile_Click),
                BtnClipboardSync, BtnVirtualCam, BrightnessSlider);

            BtnQuickPhrase = NewButton(BtnQuickPhrase_Click);
            ImeInputBox = new TextBox();
            ImeInputBox.KeyDown += ImeInputBox_KeyDown;
            BottomPanel = Stack(Orientation.Horizontal,
                NewButton(BtnClearText_Click), NewButton(BtnSendText_Click), BtnQuickPhrase, ImeInputBox);

            // A drop on the video first reaches VideoImage_Drop, then bubbles on to the
            // window-wide drop host's Window_DragDrop, unless it is marked handled along the way.
            VideoImage = new Image { AllowDrop = true };
            VideoImage.MouseDown += VideoImage_MouseDown;
            VideoImage.MouseMove += VideoImage_MouseMove;
            VideoImage.MouseUp += VideoImage_MouseUp;
            VideoImage.MouseWheel += VideoImage_MouseWheel;
            // Touch handlers sit beside the mouse handlers. WPF promotes unhandled touch input to
            // mouse events, so one touch can reach both sets unless a touch handler marks it
            // handled.
            VideoImage.TouchDown += VideoImage_TouchDown;
            VideoImage.TouchMove += VideoImage_TouchMove;
            VideoImage.TouchUp += VideoImage_TouchUp;
            VideoImage.TouchLeave += VideoImage_TouchLeave;
            VideoImage.Drop += VideoImage_Drop;

            DragHintOverlay = new Border();
            WaitingPanel = new StackPanel();
            ConnectingWaitText = new TextBlock();
            ConnectingPanel = Stack(Orientation.Vertical, ConnectingWaitText);

            PerfTitle = new TextBlock();
            PerfResolution = new TextBlock();
            PerfFps = new TextBlock();
            PerfLatency = new TextBlock();
            PerfUsbBw = new TextBlock();
            PerfBitrate = new TextBlock();
            PerfDropRate = new TextBlock();
            PerfOverlay = new Border
            {
                Child = Stack(Orientation.Vertical,
                    PerfTitle, PerfResolution, PerfFps, PerfLatency, PerfUsbBw, PerfBitrate, PerfDropRate)
            };

            FileTransferText = new TextBlock();
            FileTransferProgress = new ProgressBar();
            FileTransferPercent = new TextBlock();
            FileTransferCancelBtn = NewButton(FileTransferCancel_Click);
            FileTransferOverlay = new Border
            {
                Child = Stack(Orientation.Vertical,
                    FileTransferText, FileTransferProgress, FileTransferPercent, FileTransferCancelBtn)
            };

            // The video image is the bottom layer; each overlay added after it draws on top in the
            // order listed.
            VideoGrid = AddChildren(new Grid(),
                VideoImage, DragHintOverlay, WaitingPanel, ConnectingPanel, PerfOverlay, FileTransferOverlay);
            // VideoBorder_SizeChanged reports the video area's size whenever the centre panel's
            // dock layout changes it.
            VideoBorder = new Border { Child = VideoGrid };
            VideoBorder.SizeChanged += VideoBorder_SizeChanged;

            CenterDock = AddChildren(new DockPanel(),
                Docked(TopInfoBar, Dock.Top),
                Docked(quickBar, Dock.Top),
                Docked(BottomPanel, Dock.Bottom),
                VideoBorder);
            CenterPanel = new Border { Child = CenterDock };
            // CenterPanel_SizeChanged sees the whole centre column, including the info bar, quick
            // bar and bottom panel, not just the video area.
            CenterPanel.SizeChanged += CenterPanel_SizeChanged;
            return CenterPanel;
        }

        /// <summary>
        /// A vertical StackPanel measures each child with unbounded height. The cooperation list
        /// below is therefore sized to fit all of its items, rather than to the panel's visible
        /// height.
        /// </summary>
        private StackPanel BuildRightPanel()
        {
            LotteryCardBadge = new Border();
            BtnLotteryCard = NewButton(BtnLottery_Click);
            LotteryCardSubText = new TextBlock();
            LotteryCardCastText = new TextBlock();
            LotteryCardTodayText = new TextBlock();
            LotteryCard = new Border
            {
                Child = Stack(Orientation.Vertical,
                    LotteryCardBadge, BtnLotteryCard, LotteryCardSubText, LotteryCardCastText, LotteryCardTodayText)
            };

            CarouselImageBrush = new ImageBrush();
            // The image is supplied through the background brush instead of an Image child, so the
            // slide always fills the border's full area.
            CarouselImageBorder = new Border { Background = CarouselImageBrush };
            CarouselPlaceholder = new Border();
            // The clickable border wraps a one-cell grid in which the placeholder lies over the
            // image. Carousel_MouseLeftButtonDown handles a press on either.
            CarouselBorder = NewClickBorder(Carousel_MouseLeftButtonDown,
                AddChildren(new Grid(), CarouselImageBorder, CarouselPlaceholder));
            AnnouncementText = new TextBlock();

            CoopSelectedCountText = new TextBlock();
            BtnGroupSelect = NewButton(BtnGroupSelect_Click);
            CoopDeviceList = new ListBox();
            CoopDeviceList.SelectionChanged += CoopDeviceList_SelectionChanged;
            SelectionRect = new Border();
            // The list and its drag box share one cell, and the Coop panel mouse handlers sit on
            // this grid, so presses that bubble up from the list reach them.
            CoopDeviceListGrid = AddChildren(new Grid(), CoopDeviceList, SelectionRect);
            CoopDeviceListGrid.MouseLeftButtonDown += CoopPanel_MouseLeftButtonDown;
            CoopDeviceListGrid.MouseLeftButtonUp += CoopPanel_MouseLeftButtonUp;
            CoopDeviceListGrid.MouseMove += CoopPanel_MouseMove;

            return Stack(Orientation.Vertical,
                LotteryCard, CarouselBorder, AnnouncementText, CoopSelectedCountText, BtnGroupSelect, CoopDeviceListGrid);
        }

        /// <summary>
        /// The refresh button and the category bar are docked to the top in that order, and the
        /// pager to the bottom. The last child, a grid that overlays the list with its empty-state
        /// text, fills the middle.
        /// </summary>
        private DockPanel BuildResourceTab()
        {
            ResourceRefreshGlyph = new TextBlock { Text = "⟳" };
            ResourceRefreshBtn = NewButton(ResourceRefresh_Click, ResourceRefreshGlyph);
            // NewButton accepts any object as content, so a plain string like this one becomes the
            // button's text.
            ResourcePrevBtn = NewButton(ResourcePrev_Click, "‹");
            ResourcePageText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
            ResourceNextBtn = NewButton(ResourceNext_Click, "›");
            ResourceCateBar = new WrapPanel();
            ResourceList = new ItemsControl();
            ResourceEmpty = new TextBlock();
            return AddChildren(new DockPanel(),
                Docked(ResourceRefreshBtn, Dock.Top),
                Docked(ResourceCateBar, Dock.Top),
                Docked(Stack(Orientation.Horizontal, ResourcePrevBtn, ResourcePageText, ResourceNextBtn), Dock.Bottom),
                AddChildren(new Grid(), ResourceList, ResourceEmpty));
        }

        /// <summary>
        /// Everything is stacked vertically: the points area, the type filters, the item list with
        /// its empty panel, the exchange filters, the exchange list with its empty panel, and the
        /// tip.
        /// </summary>
        private StackPanel BuildShopTab()
        {
            ShopRefreshBtn = NewButton(ShopRefresh_Click);
            ShopPointsText = new AnimatedNumberText();
            // The animated points value is the only child of this grid, which is kept as a field
            // of its own.
            ShopPointsFloatHost = AddChildren(new Grid(), ShopPointsText);
            ShopSpentText = new TextBlock();
            // These radios sit in their own StackPanel, so they form a group apart from the
            // exchange filters and the title tabs.
            // Tag is the type filter ShopTypeFilter_Checked parses: 0 all, 1 virtual, 2 physical.
            var shopTypeFilters = Stack(Orientation.Horizontal,
                Tagged(NewRadio(ShopTypeFilter_Checked), "0"), Tagged(NewRadio(ShopTypeFilter_Checked), "1"), Tagged(NewRadio(ShopTypeFilter_Checked), "2"));
            // The list and its empty-state panel are siblings in the stack, so each takes space
            // unless one is collapsed.
            ShopList = new ItemsControl();
            ShopEmptyText = new TextBlock();
            ShopEmpty = Stack(Orientation.Vertical, ShopEmptyText);

            // The four exchange radios form a separate group by the same parent rule.
            // Tag: 0 all, 1 in progress, 2 done, 3 failed or cancelled (ApplyExchangeFilterView).
            var exchangeFilters = Stack(Orientation.Horizontal,
                Tagged(NewRadio(ExchangeFilter_Checked), "0"), Tagged(NewRadio(ExchangeFilter_Checked), "1"),
                Tagged(NewRadio(ExchangeFilter_Checked), "2"), Tagged(NewRadio(ExchangeFilter_Checked), "3"));
            ExchangeList = new ItemsControl();
            ExchangeEmptyText = new TextBlock();
            ExchangeEmpty = Stack(Orientation.Vertical, ExchangeEmptyText);
            ShopTipText = new TextBlock();

            return Stack(Orientation.Vertical,
                ShopRefreshBtn, ShopPointsFloatHost, ShopSpentText,
                shopTypeFilters, ShopList, ShopEmpty,
                exchangeFilters, ExchangeList, ExchangeEmpty,
                ShopTipText);
        }

        /// <summary>
        /// Builds a top toolbar and a two-column body. The body holds the screenshot with its
        /// overlay tools on the left and the node tree with its details on the right. The window
        /// and device popups are placed in the details stack.
        /// </summary>
        private DockPanel BuildNodeTab()
        {
            NodeDeviceIndex = new TextBlock();
            NodeDeviceName = new TextBlock();
            // The device button's content is a horizontal stack of the index and name text, so
            // updating those two TextBlocks relabels the button. NodeDevicePopup is placed against
            // this button.
            NodeDeviceBtn = NewButton(NodeDevice_Click, Stack(Orientation.Horizontal, NodeDeviceIndex, NodeDeviceName));
            NodeCaptureBtn = NewButton(NodeCapture_Click);
            NodeBoxAllBtn = NewButton(NodeBoxAll_Click);

            NodeFilterInvisible = NewToggle(NodeInvisibleFilter_Click);
            NodeFilterClickable = NewToggle(NodeFilter_Click);
            NodeFilterScrollable = NewToggle(NodeFilter_Click);
            NodeFilterCheckable = NewToggle(NodeFilter_Click);
            NodeFilterLongClick = NewToggle(NodeFilter_Click);
            NodeFilterFocusable = NewToggle(NodeFilter_Click);
            NodeFilterEditText = NewToggle(NodeFilter_Click);
            NodeFilterHasText = NewToggle(NodeFilter_Click);
            NodeFilterHasId = NewToggle(NodeFilter_Click);

            NodeSearchBox = new TextBox();
            NodeSearchBox.TextChanged += NodeSearch_TextChanged;
            NodeSearchBox.KeyDown += NodeSearch_KeyDown;
            NodeFindModeToggle = NewToggle(NodeFindMode_Click);
            NodeFindType = new ComboBox { IsEnabled = false };
            // OnNodeSearchKeyDown reads the selected ComboBoxItem's Content as the find type.
            foreach (var findType in new[] { "button", "text", "id", "desc" })
                NodeFindType.Items.Add(new ComboBoxItem { Content = findType });
            // Index 0 selects the first find type, so the box always has a selected item even
            // though it starts disabled.
            NodeFindType.SelectedIndex = 0;

            // 批量操作菜单（8 项共用一个处理器）
            NodeBatchMenu = new ContextMenu();
            // All eight items share OnNodeBatchActionClick, which reads the action from the Tag.
            foreach (var act in new[] { A11yActionCatalog.Click, A11yActionCatalog.LongClick, A11yActionCatalog.SetText,
                         A11yActionCatalog.Focus, A11yActionCatalog.ScrollForward, A11yActionCatalog.ScrollBackward,
                         A11yActionCatalog.Copy, A11yActionCatalog.Paste })
            {
                var item = NewMenuItem(OnNodeBatchActionClick);
                // A chained assignment stores the same catalog value as both the visible Header
                // and the Tag the shared handler reads, so the label shown and the action run
                // always match.
                item.Header = item.Tag = act;
                NodeBatchMenu.Items.Add(item);
            }
            NodeBatchBtn = NewButton(NodeBatch_Click);
            // Setting ContextMenu makes a right-click on the button open the batch menu. A left
            // click goes to NodeBatch_Click.
            NodeBatchBtn.ContextMenu = NodeBatchMenu;

            NodeClearBtn = NewButton(NodeClear_Click);
            // The arrow is not hit-testable, so it can never be toggled by a click of its own; its
            // state comes only from the popup's Opened and Closed events.
            NodeWindowsDropBtn = new ToggleButton { IsHitTestVisible = false, Content = "▾" };
            NodeWindowsBtn = NewButton(OnNodeWindowsClick, NodeWindowsDropBtn);
            NodeFocusBtn = NewButton(OnNodeReadFocusedClick);
            NodeCapChipText = new TextBlock();
            NodeCapChip = new Border { Child = NodeCapChipText };

            var toolbar = AddChildren(new WrapPanel(),
                NodeDeviceBtn, NodeCaptureBtn, NodeBoxAllBtn,
                NodeFilterInvisible, NodeFilterClickable, NodeFilterScrollable, NodeFilterCheckable,
                NodeFilterLongClick, NodeFilterFocusable, NodeFilterEditText, NodeFilterHasText, NodeFilterHasId,
                NodeSearchBox, NodeFindModeToggle, NodeFindType, NodeBatchBtn,
                NodeClearBtn, NodeWindowsBtn, NodeFocusBtn, NodeCapChip);

            // 截图区：截图 + 节点框 + 取色/框选工具
            NodeImage = new Image();
            // NodeImage is the bottom layer. The overlay canvas, the selection rectangle, the
            // action bar, the loupe, the hint bar and the empty hint each draw over the ones
            // before them.
            NodeOverlay = new Canvas();
            DevSelRect = new Rectangle();
            DevSelActions = new Border
            {
                Child = Stack(Orientation.Horizontal,
                    NewButton(DevToolSaveCrop_Click), NewButton(DevToolCopyRegion_Click), NewButton(DevToolCancelSel_Click))
            };
            DevLoupeSwatch = new Border();
            DevLoupeText = new TextBlock();
            DevLoupe = new Border { Child = Stack(Orientation.Vertical, DevLoupeSwatch, DevLoupeText) };
            DevHintBar = new Border();
            NodeEmptyHint = new TextBlock();

            DevCopyCoordItem = NewMenuItem(NodeToolCopyCoord_Click);
            DevCopyColorItem = NewMenuItem(NodeToolCopyColor_Click);
            DevCopyRegionItem = NewMenuItem(NodeToolCopyRegionMenu_Click);
            var imageMenu = new ContextMenu();
            imageMenu.Items.Add(DevCopyCoordItem);
            imageMenu.Items.Add(DevCopyColorItem);
            imageMenu.Items.Add(DevCopyRegionItem);

            NodeImageGrid = AddChildren(new Grid(),
                NodeImage, NodeOverlay, DevSelRect, DevSelActions, DevLoupe, DevHintBar, NodeEmptyHint);
            // One context menu serves the whole screenshot area. NodeTool_MenuOpening runs before
            // it opens and can change its items, or stop it opening by marking the event handled.
            NodeImageGrid.ContextMenu = imageMenu;
            // This grid has no Background, so its mouse handlers see only presses over parts that
            // its children actually paint.
            NodeImageGrid.MouseLeftButtonDown += NodeTool_MouseDown;
            NodeImageGrid.MouseMove += NodeTool_MouseMove;
            NodeImageGrid.MouseLeftButtonUp += NodeTool_MouseUp;
            NodeImageGrid.MouseLeave += NodeTool_MouseLeave;
            NodeImageGrid.ContextMenuOpening += NodeTool_MenuOpening;
            NodeImageBorder = new Border { Child = NodeImageGrid };
            // NodeImageBorder_SizeChanged sees the screenshot area's size each time the left
            // column of the body changes.
            NodeImageBorder.SizeChanged += NodeImageBorder_SizeChanged;

            // 节点树与详情
            NodeCountChipText = new TextBlock();
            NodeCountChipBorder = new Border { Child = NodeCountChipText };
            NodeSelectedChipText = new TextBlock();
            NodeSelectedChipBorder = new Border { Child = NodeSelectedChipText };
            NodeCountText = new TextBlock();
            NodeSelectedIdLabel = new Label();
            TreeColBtnText = new TextBlock();
            NodeTree = new TreeView();
            NodeTree.SelectedItemChanged += NodeTree_SelectedChanged;
            NodeLocatorCopyBtn = NewButton(NodeLocatorCopy_Click);
            NodeInfoCopyBtn = NewButton(NodeInfoCopy_Click);
            NodeInfoPanel = new StackPanel();

            NodeWindowsList = new ItemsControl();
            // The popup is placed against NodeWindowsBtn and closes on any click outside it
            // because StaysOpen is false.
            NodeWindowsPopup = new Popup { Child = NodeWindowsList, PlacementTarget = NodeWindowsBtn, StaysOpen = false };
            NodeWindowsPopup.Opened += (_, _) => NodeWindowsDropBtn.IsChecked = true;
            NodeWindowsPopup.Closed += (_, _) => NodeWindowsDropBtn.IsChecked = false;
            NodeDeviceList = new ItemsControl();
            NodeDevicePopup = new Popup { Child = NodeDeviceList, PlacementTarget = NodeDeviceBtn, StaysOpen = false };

            // Popups take no layout space in the stack. Placing them here gives them a logical
            // parent, so their lists inherit the window's DataContext and resources.
            var details = Stack(Orientation.Vertical,
                NodeCountChipBorder, NodeSelectedChipBorder, NodeCountText, NodeSelectedIdLabel,
                NewButton((_, _) => ShowNodeTreeRows(), TreeColBtnText), NodeTree,
                NodeLocatorCopyBtn, NodeInfoCopyBtn, NodeInfoPanel,
                NodeWindowsPopup, NodeDevicePopup);

            // Two default one-star columns split the body equally: the screenshot takes column 0,
            // and the details take column 1.
            var body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition());
            body.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(details, 1);
            AddChildren(body, NodeImageBorder, details);

            // The toolbar is docked to the top, and the body, as the last child, fills the
            // remaining space.
            return AddChildren(new DockPanel(), Docked(toolbar, Dock.Top), body);
        }

        /// <summary>
        /// The logged-out and logged-in panels, the tiles and the log actions are all docked to the
        /// top in that order, and the log panel fills the rest. Both account panels take space
        /// unless one is collapsed.
        /// </summary>
        private DockPanel BuildProfileTab()
        {
            ProfileLoggedOutPanel = Stack(Orientation.Vertical,
                NewButton(LoginPromptBtn_Click), NewButton(BtnRegister_Click));

            ProfileAvatarText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            ProfileUserNameText = new TextBlock();
            ProfileMemberBadgeText = new TextBlock();
            ProfileMemberBadge = new Border { Child = ProfileMemberBadgeText };
            ProfileExpireText = new TextBlock();
            ProfilePointsText = new AnimatedNumberText();
            ProfilePointsFloatHost = AddChildren(new Grid(), ProfilePointsText);
            ProfileTotalPointsText = new TextBlock();
            ProfileCastText = new TextBlock();
            ProfileOnlineText = new TextBlock();
            BtnInviteCopy = NewButton(BtnInviteCopy_Click);
            ProfileInviteText = new TextBlock();
            ProfileRegisterTimeText = new TextBlock();
            ProfileLastLoginText = new TextBlock();
            // The recharge button opens the plan / recharge modal; logout confirms and logs out.
            ProfileRechargeBtn = NewButton((_, _) => PlanModal.OpenIfAllowed());
            // TopAvatarLogout_Click is also used by the avatar menu's logout item in the status
            // bar.
            ProfileLogoutBtn = NewButton(TopAvatarLogout_Click);
            // A 64 by 64 border with a corner radius of 32, half the side, is drawn as a circle
            // around the avatar text, which is centred inside it.
            ProfileLoggedInPanel = Stack(Orientation.Vertical,
                new Border { Child = ProfileAvatarText, Width = 64, Height = 64, CornerRadius = new CornerRadius(32) }, ProfileUserNameText, ProfileMemberBadge, ProfileExpireText,
                ProfilePointsFloatHost, ProfileTotalPointsText, ProfileCastText, ProfileOnlineText,
                BtnInviteCopy, ProfileInviteText, ProfileRegisterTimeText, ProfileLastLoginText,
                ProfileRechargeBtn, ProfileLogoutBtn, NewButton(ChangePassword_Click));

            // 功能磁贴
            CheckinTileSubText = new TextBlock();
            // The sign-in tile's content is CheckinTileSubText, so setting that text relabels the
            // tile. Clicking it calls RunDailyCheckin directly.
            BtnCheckin = NewButton((_, _) => RunDailyCheckin(), CheckinTileSubText);
            BtnLottery = NewButton(BtnLotteryRecords_Click);
            BtnRecords = NewButton(BtnRecords_Click);
            BtnDevices = NewButton(BtnDevices_Click);
            BtnGuide = NewButton(BtnGuide_Click);
            NoticeBadgeDot = new Border();
            // The notices tile shows only the badge dot as its content.
            BtnNotices = NewButton(BtnNotices_Click, NoticeBadgeDot);
            BtnQqGroup = NewButton(BtnQqGroup_Click);
            BtnWechatGroup = NewButton(BtnWechatGroup_Click);
            BtnContact = NewButton(BtnContact_Click);
            BtnAppDownload = NewButton(BtnAppDownload_Click);
            BtnFeedback = NewButton(BtnFeedback_Click);
            BtnApiDocs = NewButton(ApiDocsTile_Click);
            BtnCheckUpdate = NewButton(BtnCheckUpdate_Click);
            // The tiles flow left to right in a WrapPanel and wrap to new rows as the page
            // narrows.
            var tiles = AddChildren(new WrapPanel(),
                BtnCheckin, BtnLottery, BtnRecords, BtnDevices, BtnGuide, BtnNotices,
                BtnQqGroup, BtnWechatGroup, BtnContact, BtnAppDownload, BtnFeedback, BtnApiDocs, BtnCheckUpdate);

            // 日志
            LogCountText = new TextBlock();
            LogClearBtn = NewButton(LogClear_Click);
            LogPauseBtn = NewButton(LogPause_Click);
            ProfileLogActions = Stack(Orientation.Horizontal, LogCountText, LogClearBtn, LogPauseBtn);
            LogList = new ListBox();
            // The log list is the DockPanel's only child, so it fills the panel.
            ProfileLogPanel = AddChildren(new DockPanel(), LogList);

            return AddChildren(new DockPanel(),
                Docked(ProfileLoggedOutPanel, Dock.Top),
                Docked(ProfileLoggedInPanel, Dock.Top),
                Docked(tiles, Dock.Top),
                Docked(ProfileLogActions, Dock.Top),
                ProfileLogPanel);
        }

        /// <summary>
        /// The status bar is one horizontal stack: status texts first, then the theme, settings and
        /// account buttons.
        /// </summary>
        private StackPanel BuildStatusBar()
        {
            StatusDot = new TextBlock();
            StatusBarText = new TextBlock();
            PipelineText = new TextBlock();
            BrokenCountText = new TextBlock();
            VersionText = new TextBlock();

            // Theme, settings and account sit in the status bar, which both chrome modes show.
            IconTheme = new Path();
            BtnThemeToggle = NewButton(BtnThemeToggle_Click, IconTheme);

            TopAvatarCircle = new Ellipse();
            TopAvatarGlyph = new Path();
            TopAvatarMenu = new ContextMenu();
            TopAvatarMenu.Items.Add(NewMenuItem(TopAvatarProfile_Click));
            TopAvatarMenu.Items.Add(NewMenuItem(TopAvatarLogout_Click));
            // The circle and the glyph overlap in a one-cell grid, forming the avatar. The
            // ContextMenu opens on right-click, while a left click goes to TopAvatarBtn_Click.
            TopAvatarBtn = NewButton(TopAvatarBtn_Click, AddChildren(new Grid(), TopAvatarCircle, TopAvatarGlyph));
            TopAvatarBtn.ContextMenu = TopAvatarMenu;
            return Stack(Orientation.Horizontal, StatusDot, StatusBarText, PipelineText, BrokenCountText, VersionText,
                BtnThemeToggle, NewButton(BtnSettings_Click), TopAvatarBtn);
        }

        /// <summary>
        /// The mask, the highlight and the bubble are layered in one grid that spans the whole
        /// window. GuideOverlay_SizeChanged runs when the window, and so the overlay, is resized.
        /// </summary>
        private Grid BuildGuideOverlay()
        {
            GuideMask = new Path();
            GuideHighlight = new Border();
            GuideTitle = new TextBlock();
            GuideBody = new TextBlock();
            GuideStepIndicator = new TextBlock();
            GuidePrevBtn = NewButton(GuidePrev_Click);
            GuideNextBtn = NewButton(GuideNext_Click);
            GuideBubble = new Border
            {
                Child = Stack(Orientation.Vertical,
                    GuideTitle, GuideBody, GuideStepIndicator,
                    Stack(Orientation.Horizontal, NewButton(GuideSkip_Click), GuidePrevBtn, GuideNextBtn))
            };

            // The bubble is added last, so it draws above both the mask and the highlight ring and
            // stays clickable.
            GuideOverlay = AddChildren(new Grid(), GuideMask, GuideHighlight, GuideBubble);
            GuideOverlay.SizeChanged += GuideOverlay_SizeChanged;
            return GuideOverlay;
        }

        // ==================== 列表项模板 ====================

        /// <summary>
        /// Item templates for the code-built lists. Each shows the members its bindings read and
        /// carries the handlers that look at the item through DataContext or Tag.
        /// </summary>
        private void BuildItemTemplates()
        {
            // 设备卡片：单击切换，Ctrl/Shift 单击加入协同；右键切换 / 修改排序
            var cardMenu = new ContextMenu();
            // The click handlers for the two card menu items are attached through Items[0] and
            // Items[1], so this order must match the handlers below.
            cardMenu.Items.Add(new MenuItem { Header = "切换此设备" });
            cardMenu.Items.Add(new MenuItem { Header = "修改排序" });
            ((MenuItem)cardMenu.Items[0]).Click += CtxSwitchDevice_Click;
            ((MenuItem)cardMenu.Items[1]).Click += CtxEditIndex_Click;
            // Root state: the badge, with the detail as its tooltip.
            var rootBadge = Bound(nameof(DeviceInfo.RootBadge));
            // The badge shows RootBadge, and hovering over it shows RootDetail as its tooltip.
            rootBadge.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(DeviceInfo.RootDetail)));
            // Each card is a bordered vertical stack of three rows: identity, status, and five
            // action buttons. The ring and reconnect buttons also bind their Tag to the device
            // path.
            var card = Fx<Border>(Fx<StackPanel>(
                Row(Bound(nameof(DeviceInfo.DisplayIndex), "#{0}"), Bound(nameof(DeviceInfo.Alias)), Bound(nameof(DeviceInfo.ShortName))),
                Row(Bound(nameof(DeviceInfo.Battery), "{0}%"), Bound(nameof(DeviceInfo.WirelessStatusText)), Bound(nameof(DeviceInfo.DisconnectReason)), rootBadge),
                Row(Act("改名", BtnEditAlias_Click), Act("无障碍", BtnCardA11y_Click), Act("音频", BtnAudioForwardToggle_Click),
                    Act("响铃", BtnPlayNotify_Click, nameof(DeviceInfo.DevicePath)), Act("重连", BtnReconnect_Click, nameof(DeviceInfo.DevicePath)))));
            // SetValue on a factory fixes the value on every card the template creates. A
            // transparent background makes the whole card hit-testable, so presses between the
            // texts still reach the card handlers.
            card.SetValue(Border.BorderBrushProperty, Brushes.Gray);
            card.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            card.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            // One menu serves every card; it takes the clicked card's device as its DataContext.
            card.AddHandler(UIElement.MouseRightButtonUpEvent, new MouseButtonEventHandler((sender, e) =>
            {
                // MenuItems inherit DataContext from their ContextMenu. Setting it on each
                // right-click means the menu handlers read the device of the card that was
                // clicked.
                cardMenu.DataContext = ((FrameworkElement)sender).DataContext;
                cardMenu.PlacementTarget = (UIElement)sender;
                cardMenu.IsOpen = true;
                // Marking the event handled stops the right-click from bubbling further up to
                // DeviceGrid and DeviceSelectHost.
                e.Handled = true;
            }));
            // This is attached without handledEventsToo. A press on one of the card's buttons is
            // already marked handled by that button, so it does not run DeviceCard_Click.
            card.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(DeviceCard_Click));
            DeviceGrid.ItemTemplate = Tpl(card);
            // Cards flow in a WrapPanel instead of the default vertical StackPanel, so they fill
            // rows and wrap to a new row when the column narrows.
            DeviceGrid.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));

            CoopDeviceList.SelectionMode = SelectionMode.Extended;
            // "#{0}" is applied to the index: a DisplayIndex of 3 shows as "#3".
            CoopDeviceList.ItemTemplate = Tpl(Row(Bound(nameof(DeviceInfo.DisplayIndex), "#{0}"), Bound(nameof(DeviceInfo.Alias)), Bound(nameof(DeviceInfo.ShortName))));

            var picker = Row(Bound(nameof(DeviceInfo.DisplayIndex), "#{0}"), Bound(nameof(DeviceInfo.Alias)), Bound(nameof(DeviceInfo.ShortName)));
            picker.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
            // The transparent background makes the whole row clickable. The handler runs on mouse
            // up, not down.
            picker.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(NodeDevicePick_Click));
            NodeDeviceList.ItemTemplate = Tpl(picker);

            var win = Bound(nameof(NodeWindowItem.DisplayName));
            // A transparent background lets clicks between the letters of a window name still
            // reach NodeWindowItem_Click.
            win.SetValue(TextBlock.BackgroundProperty, Brushes.Transparent);
            win.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(NodeWindowItem_Click));
            NodeWindowsList.ItemTemplate = Tpl(win);

            // 节点树：子节点来自 Children，关键字命中的节点加粗
            var nodeText = Bound(nameof(A11yNode.DisplayText));
            // The name gives the DataTrigger's setter a TargetName, so the bold applies to this
            // TextBlock inside the template.
            nodeText.Name = "t";
            // DataType makes the template apply to A11yNode items, and ItemsSource makes each
            // node's Children the next level, repeating down the whole tree.
            var tree = new HierarchicalDataTemplate(typeof(A11yNode)) { ItemsSource = new Binding(nameof(A11yNode.Children)), VisualTree = nodeText };
            // When a node's IsMatch is true, its text turns bold; when IsMatch turns false, the
            // trigger's value is removed and the normal weight returns.
            tree.Triggers.Add(new DataTrigger { Binding = new Binding(nameof(A11yNode.IsMatch)), Value = true, Setters = { new Setter(TextBlock.FontWeightProperty, FontWeights.Bold, "t") } });
            NodeTree.ItemTemplate = tree;
            var treeItem = new Style(typeof(TreeViewItem));
            // Two-way binding writes a user's expand or collapse back to the node's IsExpanded
            // property.
            treeItem.Setters.Add(new Setter(TreeViewItem.IsExpandedProperty, new Binding(nameof(A11yNode.IsExpanded)) { Mode = BindingMode.TwoWay }));
            NodeTree.ItemContainerStyle = treeItem;

            // Each resource shows a row of name, version, size and points, then its intro and lock
            // reason, then a download button that reads its item through DataContext.
            ResourceList.ItemTemplate = Tpl(Fx<StackPanel>(
                Row(Bound(nameof(CastResourceItem.Name)), Bound(nameof(CastResourceItem.Version)), Bound(nameof(CastResourceItem.Size)), Bound(nameof(CastResourceItem.PointsText))),
                Bound(nameof(CastResourceItem.Intro)), Bound(nameof(CastResourceItem.LockReason)),
                Act("下载", DownloadResourceItem_Click)));

            var exchangeBtn = Act("兑换", ExchangeShopItem_Click);
            // The exchange button is disabled whenever the item's Affordable value is false.
            exchangeBtn.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(CastShopItem.Affordable)));
            // "{0:0.##}" shows at most two decimals and drops trailing zeros: 10 shows as "10",
            // 12.5 as "12.5", and 3.456 as "3.46".
            ShopList.ItemTemplate = Tpl(Fx<StackPanel>(
                Row(Bound(nameof(CastShopItem.Name)), Bound(nameof(CastShopItem.PointsCost), "{0:0.##}")),
                Bound(nameof(CastShopItem.Description)), Bound(nameof(CastShopItem.NoExchangeReason)), exchangeBtn));
            // Each exchange record is a single horizontal row of five bound texts.
            ExchangeList.ItemTemplate = Tpl(Row(Bound(nameof(CastExchange.ItemName)), Bound(nameof(CastExchange.StatusText)),
                Bound(nameof(CastExchange.PointsText)), Bound(nameof(CastExchange.CreatedText)), Bound(nameof(CastExchange.DeliverText))));

            // Each log row shows only the entry's Line text.
            LogList.ItemTemplate = Tpl(Bound(nameof(LogEntry.Line)));

            var toast = Fx<Border>(Bound(nameof(ToastItem.Message)));
            toast.SetValue(Border.BackgroundProperty, Brushes.Black);
            // TextElement.Foreground is an inherited property, so setting it on the border turns
            // the toast text inside it white.
            toast.SetValue(TextElement.ForegroundProperty, Brushes.White);
            toast.SetValue(Border.PaddingProperty, new Thickness(12, 6, 12, 6));
            // Each toast's Margin comes from its item's Margin value, so the item itself decides
            // the toast's offset.
            toast.SetBinding(FrameworkElement.MarginProperty, new Binding(nameof(ToastItem.Margin)));
            ToastHost.ItemTemplate = Tpl(toast);
            ToastHost.HorizontalAlignment = HorizontalAlignment.Center;
            ToastHost.VerticalAlignment = VerticalAlignment.Top;
            // The toast layer covers the whole window; disabling hit-testing lets clicks pass
            // through to the controls underneath.
            ToastHost.IsHitTestVisible = false;
        }

        /// <summary>
        /// Wraps a factory tree in a DataTemplate, so each item in a list gets its own copy of that
        /// tree.
        /// </summary>
        private static DataTemplate Tpl(FrameworkElementFactory root) => new DataTemplate { VisualTree = root };

        /// <summary>
        /// Creates a factory for type T and appends the children in argument order, which is also
        /// their display order.
        /// </summary>
        private static FrameworkElementFactory Fx<T>(params FrameworkElementFactory[] children)
        {
            var f = new FrameworkElementFactory(typeof(T));
            foreach (var c in children) f.AppendChild(c);
            return f;
        }

        /// <summary>
        /// A Fx&lt;StackPanel&gt; call with horizontal orientation, used for the one-line parts of
        /// item templates.
        /// </summary>
        private static FrameworkElementFactory Row(params FrameworkElementFactory[] children)
        {
            var f = Fx<StackPanel>(children);
            f.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            return f;
        }

        /// <summary>
        /// Binds the TextBlock's Text to the given path. StringFormat is applied only when format
        /// is not null. The 6-unit right margin spaces out neighbouring texts in a Row.
        /// </summary>
        private static FrameworkElementFactory Bound(string path, string? format = null)
        {
            var f = new FrameworkElementFactory(typeof(TextBlock));
            f.SetBinding(TextBlock.TextProperty, new Binding(path) { StringFormat = format });
            f.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
            return f;
        }

        /// <summary>
        /// Builds a templated button with fixed text and a Click handler. With a tagPath, the
        /// button's Tag is also bound to that member of the item; without one, the handler reads
        /// the item through DataContext.
        /// </summary>
        private static FrameworkElementFactory Act(string text, RoutedEventHandler click, string? tagPath = null)
        {
            var f = new FrameworkElementFactory(typeof(Button));
            f.SetValue(ContentControl.ContentProperty, text);
            f.AddHandler(ButtonBase.ClickEvent, click);
            if (tagPath != null) f.SetBinding(FrameworkElement.TagProperty, new Binding(tagPath));
            return f;
        }

        // ==================== 布局辅助 ====================

        private static Button NewButton(RoutedEventHandler click, object? content = null)
        {
            // Content defaults to null, which gives an empty button. The handler is attached
            // before the button is returned, so every button made here is already wired.
            var button = new Button { Content = content };
            button.Click += click;
            return button;
        }

        private static ToggleButton NewToggle(RoutedEventHandler click)
        {
            var toggle = new ToggleButton();
            toggle.Click += click;
            return toggle;
        }

        /// <summary>
        /// Only Checked is wired, so the handler runs when a radio becomes checked, never when it
        /// becomes unchecked.
        /// </summary>
        private static RadioButton NewRadio(RoutedEventHandler onChecked)
        {
            var radio = new RadioButton();
            radio.Checked += onChecked;
            return radio;
        }

        /// <summary>
        /// Returns the same element with its type intact, so the call can sit inline where the
        /// element is needed, as the filter radios do.
        /// </summary>
        private static T Tagged<T>(T element, object tag) where T : FrameworkElement
        {
            element.Tag = tag;
            return element;
        }

        private static MenuItem NewMenuItem(RoutedEventHandler click)
        {
            var item = new MenuItem();
            item.Click += click;
            return item;
        }

        private static Border NewClickBorder(MouseButtonEventHandler onMouseDown, UIElement? child = null)
        {
            // The transparent background makes the whole border, not only what its child paints,
            // take clicks.
            var border = new Border { Child = child, Background = Brushes.Transparent };
            // The handler runs on the press itself, because a Border has no Click event that waits
            // for release.
            border.MouseLeftButtonDown += onMouseDown;
            return border;
        }

        /// <summary>
        /// Adds the children in order and returns the same panel with its type, for chaining. An
        /// element that already has a parent throws when added, so each element can be placed only
        /// once.
        /// </summary>
        private static T AddChildren<T>(T panel, params UIElement[] children) where T : Panel
        {
            foreach (var child in children)
                panel.Children.Add(child);
            return panel;
        }

        private static StackPanel Stack(Orientation orientation, params UIElement[] children)
        {
            // Builds a StackPanel with the given orientation and adds the children in argument
            // order.
            return AddChildren(new StackPanel { Orientation = orientation }, children);
        }

        /// <summary>
        /// Sets DockPanel.Dock and returns the element. Only a DockPanel parent reads this value.
        /// Children that are not marked dock to the left by default, unless they are the last
        /// child, which fills the remaining space.
        /// </summary>
        private static T Docked<T>(T element, Dock dock) where T : UIElement
        {
            DockPanel.SetDock(element, dock);
            return element;
        }
    }
}
