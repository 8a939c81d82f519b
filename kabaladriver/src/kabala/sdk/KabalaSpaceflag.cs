namespace kabala.sdk
{
    /// <summary>
    /// Values are distinct bits so they can be combined. For example, 5 means SHOWONDISKDRIVER plus
    /// SHOWONDIALOG.
    /// </summary>
    public enum KabalaSpaceflag : long
    {
        /// <summary>
        /// 在文件管理器中插入左侧文件树
        /// </summary>
        SHOWONDISKDRIVER = 1,

        /// <summary>
        /// 在文件夹树状结构中
        /// </summary>
        SHOWONTREE = 2,

        /// <summary>
        /// 对话框可选择的空间
        /// </summary>
        SHOWONDIALOG = 4,

        /// <summary>
        /// 在搜索中中 
        /// </summary>
        SHOWONSEARCH = 8,

        /// <summary>
        /// 在云盘（虚拟盘）中显示的空间
        /// </summary>
        DESKTOP = 16,

        /// <summary>
        /// 在线空间，在云盘工作目录中生成文件夹图标
        /// </summary>
        Online = 32,

        /// <summary>
        /// 可作为本地缓存目录根的空间
        /// </summary>
        SPACE_ROOT_DIR = 64
    }
}
