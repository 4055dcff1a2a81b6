namespace WebDAVProxyCore.CommandHandler.Entity
{
    /// <summary>
    /// 创建文件夹结果枚举
    /// </summary>
    public enum EnumCreateDirResult
    { 
        /// <summary>
        /// 系统保留名称
        /// </summary>
        SystemReserved=0,

        /// <summary>
        /// 创建冲突
        /// </summary>
        Conflict=1,

        /// <summary>
        /// 创建成功
        /// </summary>
        Successful=2,

        /// <summary>
        /// 凭据错误
        /// </summary>
        PermissionDenied=3,
    }
}
