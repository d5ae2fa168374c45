/*
 * Builds the main window's whole interface in code: the menus, the toolbar, the status bar and a
 * four-column grid holding the sidebar tree, the conversation area, a splitter and the people
 * panel. Each control that other code needs is kept in an internal field. Bindings are given as
 * property paths, so they resolve against whatever DataContext the window gets, normally a
 * MainViewModel. Small static helpers create the menu items, buttons, toggles and sidebar row
 * templates, and add children in the order passed. The rest of the code runs the Channel Tools
 * menu: each entry checks that a channel is selected in BufferTree, then acts on that channel
 * through its network's client or opens an owned window.
 */
using TorreTia.App.Services;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using TorreTia.App.Models;
using TorreTia.App.ViewModels;
using TorreTia.Core;
using Ellipse = System.Windows.Shapes.Ellipse;

namespace TorreTia.App.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// These fields are assigned in InitializeComponent rather than by XAML. The null! only
        /// silences nullable warnings, so none of them may be read before that call.
        /// </summary>
        internal MenuItem ThemeMossItem = null!;
        /// <summary>
        /// Every theme item except Custom shares ThemeMenuItem_Click, so that handler can only tell
        /// them apart by the sender.
        /// </summary>
        internal MenuItem ThemeDarkItem = null!;
        internal MenuItem ThemeLightItem = null!;
        internal MenuItem ThemeMidnightItem = null!;
        internal MenuItem ThemeTerminalItem = null!;
        internal MenuItem ThemeIrssiItem = null!;
        internal MenuItem ThemeOceanItem = null!;
        internal MenuItem ThemeAquaItem = null!;
        internal MenuItem ThemeMinecraftItem = null!;
        internal MenuItem ThemeAnimeItem = null!;
        internal MenuItem ThemeDarkSadItem = null!;
        internal MenuItem ThemePigeonItem = null!;
        internal MenuItem ThemeLinuxItem = null!;
        internal MenuItem ThemeCustomItem = null!;
        /// <summary>
        /// The Server menu shows two items labelled Away: this toggle item, which shares
        /// AwayToggle_Click with the toolbar button, and the status-profile item below it, which
        /// goes to StatusProfile_Click.
        /// </summary>
        internal MenuItem AwayToggleMenuItem = null!;
        /// <summary>
        /// All five status items share StatusProfile_Click and sit in the Status submenu in the
        /// order they are declared.
        /// </summary>
        internal MenuItem StatusAvailableMenuItem = null!;
        internal MenuItem StatusWorkingMenuItem = null!;
        internal MenuItem StatusGamingMenuItem = null!;
        internal MenuItem StatusAwayMenuItem = null!;
        internal MenuItem StatusDndMenuItem = null!;
        internal Button ConversationBackButton = null!;
        internal Button ConversationForwardButton = null!;
        /// <summary>
        /// The content is a horizontal panel with the "Away" text and then the indicator dot. A
        /// left click goes to AwayToggle_Click and a preview right-button press goes to
        /// AwayToggle_RightClick.
        /// </summary>
        internal Button AwayToggleButton = null!;
        internal Ellipse AwayActiveIndicator = null!;
        /// <summary>
        /// These are the last two toolbar children, so they wrap after all the fixed buttons.
        /// </summary>
        internal Border TopUtilityShortcutSeparator = null!;
        internal WrapPanel TopUtilityShortcutPanel = null!;
        /// <summary>
        /// Each status widget is a Border around its TextBlock. Only the connection, unread, muted
        /// and reminder widgets handle a left-button release; latency, TLS, profile and now-playing
        /// have no handler.
        /// </summary>
        internal Border StatusConnectionWidget = null!;
        internal TextBlock StatusConnectionText = null!;
        internal Border StatusLatencyWidget = null!;
        internal TextBlock StatusLatencyText = null!;
        internal Border StatusTlsWidget = null!;
        internal TextBlock StatusTlsText = null!;
        internal Border StatusProfileWidget = null!;
        internal TextBlock StatusProfileText = null!;
        internal Border StatusUnreadWidget = null!;
        internal TextBlock StatusUnreadText = null!;
        internal Border StatusMutedWidget = null!;
        internal TextBlock StatusMutedText = null!;
        internal Border StatusReminderWidget = null!;
        internal TextBlock StatusReminderText = null!;
        internal Border StatusNowPlayingWidget = null!;
        internal TextBlock StatusNowPlayingText = null!;
        /// <summary>
        /// This is the last child of a horizontal StackPanel, which gives it only its own width
        /// rather than the rest of the bar.
        /// </summary>
        internal TextBlock StatusMessage = null!;
        /// <summary>
        /// These are grid columns 2 and 3, which hold the splitter and the people panel. Both start
        /// with the WPF default star width, so until something changes them all four columns split
        /// the width equally.
        /// </summary>
        internal ColumnDefinition PeopleGapColumn = null!;
        internal ColumnDefinition NickListColumn = null!;
        /// <summary>
        /// The text updates SidebarSearchText on every keystroke, and that property feeds the
        /// visibility multi-binding of every tree item.
        /// </summary>
        internal TextBox SidebarConversationSearchBox = null!;
        /// <summary>
        /// The tree's root items come from NetworkGroups, and each level's row is chosen by the
        /// type-keyed templates in the tree's own resources.
        /// </summary>
        internal TreeView BufferTree = null!;
        internal TextBlock UserLocalTimeHeaderText = null!;
        internal Border TopicBar = null!;
        internal TextBlock TopicTextDisplay = null!;
        internal Button ScreenshotButton = null!;
        internal Button TranslateSendButton = null!;
        internal Button VoiceButton = null!;
        internal Button QuickSnippetsButton = null!;
        internal Button ColorPickerButton = null!;
        internal Button SymbolPickerButton = null!;
        internal Button ComposerIdentityBadge = null!;
        internal TextBlock ComposerIdentityText = null!;
        /// <summary>
        /// The context menu holds four items with empty headers, and all four share one click
        /// handler.
        /// </summary>
        internal RichTextBox InputBox = null!;
        /// <summary>
        /// The message area is a Grid with no row or column definitions, so its seven children
        /// share one cell. Later children draw over earlier ones, which puts this overlay at the
        /// bottom and SearchBar on top.
        /// </summary>
        internal Border NotifyWatchDashboardOverlay = null!;
        internal Button NotifyWatchedUsersButton = null!;
        internal Button NotifyActivityLogButton = null!;
        internal ContentControl NotifyWatchDashboardContent = null!;
        internal Button NotifyBackToWatchButton = null!;
        internal RichTextBox MessageDisplay = null!;
        /// <summary>
        /// This is the only block in MessageDisplay's FlowDocument.
        /// </summary>
        internal Paragraph MessageParagraph = null!;
        internal Button EarlierSessionMessagesButton = null!;
        internal Border OlderLoggedMessagesPanel = null!;
        internal Button OlderLoggedMessagesButton = null!;
        internal Button DismissOlderLoggedMessagesButton = null!;
        internal Button NewMessagesButton = null!;
        internal Border ThreadPanel = null!;
        internal TextBlock ThreadTitleText = null!;
        internal TextBlock ThreadRootText = null!;
        internal TextBlock ThreadCountText = null!;
        internal ListBox ThreadRepliesList = null!;
        internal Border SearchBar = null!;
        internal TextBox SearchBox = null!;
        internal TextBlock SearchStatusText = null!;
        internal GridSplitter PeopleSplitter = null!;
        internal Border PeoplePanel = null!;
        internal TextBox PeopleSearchBox = null!;
        /// <summary>
        /// Items are built from PeopleFilters with the tag in Tag. Index 0, "All", is selected
        /// before SelectionChanged is attached, so that first selection never reaches the handler.
        /// </summary>
        internal ComboBox PeopleFilterBox = null!;
        internal TextBlock PeopleFilterCount = null!;
        /// <summary>
        /// Only the exact setting "Status" selects index 1; any other value, null included, gives
        /// 0. This too is set before the handler is attached.
        /// </summary>
        internal ComboBox PeopleGroupBox = null!;
        internal Border DesktopActivityPanel = null!;
        internal Thumb DesktopActivityResizeGrip = null!;
        internal Button DesktopActivityToggle = null!;
        /// <summary>
        /// No items are added to this combo box in this method.
        /// </summary>
        internal ComboBox DesktopActivityRange = null!;
        internal ScrollViewer DesktopActivityContent = null!;
        internal TextBlock DesktopActivityMessages = null!;
        internal TextBlock DesktopActivityHistory = null!;
        internal TextBlock DesktopActivitySenders = null!;
        internal TextBlock DesktopActivityEvents = null!;
        internal TextBlock DesktopActivityLastMessage = null!;
        internal StackPanel DesktopActivityTopTalkers = null!;
        internal Grid DesktopActivityChart = null!;
        internal ListBox NickList = null!;
        /// <summary>
        /// The panel is docked at the bottom of the people area and added before NickList, so the
        /// list fills what space is left.
        /// </summary>
        internal Border PmUserInfoPanel = null!;
        internal TextBlock PmNickText = null!;
        internal TextBlock PmWhoisStatusText = null!;
        internal TextBlock PmIdentityText = null!;
        internal TextBlock PmStatusText = null!;
        internal TextBlock PmChannelsText = null!;
        internal TextBlock PmLocalTimeText = null!;
        /// <summary>
        /// No languages are added here.
        /// </summary>
        internal ComboBox PmTranslationLanguageCombo = null!;
        internal TextBlock PmTranslationStatusText = null!;
        internal TextBlock PmNoteText = null!;

        /// <summary>
        /// Builds the whole visual tree in code. DockPanel fills the remaining space with its last
        /// child, so each docked part must be added before the element meant to fill. The theme
        /// fields must also be set before ThemeMenuItems is enumerated, or it yields nulls.
        /// </summary>
        public void InitializeComponent()
        {
            // The window's own resources: the text box menu and the menu item style that
            // the constructor looks up.
            var textContextMenu = new ContextMenu();
            textContextMenu.Items.Add(new MenuItem { Command = ApplicationCommands.Cut });
            textContextMenu.Items.Add(new MenuItem { Command = ApplicationCommands.Copy });
            textContextMenu.Items.Add(new MenuItem { Command = ApplicationCommands.Paste });
            Resources["TextContextMenu"] = textContextMenu;
            Resources["ContextMenuItem"] = new Style(typeof(MenuItem));

            PreviewKeyDown += MainWindow_PreviewKeyDown;

            var fileMenu = new MenuItem { Header = "_File" };
            AddLayoutItems(fileMenu,
                LayoutMenuItem("New Network", NewNetwork_Click),
                LayoutMenuItem("Account", Account_Click),
                LayoutMenuItem("Options", Options_Click),
                LayoutMenuItem("Exit", Exit_Click));

            ThemeMossItem = LayoutMenuItem("Moss", ThemeMenuItem_Click);
            ThemeDarkItem = LayoutMenuItem("Dark", ThemeMenuItem_Click);
            ThemeLightItem = LayoutMenuItem("Light", ThemeMenuItem_Click);
            ThemeMidnightItem = LayoutMenuItem("Midnight", ThemeMenuItem_Click);
            ThemeTerminalItem = LayoutMenuItem("Terminal", ThemeMenuItem_Click);
            ThemeIrssiItem = LayoutMenuItem("Irssi", ThemeMenuItem_Click);
            ThemeOceanItem = LayoutMenuItem("Ocean", ThemeMenuItem_Click);
            ThemeAquaItem = LayoutMenuItem("Aqua", ThemeMenuItem_Click);
            ThemeMinecraftItem = LayoutMenuItem("Minecraft", ThemeMenuItem_Click);
            ThemeAnimeItem = LayoutMenuItem("Anime", ThemeMenuItem_Click);
            ThemeDarkSadItem = LayoutMenuItem("Dark Sad", ThemeMenuItem_Click);
            ThemePigeonItem = LayoutMenuItem("Pigeon", ThemeMenuItem_Click);
            ThemeLinuxItem = LayoutMenuItem("Linux", ThemeMenuItem_Click);
            ThemeCustomItem = LayoutMenuItem("Custom");

            var themeMenu = new MenuItem { Header = "Theme" };
            foreach (var item in ThemeMenuItems())
                themeMenu.Items.Add(item);
            AddLayoutItems(themeMenu,
                ThemeCustomItem,
                LayoutMenuItem("Theme Builder", ThemeBuilder_Click));

            var viewMenu = new MenuItem { Header = "_View" };
            AddLayoutItems(viewMenu,
                LayoutMenuItem("Workspaces", Workspaces_Click),
                themeMenu,
                LayoutMenuItem("Clear Buffer", ClearBuffer_Click));

            AwayToggleMenuItem = LayoutMenuItem("Away", AwayToggle_Click);
            StatusAvailableMenuItem = LayoutMenuItem("Available", StatusProfile_Click);
            StatusWorkingMenuItem = LayoutMenuItem("Working", StatusProfile_Click);
            StatusGamingMenuItem = LayoutMenuItem("Gaming", StatusProfile_Click);
            StatusAwayMenuItem = LayoutMenuItem("Away", StatusProfile_Click);
            StatusDndMenuItem = LayoutMenuItem("Do Not Disturb", StatusProfile_Click);

            var statusMenu = new MenuItem { Header = "Status" };
            AddLayoutItems(statusMenu,
                StatusAvailableMenuItem,
                StatusWorkingMenuItem,
                StatusGamingMenuItem,
                StatusAwayMenuItem,
                StatusDndMenuItem);

            var serverMenu = new MenuItem { Header = "_Server" };
            serverMenu.SubmenuOpened += ServerMenu_SubmenuOpened;
            AddLayoutItems(serverMenu,
                LayoutMenuItem("Connect", ConnectActive_Click),
                LayoutMenuItem("Disconnect", DisconnectActive_Click),
                AwayToggleMenuItem,
                statusMenu,
                LayoutMenuItem("Edit Network", EditActiveNetwork_Click),
                LayoutMenuItem("User Lists", UserLists_Click));

            var goMenu = new MenuItem { Header = "_Go" };
            AddLayoutItems(goMenu,
                LayoutMenuItem("Command Palette", CommandPalette_Click),
                LayoutMenuItem("Quick Switcher", QuickSwitcher_Click),
                LayoutMenuItem("Recent Conversations", RecentConversations_Click),
                LayoutMenuItem("Back", ConversationBack_Click),
                LayoutMenuItem("Forward", ConversationForward_Click),
                LayoutMenuItem("Next Unread", NextUnread_Click),
                LayoutMenuItem("Next Mention", NextMention_Click),
                LayoutMenuItem("Mark Read", MarkCurrentRead_Click),
                LayoutMenuItem("Mark All Read", MarkAllRead_Click));

            var toolsMenu = new MenuItem { Header = "_Tools" };
            AddLayoutItems(toolsMenu,
                LayoutMenuItem("Web Companion", WebCompanionManager_Click),
                LayoutMenuItem("Connection Health", ConnectionHealth_Click),
                LayoutMenuItem("Network Dashboard", GlobalNetworkDashboard_Click),
                LayoutMenuItem("Connection Diagnostics", ConnectionDiagnostics_Click),
                LayoutMenuItem("Raw IRC Viewer", RawIrcViewer_Click),
                LayoutMenuItem("Operator Action History", OperatorActionHistory_Click),
                LayoutMenuItem("IRC Operator Tools", IrcOperatorTools_Click),
                LayoutMenuItem("UI Responsiveness", UiResponsiveness_Click),
                LayoutMenuItem("Mentions Inbox", MentionsInbox_Click),
                LayoutMenuItem("Conversation Dashboard", GlobalConversationDashboard_Click),
                LayoutMenuItem("Message Search", MessageSearch_Click),
                LayoutMenuItem("Search Conversation", SearchCurrentConversation_Click),
                LayoutMenuItem("Contacts", UserContacts_Click),
                LayoutMenuItem("Open User Card", OpenUserCardByNickname_Click),
                LayoutMenuItem("Add Nick Watch", AddNickWatchByNickname_Click),
                LayoutMenuItem("Nick Watch Dashboard", NickWatchDashboard_Click),
                LayoutMenuItem("Log Viewer", LogViewer_Click),
                LayoutMenuItem("Bookmarks", ConversationBookmarks_Click),
                LayoutMenuItem("Moderation History", ModerationHistory_Click),
                LayoutMenuItem("Quick Snippets", QuickSnippets_Click),
                LayoutMenuItem("Smart Highlight Rules", SmartHighlightRules_Click),
                LayoutMenuItem("Protections", Protections_Click),
                LayoutMenuItem("Plugin Manager", PluginManager_Click),
                LayoutMenuItem("Script Manager", ScriptManager_Click),
                LayoutMenuItem("Custom Popups", CustomPopups_Click),
                LayoutMenuItem("Script Editor", ScriptEditor_Click),
                LayoutMenuItem("Scheduled Commands", ScheduledCommands_Click),
                LayoutMenuItem("Privacy Dashboard", PrivacyDashboard_Click),
                LayoutMenuItem("Local Data", LocalData_Click),
                LayoutMenuItem("DCC Security Centre", DccSecurityCentre_Click),
                LayoutMenuItem("VirusTotal Check", VirusTotalCheck_Click),
                LayoutMenuItem("Dashboard", Dashboard_Click));

            var helpMenu = new MenuItem { Header = "_Help" };
            AddLayoutItems(helpMenu,
                LayoutMenuItem("Help Topics", HelpTopics_Click),
                LayoutMenuItem("Report Feedback", ReportFeedback_Click),
                LayoutMenuItem("Create Support Bundle", CreateSupportBundle_Click),
                LayoutMenuItem("About", About_Click));

            var mainMenu = new Menu();
            mainMenu.Items.Add(fileMenu);
            mainMenu.Items.Add(viewMenu);
            mainMenu.Items.Add(serverMenu);
            mainMenu.Items.Add(goMenu);
            mainMenu.Items.Add(toolsMenu);
            mainMenu.Items.Add(helpMenu);

            ConversationBackButton = LayoutButton("Back", ConversationBack_Click);
            ConversationForwardButton = LayoutButton("Forward", ConversationForward_Click);
            AwayActiveIndicator = new Ellipse { Width = 8, Height = 8 };
            var awayContent = new StackPanel { Orientation = Orientation.Horizontal };
            awayContent.Children.Add(new TextBlock { Text = "Away" });
            awayContent.Children.Add(AwayActiveIndicator);
            AwayToggleButton = new Button { Content = awayContent };
            AwayToggleButton.Click += AwayToggle_Click;
            AwayToggleButton.PreviewMouseRightButtonDown += AwayToggle_RightClick;
            TopUtilityShortcutSeparator = new Border();
            TopUtilityShortcutPanel = new WrapPanel();

            var toolbar = new WrapPanel();
            AddLayoutChildren(toolbar,
                LayoutButton("New Network", NewNetwork_Click),
                LayoutButton("Connect", ConnectActive_Click),
                LayoutButton("Disconnect", DisconnectActive_Click),
                ConversationBackButton,
                ConversationForwardButton,
                AwayToggleButton,
                LayoutButton("Protections", Protections_Click),
                LayoutButton("Protect", ToolbarProtect_Click),
                LayoutButton("Options", Options_Click),
                LayoutButton("User Lists", UserLists_Click),
                LayoutButton("Contacts", UserContacts_Click),
                LayoutButton("Mentions", MentionsInbox_Click),
                LayoutButton("Dashboard", Dashboard_Click),
                LayoutButton("Help", HelpTopics_Click),
                TopUtilityShortcutSeparator,
                TopUtilityShortcutPanel);

            StatusConnectionText = new TextBlock();
            StatusConnectionWidget = new Border { Child = StatusConnectionText };
            StatusConnectionWidget.MouseLeftButtonUp += StatusConnectionWidget_Click;
            StatusLatencyText = new TextBlock();
            StatusLatencyWidget = new Border { Child = StatusLatencyText };
            StatusTlsText = new TextBlock();
            StatusTlsWidget = new Border { Child = StatusTlsText };
            StatusProfileText = new TextBlock();
            StatusProfileWidget = new Border { Child = StatusProfileText };
            StatusUnreadText = new TextBlock();
            StatusUnreadWidget = new Border { Child = StatusUnreadText };
            StatusUnreadWidget.MouseLeftButtonUp += StatusUnreadWidget_Click;
            StatusMutedText = new TextBlock();
            StatusMutedWidget = new Border { Child = StatusMutedText };
            StatusMutedWidget.MouseLeftButtonUp += StatusMutedWidget_Click;
            StatusReminderText = new TextBlock();
            StatusReminderWidget = new Border { Child = StatusReminderText };
            StatusReminderWidget.MouseLeftButtonUp += StatusReminderWidget_Click;
            StatusNowPlayingText = new TextBlock();
            StatusNowPlayingWidget = new Border { Child = StatusNowPlayingText };

            StatusMessage = new TextBlock();
            var statusBar = new StackPanel { Orientation = Orientation.Horizontal };
            AddLayoutChildren(statusBar,
                StatusConnectionWidget,
                StatusLatencyWidget,
                StatusTlsWidget,
                StatusProfileWidget,
                StatusUnreadWidget,
                StatusMutedWidget,
                StatusReminderWidget,
                StatusNowPlayingWidget,
                StatusMessage);

            var activeOnlyToggle = LayoutToggle("Active", nameof(MainViewModel.SidebarActiveOnly));
            var resetMenu = new ContextMenu();
            resetMenu.Items.Add(LayoutMenuItem("Reset Current Network", ResetActiveCurrentNetwork_Click));
            resetMenu.Items.Add(LayoutMenuItem("Reset All Networks", ResetActiveAllNetworks_Click));
            activeOnlyToggle.ContextMenu = resetMenu;

            SidebarConversationSearchBox = new TextBox();
            SidebarConversationSearchBox.SetBinding(TextBox.TextProperty, new Binding(nameof(MainViewModel.SidebarSearchText)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            SidebarConversationSearchBox.PreviewKeyDown += SidebarConversationSearchBox_PreviewKeyDown;

            BufferTree = new TreeView { AllowDrop = true };
            BufferTree.SelectedItemChanged += BufferTree_SelectedItemChanged;
            BufferTree.PreviewMouseRightButtonDown += BufferTree_PreviewMouseRightButtonDown;
            BufferTree.PreviewMouseLeftButtonDown += BufferTree_PreviewMouseLeftButtonDown;
            BufferTree.PreviewMouseMove += BufferTree_PreviewMouseMove;
            BufferTree.DragOver += BufferTree_DragOver;
            BufferTree.Drop += BufferTree_Drop;
            BufferTree.MouseDoubleClick += BufferTree_MouseDoubleClick;
            // Groups hold networks, networks their sidebar items (other buffers, then the Channels
            // and Private Messages sections) and sections their conversations. Each level picks its
            // template by type. Each tree item takes its expanded state from its view model and
            // gives it back when the user changes it.
            foreach (DataTemplate template in new DataTemplate[]
            {
                new HierarchicalDataTemplate(typeof(NetworkGroupViewModel))
                {
                    ItemsSource = new Binding(nameof(NetworkGroupViewModel.Networks)),
                    VisualTree = SidebarRow(nameof(NetworkGroupViewModel.Name), nameof(NetworkGroupViewModel.HasUnread), nameof(NetworkGroupViewModel.HasMentions))
                },
                new HierarchicalDataTemplate(typeof(NetworkViewModel))
                {
                    ItemsSource = new Binding(nameof(NetworkViewModel.SidebarItems)),
                    VisualTree = SidebarRow(nameof(NetworkViewModel.DisplayLabel), nameof(NetworkViewModel.HasUnread), nameof(NetworkViewModel.HasMentions))
                },
                new HierarchicalDataTemplate(typeof(SidebarSectionViewModel))
                {
                    ItemsSource = new Binding(nameof(SidebarSectionViewModel.Buffers)),
                    VisualTree = SidebarRow(nameof(SidebarSectionViewModel.Title), nameof(SidebarSectionViewModel.HasUnread), nameof(SidebarSectionViewModel.HasMentions))
                },
                new DataTemplate(typeof(BufferViewModel)) { VisualTree = SidebarRow(nameof(BufferViewModel.Name), nameof(BufferViewModel.HasUnread), nameof(BufferViewModel.IsMentioned)) }
            })
                BufferTree.Resources.Add(template.DataTemplateKey, template);
            var treeItemStyle = new Style(typeof(TreeViewItem));
            // Each item is shown or hidden by the search text and the Unread Only, @ Only and
            // Active filters on the window's view model, by the item's own unread, mention,
            // selected and session-activity state, by the top utility strip setting and by the
            // item's pin, in the order SidebarTreeVisibilityConverter reads them.
            var treeItemVisibility = new MultiBinding { Converter = new SidebarTreeVisibilityConverter() };
            treeItemVisibility.Bindings.Add(new Binding());
            foreach (var path in new[] { nameof(MainViewModel.SidebarSearchText), nameof(MainViewModel.SidebarUnreadOnly), nameof(MainViewModel.SidebarMentionsOnly), nameof(MainViewModel.SidebarActiveOnly) })
                treeItemVisibility.Bindings.Add(new Binding("DataContext." + path) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(TreeView), 1) });
            foreach (var path in new[] { nameof(BufferViewModel.HasUnread), nameof(BufferViewModel.IsMentioned), nameof(BufferViewModel.IsActive), nameof(BufferViewModel.HasSessionActivity) })
                treeItemVisibility.Bindings.Add(new Binding(path));
            treeItemVisibility.Bindings.Add(new Binding(nameof(AppSettings.ShowTopUtilityBufferShortcuts)) { Source = AppSettings.Instance });
            treeItemVisibility.Bindings.Add(new Binding(nameof(BufferViewModel.IsPinned)));
            treeItemStyle.Setters.Add(new Setter(VisibilityProperty, treeItemVisibility));
            treeItemStyle.Setters.Add(new EventSetter(LoadedEvent, new RoutedEventHandler(BufferTreeItem_Loaded)));
            treeItemStyle.Setters.Add(new EventSetter(TreeViewItem.ExpandedEvent, new RoutedEventHandler(BufferTreeItem_Expanded)));
            treeItemStyle.Setters.Add(new EventSetter(TreeViewItem.CollapsedEvent, new RoutedEventHandler(BufferTreeItem_Collapsed)));
            BufferTree.ItemContainerStyle = treeItemStyle;
            BufferTree.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(MainViewModel.NetworkGroups)));

            var sidebar = new DockPanel();
            var sidebarHeader = new WrapPanel();
            AddLayoutChildren(sidebarHeader,
                LayoutButton("New Network", NewNetwork_Click),
                LayoutButton("Next Unread", NextUnread_Click),
                LayoutButton("Next Mention", NextMention_Click),
                LayoutButton("Mark All Read", MarkAllRead_Click),
                LayoutButton("Close Private Messages", ClosePrivateMessages_Click),
                LayoutToggle("Unread Only", nameof(MainViewModel.SidebarUnreadOnly)),
                LayoutToggle("@ Only", nameof(MainViewModel.SidebarMentionsOnly)),
                activeOnlyToggle,
                LayoutButton("Clear Focus", ClearSidebarFocus_Click),
                SidebarConversationSearchBox,
                LayoutButton("Clear", SidebarConversationSearchClear_Click));
            DockPanel.SetDock(sidebarHeader, Dock.Top);
            sidebar.Children.Add(sidebarHeader);
            sidebar.Children.Add(BufferTree);

            UserLocalTimeHeaderText = new TextBlock();
            TopicTextDisplay = new TextBlock();
            TopicBar = new Border { Child = TopicTextDisplay };
            TopicBar.MouseLeftButtonDown += TopicBar_MouseLeftButtonDown;

            var conversationHeader = new WrapPanel();
            AddLayoutChildren(conversationHeader,
                LayoutButton("Reconnect", ReconnectBanner_Click),
                LayoutButton("Rejoin", RejoinChannelBanner_Click),
                LayoutButton("Channel Tools", ChannelQuickActions_Click),
                LayoutButton("Channel Info", ChannelInfo_Click),
                UserLocalTimeHeaderText,
                TopicBar,
                LayoutButton("Dashboard", Dashboard_Click),
                LayoutButton("Members", ChannelShortcutDashboard_Click),
                LayoutButton("Info", ChannelShortcutInfo_Click),
                LayoutButton("Protection", ChannelShortcutProtection_Click),
                LayoutButton("Timeline", ChannelShortcutTimeline_Click),
                LayoutButton("Conversation", ChannelShortcutWhois_Click),
                LayoutButton("Awards", ChannelShortcutRejoin_Click));

            ScreenshotButton = LayoutButton("Screenshot", Screenshot_Click);
            TranslateSendButton = LayoutButton("Translate", TranslateSend_Click);
            VoiceButton = LayoutButton("Voice", VoiceButton_Click);
            QuickSnippetsButton = LayoutButton("Snippets", QuickSnippets_Click);
            ColorPickerButton = LayoutButton("Colour", ColorPickerButton_Click);
            SymbolPickerButton = LayoutButton("Symbols", SymbolPickerButton_Click);
            ComposerIdentityText = new TextBlock();
            ComposerIdentityBadge = new Button { Content = ComposerIdentityText };
            ComposerIdentityBadge.Click += ComposerIdentityBadge_Click;

            InputBox = new RichTextBox();
            InputBox.Loaded += ComposerInput_Loaded;
            InputBox.PreviewKeyDown += InputBox_PreviewKeyDown;
            InputBox.TextChanged += InputBox_TextChanged;
            InputBox.AddHandler(DataObject.PastingEvent, new DataObjectPastingEventHandler(InputBox_Pasting));
            var translateMenu = new ContextMenu();
            for (var i = 0; i < 4; i++)
                translateMenu.Items.Add(LayoutMenuItem(string.Empty, OnGenZTranslateDraftClick));
            InputBox.ContextMenu = translateMenu;

            var composer = new DockPanel();
            var composerButtons = new StackPanel { Orientation = Orientation.Horizontal };
            AddLayoutChildren(composerButtons,
                ScreenshotButton,
                TranslateSendButton,
                VoiceButton,
                QuickSnippetsButton,
                ColorPickerButton,
                SymbolPickerButton,
                ComposerIdentityBadge);
            DockPanel.SetDock(composerButtons, Dock.Right);
            composer.Children.Add(composerButtons);
            composer.Children.Add(InputBox);

            NotifyWatchedUsersButton = LayoutButton("Watched Users", NotifyWatchedUsers_Click);
            NotifyActivityLogButton = LayoutButton("Activity Log", NotifyActivityLog_Click);
            NotifyWatchDashboardContent = new ContentControl();
            NotifyBackToWatchButton = LayoutButton("Back", NotifyWatchedUsers_Click);
            var notifyContent = new StackPanel();
            AddLayoutChildren(notifyContent,
                NotifyWatchedUsersButton,
                NotifyActivityLogButton,
                NotifyWatchDashboardContent,
                NotifyBackToWatchButton);
            NotifyWatchDashboardOverlay = new Border { Child = notifyContent };

            MessageParagraph = new Paragraph();
            MessageDisplay = new RichTextBox { Document = new FlowDocument(MessageParagraph) };
            MessageDisplay.PreviewMouseLeftButtonDown += MessageDisplay_SelectionPreviewMouseLeftButtonDown;
            MessageDisplay.PreviewMouseMove += MessageDisplay_PreviewMouseMove;
            MessageDisplay.PreviewMouseLeftButtonUp += MessageDisplay_PreviewMouseLeftButtonUp;
            MessageDisplay.PreviewMouseWheel += MessageDisplay_PreviewMouseWheel;
            MessageDisplay.PreviewMouseRightButtonDown += MessageDisplay_PreviewMouseRightButtonDown;

            EarlierSessionMessagesButton = LayoutButton("Earlier Messages", EarlierSessionMessagesButton_Click);
            OlderLoggedMessagesButton = LayoutButton("Older Logged Messages", OlderLoggedMessagesButton_Click);
            DismissOlderLoggedMessagesButton = LayoutButton("Dismiss", DismissOlderLoggedMessagesButton_Click);
            var olderLoggedContent = new StackPanel { Orientation = Orientation.Horizontal };
            AddLayoutChildren(olderLoggedContent, OlderLoggedMessagesButton, DismissOlderLoggedMessagesButton);
            OlderLoggedMessagesPanel = new Border { Child = olderLoggedContent };
            NewMessagesButton = LayoutButton("New Messages", NewMessagesButton_Click);

            ThreadTitleText = new TextBlock();
            ThreadRootText = new TextBlock();
            ThreadCountText = new TextBlock();
            ThreadRepliesList = new ListBox();
            var threadContent = new StackPanel();
            AddLayoutChildren(threadContent,
                LayoutButton("Close", CloseThread_Click),
                ThreadTitleText,
                ThreadRootText,
                ThreadCountText,
                ThreadRepliesList);
            ThreadPanel = new Border { Child = threadContent };

            SearchBox = new TextBox();
            SearchBox.KeyDown += SearchBox_KeyDown;
            SearchStatusText = new TextBlock();
            var searchContent = new StackPanel { Orientation = Orientation.Horizontal };
            AddLayoutChildren(searchContent,
                SearchBox,
                SearchStatusText,
                LayoutButton("Previous", SearchPrevious_Click),
                LayoutButton("Next", SearchNext_Click),
                LayoutButton("Close", SearchClose_Click));
            SearchBar = new Border { Child = searchContent };

            var messageArea = new Grid();
            AddLayoutChildren(messageArea,
                NotifyWatchDashboardOverlay,
                MessageDisplay,
                EarlierSessionMessagesButton,
                OlderLoggedMessagesPanel,
                NewMessagesButton,
                ThreadPanel,
                SearchBar);

            var conversation = new DockPanel();
            DockPanel.SetDock(conversationHeader, Dock.Top);
            conversation.Children.Add(conversationHeader);
            DockPanel.SetDock(composer, Dock.Bottom);
            conversation.Children.Add(composer);
            conversation.Children.Add(messageArea);

            PeopleSplitter = new GridSplitter();
            PeopleSplitter.DragCompleted += NickListSplitter_DragCompleted;

            PeopleSearchBox = new TextBox();
            PeopleSearchBox.TextChanged += PeopleSearchBox_TextChanged;
            PeopleFilterBox = new ComboBox();
            foreach (var (tag, label) in PeopleFilters)
                PeopleFilterBox.Items.Add(new ComboBoxItem { Tag = tag, Content = label });
            PeopleFilterBox.SelectedIndex = 0;
            PeopleFilterBox.SelectionChanged += PeopleFilterBox_SelectionChanged;
            PeopleFilterCount = new TextBlock();
            PeopleGroupBox = new ComboBox();
            PeopleGroupBox.Items.Add(new ComboBoxItem { Tag = "None", Content = "No grouping" });
            PeopleGroupBox.Items.Add(new ComboBoxItem { Tag = "Status", Content = "Group by status" });
            PeopleGroupBox.SelectedIndex = AppSettings.Instance.NickListGrouping == "Status" ? 1 : 0;
            PeopleGroupBox.SelectionChanged += PeopleGroupBox_SelectionChanged;

            DesktopActivityResizeGrip = new Thumb();
            DesktopActivityResizeGrip.DragDelta += DesktopActivityResizeGrip_DragDelta;
            DesktopActivityToggle = LayoutButton("Activity", DesktopActivityToggle_Click);
            DesktopActivityRange = new ComboBox();
            DesktopActivityRange.SelectionChanged += DesktopActivityRange_SelectionChanged;
            DesktopActivityMessages = new TextBlock();
            DesktopActivityHistory = new TextBlock();
            DesktopActivitySenders = new TextBlock();
            DesktopActivityEvents = new TextBlock();
            DesktopActivityLastMessage = new TextBlock();
            DesktopActivityTopTalkers = new StackPanel();
            DesktopActivityChart = new Grid();
            var activityDetails = new StackPanel();
            AddLayoutChildren(activityDetails,
                DesktopActivityMessages,
                DesktopActivityHistory,
                DesktopActivitySenders,
                DesktopActivityEvents,
                DesktopActivityLastMessage,
                DesktopActivityTopTalkers,
                DesktopActivityChart);
            DesktopActivityContent = new ScrollViewer { Content = activityDetails };
            var activityContent = new StackPanel();
            AddLayoutChildren(activityContent,
                DesktopActivityResizeGrip,
                DesktopActivityToggle,
                DesktopActivityRange,
                DesktopActivityContent);
            DesktopActivityPanel = new Border { Child = activityContent };

            // The people list is the active buffer's users, each shown as rank prefix and nick;
            // grouped by status, each group is headed by its name.
            var nickText = new FrameworkElementFactory(typeof(TextBlock));
            var nickBinding = new MultiBinding { StringFormat = "{0}{1}" };
            nickBinding.Bindings.Add(new Binding(nameof(NickEntry.Rank)));
            nickBinding.Bindings.Add(new Binding(nameof(NickEntry.Nick)));
            nickText.SetBinding(TextBlock.TextProperty, nickBinding);
            var groupHeader = new FrameworkElementFactory(typeof(TextBlock));
            groupHeader.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            NickList = new ListBox { ItemTemplate = new DataTemplate { VisualTree = nickText } };
            NickList.GroupStyle.Add(new GroupStyle { HeaderTemplate = new DataTemplate { VisualTree = groupHeader } });
            NickList.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(MainViewModel.ActiveBuffer) + "." + nameof(BufferViewModel.Users)));
            NickList.PreviewKeyDown += NickList_PreviewKeyDown;
            NickList.PreviewMouseRightButtonDown += NickList_PreviewMouseRightButtonDown;

            PmNickText = new TextBlock();
            PmWhoisStatusText = new TextBlock();
            PmIdentityText = new TextBlock();
            PmStatusText = new TextBlock();
            PmChannelsText = new TextBlock();
            PmLocalTimeText = new TextBlock();
            PmTranslationLanguageCombo = new ComboBox();
            PmTranslationLanguageCombo.SelectionChanged += PmTranslationLanguageCombo_SelectionChanged;
            PmTranslationStatusText = new TextBlock();
            PmNoteText = new TextBlock();
            var pmContent = new StackPanel();
            AddLayoutChildren(pmContent,
                PmNickText,
                PmWhoisStatusText,
                LayoutButton("Refresh", PmRefreshWhois_Click),
                LayoutButton("Whois Card", PmWhoisCard_Click),
                LayoutButton("Edit Note", PmEditNote_Click),
                PmIdentityText,
                PmStatusText,
                PmChannelsText,
                PmLocalTimeText,
                PmTranslationLanguageCombo,
                PmTranslationStatusText,
                PmNoteText);
            PmUserInfoPanel = new Border { Child = pmContent };

            var peopleContent = new DockPanel();
            var peopleHeader = new StackPanel();
            AddLayoutChildren(peopleHeader,
                PeopleSearchBox,
                LayoutButton("Clear", PeopleSearchClear_Click),
                PeopleFilterBox,
                PeopleFilterCount,
                PeopleGroupBox,
                DesktopActivityPanel);
            DockPanel.SetDock(peopleHeader, Dock.Top);
            peopleContent.Children.Add(peopleHeader);
            DockPanel.SetDock(PmUserInfoPanel, Dock.Bottom);
            peopleContent.Children.Add(PmUserInfoPanel);
            peopleContent.Children.Add(NickList);
            PeoplePanel = new Border { Child = peopleContent };

            PeopleGapColumn = new ColumnDefinition();
            NickListColumn = new ColumnDefinition();
            var mainGrid = new Grid();
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition());
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition());
            mainGrid.ColumnDefinitions.Add(PeopleGapColumn);
            mainGrid.ColumnDefinitions.Add(NickListColumn);
            Grid.SetColumn(sidebar, 0);
            Grid.SetColumn(conversation, 1);
            Grid.SetColumn(PeopleSplitter, 2);
            Grid.SetColumn(PeoplePanel, 3);
            AddLayoutChildren(mainGrid, sidebar, conversation, PeopleSplitter, PeoplePanel);

            var root = new DockPanel();
            DockPanel.SetDock(mainMenu, Dock.Top);
            root.Children.Add(mainMenu);
            DockPanel.SetDock(toolbar, Dock.Top);
            root.Children.Add(toolbar);
            DockPanel.SetDock(statusBar, Dock.Bottom);
            root.Children.Add(statusBar);
            root.Children.Add(mainGrid);
            Content = root;
        }

        /// <summary>
        /// The people filter's choices: the tags ApplyPeopleFilter (MainWindow.UserPeekAndPeopleFilter) tests, with
        /// "All" first.
        /// </summary>
        private static readonly (string Tag, string Label)[] PeopleFilters =
        [
            ("All", "All"), ("Active", "Active"), ("Away", "Away"),
            ("WithQ", "Owners (~)"), ("WithO", "Operators (@)"), ("WithP", "Half-operators (%)"), ("WithH", "With h or H"),
            ("WithV", "Voiced (+)"), ("WithOv", "Operators and voiced"),
            ("WithSteward", "Stewards 🛡"), ("WithPolice", "Police 👮"), ("WithHelpop", "Helpops ℹ"), ("WithService", "Services ⚙"), ("WithAv", "With ☑"),
            ("WithRecognized", "Recognized"), ("WithBanned", "Banned"), ("WithMuted", "Muted"), ("WithDevoice", "Devoiced"), ("WithWatched", "Watched"),
            ("WithTor", "Tor (scan)"), ("WithVpn", "VPN (scan)"), ("WithCensored", "Censorship (scan)")
        ];

        /// <summary>
        /// A sidebar row: the name, then a dot in the unread colour while it has unread lines and
        /// an @ in the mention colour while it has mentions.
        /// </summary>
        private static FrameworkElementFactory SidebarRow(string namePath, string unreadPath, string mentionPath)
        {
            // The factory only describes the row; each tree item that uses the template builds its
            // own copy.
            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var name = new FrameworkElementFactory(typeof(TextBlock));
            name.SetBinding(TextBlock.TextProperty, new Binding(namePath));
            row.AppendChild(name);
            // Each tuple is the mark's text, the bool path that shows it and the resource key of
            // its brush.
            foreach (var (mark, path, brush) in new[] { (" •", unreadPath, "UnreadBrush"), (" @", mentionPath, "MentionBrush") })
            {
                var text = new FrameworkElementFactory(typeof(TextBlock));
                text.SetValue(TextBlock.TextProperty, mark);
                // A resource reference is looked up again when the resource changes, so a theme
                // that replaces UnreadBrush or MentionBrush recolours rows that are already shown.
                text.SetResourceReference(TextBlock.ForegroundProperty, brush);
                text.SetBinding(VisibilityProperty, new Binding(path) { Converter = new BoolToVisibilityConverter() });
                row.AppendChild(text);
            }
            return row;
        }

        /// <summary>
        /// Click is optional. The Custom theme item is made without a handler, so clicking it runs
        /// nothing of its own.
        /// </summary>
        private static MenuItem LayoutMenuItem(string header, RoutedEventHandler? click = null)
        {
            var item = new MenuItem { Header = header };
            // Without a handler, a click only raises the routed Click event for any handlers up
            // the tree.
            if (click != null)
                item.Click += click;
            return item;
        }

        /// <summary>
        /// Unlike menu items, every button must be given a handler.
        /// </summary>
        private static Button LayoutButton(string content, RoutedEventHandler click)
        {
            var button = new Button { Content = content };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// A toggle whose checked state follows the view model property at path, both ways.
        /// </summary>
        private static ToggleButton LayoutToggle(string content, string path)
        {
            var toggle = new ToggleButton { Content = content };
            // The path resolves against the DataContext, so the toggle stays unbound until one is
            // set.
            toggle.SetBinding(ToggleButton.IsCheckedProperty, new Binding(path));
            return toggle;
        }

        /// <summary>
        /// Items appear in the order passed.
        /// </summary>
        private static void AddLayoutItems(MenuItem parent, params MenuItem[] items)
        {
            foreach (var item in items)
                parent.Items.Add(item);
        }

        /// <summary>
        /// Children are added in the order passed, which sets visual order and, in a DockPanel,
        /// which child fills. WPF throws if an element already has a parent, so each element can be
        /// placed only once.
        /// </summary>
        private static void AddLayoutChildren(Panel parent, params UIElement[] children)
        {
            foreach (var child in children)
                parent.Children.Add(child);
        }

        /// <summary>
        /// The iterator reads the fields when enumerated, not when called. It deliberately leaves
        /// out the Custom item.
        /// </summary>
        private IEnumerable<MenuItem> ThemeMenuItems()
        {
            // The order of the yields is the order in the Theme menu.
            yield return ThemeMossItem;
            yield return ThemeDarkItem;
            yield return ThemeLightItem;
            yield return ThemeMidnightItem;
            yield return ThemeTerminalItem;
            yield return ThemeIrssiItem;
            yield return ThemeOceanItem;
            yield return ThemeAquaItem;
            yield return ThemeMinecraftItem;
            yield return ThemeAnimeItem;
            yield return ThemeDarkSadItem;
            yield return ThemePigeonItem;
            yield return ThemeLinuxItem;
        }

        /// <summary>
        /// Shows a freshly built menu each time; nothing keeps a reference to it.
        /// </summary>
        private void OpenChannelQuickActions(FrameworkElement? anchor = null)
        {
            // A selected group, network or section node fails the type test, so only a channel
            // buffer gets past this check.
            if (BufferTree.SelectedItem is not BufferViewModel b || b.Kind != BufferKind.Channel)
            {
                MessageBox.Show("Select a channel first", "Channel Tools", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The recent-conversation history only takes a channel with a non-blank name, so a
            // nameless buffer leaves the previous one in place.
            if (!string.IsNullOrWhiteSpace(b.Name))
            {
                RecordConversationHistory(b);
            }

            // The menu is anchored to the clicking element if one exists, otherwise the
            // keyboard-focused element, otherwise the window. A focused ContentElement is not a
            // UIElement, so the cast yields null and the window is used.
            var menu = new ContextMenu
            {
                PlacementTarget = anchor ?? Keyboard.FocusedElement as UIElement ?? this
            };
            // The *ForSelected handlers read the sidebar selection again when clicked instead of
            // capturing b, so they act on whatever is selected at that moment.
            AddContextItem(menu, "Channel info card", (_, _) => OpenActiveChannelInfo());
            AddContextItem(menu, "Channel access groups", (_, _) => OpenChannelAccessGroupsForSelected());
            AddContextItem(menu, "Temporary bans and quiets", (_, _) => OpenChannelBanQuietManagerForSelected());
            AddContextItem(menu, "Voted actions", (_, _) => OpenVoteActionManagerForSelected());
            AddContextItem(menu, "Raid and spam protection", (_, _) => OpenActiveChannelProtection());
            AddContextItem(menu, "Voice, halfop, and op awards", (_, _) => OpenChannelAwardManagerForSelected());
            AddContextItem(menu, "Channel praise dashboard", (_, _) => OpenChannelPraiseForSelected());
            AddContextItem(menu, "Members and stored contacts", (_, _) => OpenActiveChannelDashboard());
            AddContextItem(menu, "Searchable conversation", (_, _) => OpenChannelConversationForSelected());
            AddContextItem(menu, "Message tools", (_, _) => OpenRoomToolsForSelected());
            AddContextItem(menu, "Channel timeline", (_, _) => OpenActiveChannelTimeline());
            AddContextItem(menu, "Move to the active channel view", (_, _) => OpenChannelWorkspaceForSelected(false));
            AddContextItem(menu, "Move to a compact channel hub", (_, _) => OpenChannelWorkspaceForSelected(true));
            AddContextItem(menu, "Who is in this channel", (_, _) => InvokeWhoCommand());
            AddContextItem(menu, "Refresh channel names", (_, _) => UpdateCurrentNamesView());
            AddContextItem(menu, "Channel details from network", (_, _) => ShowChannelInfoForCurrent());
            AddContextItem(menu, "Request fresher channel details", (_, _) => RequestChannelModesForCurrent());

            // Opening the menu is not modal; this method returns while the menu is still shown.
            menu.IsOpen = true;
        }

        /// <summary>The channel selected in the sidebar, or null (with a hint) when none is.</summary>
        private BufferViewModel? SelectedChannelForTools()
        {
            // The method returns null both when nothing is selected and when a non-channel is
            // selected, always after showing the hint; callers simply return on null.
            if (BufferTree.SelectedItem is BufferViewModel b && b.Kind == BufferKind.Channel) return b;
            MessageBox.Show("Select a channel first", "Channel Tools", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        /// <summary>Asks ChanServ for the channel's access list; the reply shows with the services notices.</summary>
        private void OpenChannelAccessGroupsForSelected()
        {
            if (SelectedChannelForTools() is not { } b) return;
            // The request task is not awaited. It is handed to TaskReliability.Observe with a
            // label, and the method returns at once.
            TaskReliability.Observe(b.Network.Client.RequestChanServAccessListAsync(b.Name), "channel access list");
        }

        /// <summary>Lists the channel's bans in its own buffer.</summary>
        private void OpenChannelBanQuietManagerForSelected()
        {
            if (SelectedChannelForTools() is not { } b) return;
            var net = b.Network;
            // The generation is read once here and passed to the send together with a deferred
            // lambda, so the ban-list request itself is started by TryRunLiveSessionSendAsync and
            // not directly here. The request is registered for the buffer before that send begins.
            var generation = net.CaptureLiveSessionGeneration();
            net.RegisterManualChannelListRequest(b.Name, "ban", b);
            TaskReliability.Observe(net.TryRunLiveSessionSendAsync(generation, () => net.Client.RequestBanListAsync(b.Name)), "channel ban list");
        }

        /// <summary>Searches the channel's messages.</summary>
        private void OpenRoomToolsForSelected()
        {
            if (SelectedChannelForTools() is not { } b) return;
            // The search window opens without blocking and scoped to this network name and channel
            // name. As an owned window it closes when this window closes.
            new MessageSearchWindow(ViewModel, b.Network.Profile.Name, b.Name) { Owner = this }.Show();
        }

        /// <summary>Shows the channel in the main view, or in its compact dashboard window.</summary>
        private void OpenChannelWorkspaceForSelected(bool compact)
        {
            if (SelectedChannelForTools() is not { } b) return;
            // In the non-compact case, setting ActiveBuffer also moves NickList to this channel's
            // users through its ActiveBuffer.Users binding.
            if (compact) new ChannelMiniDashboardWindow(ViewModel, b) { Owner = this }.Show();
            else ViewModel.ActiveBuffer = b;
        }

        // Voted actions, op awards and the praise dashboard have no window in this program yet.
        private void OpenVoteActionManagerForSelected() => ShowChannelToolUnavailable("Voted actions");
        /// <summary>
        /// These tools all go through one helper, so they share the same selection check and
        /// message.
        /// </summary>
        private void OpenChannelAwardManagerForSelected() => ShowChannelToolUnavailable("Voice, halfop, and op awards");
        private void OpenChannelPraiseForSelected() => ShowChannelToolUnavailable("Channel praise dashboard");

        private void ShowChannelToolUnavailable(string tool)
        {
            // The selection is checked first, so with no channel selected the user sees only the
            // "Select a channel first" box and not a second one.
            if (SelectedChannelForTools() is null) return;
            MessageBox.Show(tool + " is not available in this version of TorreTia.", "Channel Tools", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
