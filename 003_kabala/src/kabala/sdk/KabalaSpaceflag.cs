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
        SHOWONSEARCH = 8
    }
}
