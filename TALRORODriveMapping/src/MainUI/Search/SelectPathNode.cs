/*
 * Holds a cloud drive path together with its local mapped path. Both start as empty strings rather
 * than null, and the setters store values without checking them.
 */
namespace TALRORO.DriveMapping.MainUI.Search
{
    // 选择的路径节点
    public class SelectPathNode
    {
        private string cloudPath = "";

        private string localPath = "";

        // 云盘路径
        public string CloudPath
        {
            get
            {
                return cloudPath;
            }
            set
            {
                cloudPath = value;
            }
        }

        // 本地映射路径
        public string LocalPath
        {
            get
            {
                return localPath;
            }
            set
            {
                localPath = value;
            }
        }

        public SelectPathNode()
        {
        }
    }
}
