using System;
using System.IO;
using System.Management;

namespace kabaladriver.dokan
{
    /// <summary>
    /// File metadata in the client's own shape. The three time values can be null when they are
    /// unknown.
    /// </summary>
    public class KFileInformation
    {
        public String Name { get; set; }
        public FileAttributes Attributes { get; set; }
        /// <summary>
        /// 最后读取时间
        /// </summary>
        public DateTime? LastAccessTime { get; set; }
        /// <summary>
        /// 最后写入时间
        /// </summary>
        public DateTime? LastWriteTime { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime? CreationTime { get; set; }
        /// <summary>
        /// 文件大小
        /// </summary>
        public long Length { get; set; }
        /// <summary>
        /// 是否为文件
        /// </summary>
        public bool isfile { get; set; }
    }
}
