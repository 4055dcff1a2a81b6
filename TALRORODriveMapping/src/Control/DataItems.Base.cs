/*
 * Declares the part fields of a DataItems row. InitializeComponent fills them from a new
 * DataItemsLayout, shows that layout and wires the load, click and stop handlers. The protected
 * constructor loads no layout.
 */
using System.Windows.Controls;

namespace TALRORO.DriveMapping.Control
{
    public partial class DataItems : UserControl
    {
        /// <summary>
        /// Each part field stays null until InitializeComponent copies it from the layout, so code
        /// that uses the fields must run after that call.
        /// </summary>
        internal TextBlock tbID;
        internal TextBlock tbName;
        internal TextBlock tbPath;
        internal TextBlock tbSize;
        internal TextBlock tbAction;
        internal Image imgAction;
        internal TextBlock tbSpeed;
        internal Button btnStop;
        internal TextBlock tbCreateTime;
        internal Image imgCompleted;
        internal TextBlock tbCompleted;
        internal TextBlock tbErrMsg;
        internal TextBlock tbRemainingTime;
        internal ProgressBar prbProgress;

        /// <summary>
        /// For rows with a layout of their own (DataItemsFileRelated): no DataItems layout is
        /// loaded.
        /// </summary>
        protected DataItems()
        {
        }

        /// <summary>
        /// Shows the DataItems layout (DataItemsLayout) and takes its parts and events.
        /// </summary>
        private void InitializeComponent()
        {
            var layout = new DataItemsLayout();
            tbID = layout.tbID;
            tbName = layout.tbName;
            tbPath = layout.tbPath;
            tbSize = layout.tbSize;
            tbAction = layout.tbAction;
            imgAction = layout.imgAction;
            tbSpeed = layout.tbSpeed;
            btnStop = layout.btnStop;
            tbCreateTime = layout.tbCreateTime;
            imgCompleted = layout.imgCompleted;
            tbCompleted = layout.tbCompleted;
            tbErrMsg = layout.tbErrMsg;
            tbRemainingTime = layout.tbRemainingTime;
            prbProgress = layout.prbProgress;
            Content = layout;
            Loaded += UserControl_Loaded;
            layout.grid.MouseLeftButtonDown += tbErrMsg_MouseLeftButtonDown;
            btnStop.Click += btnStop_Click;
        }
    }
}
