/*
 * Shows a tabbed options dialog. Init maps each tab index to a template control and hooks every
 * header button in spHeader. switchTab asks the template for the control to show, lets that
 * control place its own buttons on this window, and puts it in Container. A header click is turned
 * from the button's Tag into an index and sent through switchTab. The static Show builds the
 * window for a given start tab, attaches it to an owner and runs it modally.
 */
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.Options;
using TALRORO.DriveMapping.Control;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace TALRORO.DriveMapping.Options
{
    /// <summary>
    /// Interaction logic for OptionWindow.xaml
    /// </summary>
    public partial class OptionWindow : WindowBase
    {
        /// <summary>
        /// Start tab passed to the tag constructor; the indexes it accepts are listed on that
        /// constructor.
        /// </summary>
        private int _tag;
        /// <summary>
        /// Index of the tab last shown; the click handler compares against it so clicking the open
        /// tab does not rebuild it.
        /// </summary>
        private int selectedIndex;
        private Dictionary<int, OptionControlBase> dictWindows = new Dictionary<int, OptionControlBase>();
        #region Properties

        #endregion Properties

        #region Instance
        /// <summary>
        /// 构造函数
        /// </summary>
        public OptionWindow()
        {
            // Init must follow InitializeComponent, because it reads spHeader and
            // tabShellExtension, which exist only once the markup is loaded.
            this.InitializeComponent();
            this.Init();
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="tag">
        /// 默认显示的菜单(0:个人资料              , 
        ///              1:查询余额和最近的登录记录, 
        ///              2:修改登录密码            , 
        ///              3:修改订阅频障之类的信息  , 
        ///              4:系统选项                , 
        ///              5:高级设置                , 
        ///              6:目录树加密              , 
        ///              7:快捷方式版本迁移        , 
        ///              8:团队账号                , 
        ///              9:安全日志                ,
        ///             10:更新记录                )
        /// </param>
        public OptionWindow(int tag)
        {
            this.InitializeComponent();
            this._tag = tag;
            this.Init();
            // An index equal to or larger than the map size is ignored, leaving the container
            // unchanged.
            this.switchTab(this._tag);
        }
        #endregion Instance

        #region Private functions
        private void Init()
        {
            dictWindows = new Dictionary<int, OptionControlBase>();

            // These keys have to match the Tag text of the header buttons, since switchTab finds
            // the header to select by comparing its Tag string with the index.
            dictWindows.Add(0, new MyProfile());
            dictWindows.Add(1, new AccountBalance());
            dictWindows.Add(2, new ChangePassword());
            dictWindows.Add(3, new Subscription());
            dictWindows.Add(4, new SystemOptions());
            dictWindows.Add(5, new AdvancedMapping());
            dictWindows.Add(6, new EncryptionFolder());
            dictWindows.Add(7, new ShellExtention());
            dictWindows.Add(8, new GroupAccount());
            dictWindows.Add(9, new EventLog());
            dictWindows.Add(10, new Update());

            // The shell extension header is hidden, but the loop below still attaches the handler
            // to it.
            tabShellExtension.Visibility = Visibility.Collapsed;
            // Every child of spHeader is cast to ControlTabHeaderButton, so the panel may hold
            // only such buttons.
            foreach (ControlTabHeaderButton t in spHeader.Children)
                t.SelectedEvent += ControlTabHeaderButton_SelectedEvent;
        }

        private void switchTab(int index)
        {
            if (index >= this.dictWindows.Count)
                return;
            selectedIndex = index;
            // The map holds templates; the control shown comes from NewInstance, and for
            // SystemOptions that is a brand new object, so unsaved edits on that tab are dropped
            // when the user leaves and returns.
            OptionControlBase o = this.dictWindows[selectedIndex].NewInstance();
            o.RenderButtons(this);
            this.Container.Child = o;
            for (int i = 0; i < this.spHeader.Children.Count; i++)
            {
                ControlTabHeaderButton t = this.spHeader.Children[i] as Control.ControlTabHeaderButton;
                // A null Tag compares as the empty string, which never equals an index; a Tag of
                // "3" matches index 3.
                if ((t.Tag != null ? t.Tag.ToString() : "") == selectedIndex.ToString())
                {
                    t.IsSelected = true;
                }
            }
        }
        #endregion Private functions

        #region Events
        private void ControlTabHeaderButton_SelectedEvent(object sender, System.EventArgs e)
        {
            try
            {
                // Any exception from reading the Tag or from switchTab is discarded below, so it
                // does not reach the caller.
                int index = TALRORO.DriveMapping.Code.StringUtil.StrToInt((sender as ControlTabHeaderButton).Tag);
                if (this.selectedIndex == index)
                    return;
                this.selectedIndex = index;
                this.switchTab(this.selectedIndex);
            }
            catch (System.Exception)
            {
            }

        }
        #endregion Events
        /// <summary>
        /// Blocks until the dialog closes and returns its result; minimising is turned off before
        /// it is shown.
        /// </summary>
        public static bool? Show(int tag, Window parentWindow)
        {
            OptionWindow window = new OptionWindow(tag);
            window.Owner = parentWindow;

            window.Activate();
            window._enableMin = false;
            return window.ShowDialog();
        }

        /// <summary>
        /// Each tab receives this window through RenderButtons, and AddButton is how a tab can put
        /// its own actions in the bottom strip.
        /// </summary>
        public void AddButton(Button btn)
        {
            this.btmButtons.Children.Add(btn);
        }
        /// <summary>
        /// Empties the bottom strip so a tab can replace the buttons with its own.
        /// </summary>
        public void ClearButtonArea()
        {
            this.btmButtons.Children.Clear();
        }
    }
}
