/*
 * Holds one local-folder-to-cloud-path sync pair as FileSync.Startup builds it; needWatcher is
 * true only for UploadAndDownload and OnlyUpload, the types that send local changes up.
 */
using com.zalsalio.kabala.commons;
using System;

namespace kabaladriver.filesync
{
	/**
	 * 一个同步对象数据结构
	 */
	public class FileSyncObject
	{
		public String id { get; set; }
        public String space { get; set; }
		public String local { get; set; }
        public bool status { get; set; }
        public FileWatcher fileWatcher { get; set; }

		public bool needWatcher()
		{
			if (syncType == FileSyncType.UploadAndDownload || syncType == FileSyncType.OnlyUpload)
			{
				return true;
			}else
			{
				return false;
			}
		}

		public String ignoreType { get; set; }

		public FileSyncType syncType { get; set; }

		
	}
}
