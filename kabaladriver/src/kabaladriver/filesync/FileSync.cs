/*
 * Starts file syncing and maps local paths to their sync pairs. Startup creates the database
 * tables, registers the icon and context-menu IPC services through .NET Remoting, then loads the
 * saved sync configs. Only enabled pairs whose local folder and cloud node both exist go into the
 * static fileSyncDrivers list. The compare task and watcher processing start only after that list
 * is built, and the path lookups scan it in order. FileSyncFileJobCallback reacts to each stage of
 * a file job, keeping the per-path status and the last exchanged datahash in step with the job's
 * result.
 */
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.upload;
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;

namespace kabaladriver.filesync
{
    public class FileSync
    {

		public static bool syncTaskRunning = false;

		/// <summary>
		/// Filled by Startup, so the lookups below find nothing until it has run. It is a plain
		/// List with no locking.
		/// </summary>
		public static List<FileSyncObject> fileSyncDrivers = new List<FileSyncObject>();

		/**
		 * 初始化系统和数据同步
		 */
		public static void Startup()
		{
			// The four tables are created before the configs are read and before the tasks start.
			FileSyncDatabase.CreateTableOfNotExist();
			
			/**
			 * 注册远程IPC服务
			 */
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(kabala.driver.IconService), "iconService", WellKnownObjectMode.SingleCall);
			// SingleCall creates a new object for each remote call, so these services keep no
			// state between calls. The icon service type is registered under four URIs.
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(kabaladriver.IPCContextMenu), "contextmenuService", WellKnownObjectMode.SingleCall);
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(kabala.driver.IconService), "iconServiceUploaded", WellKnownObjectMode.SingleCall);
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(kabala.driver.IconService), "iconServiceConflict", WellKnownObjectMode.SingleCall);
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(kabala.driver.IconService), "iconServiceLock", WellKnownObjectMode.SingleCall);

			/**
			 * 初始化同步
			 */
			List<Dictionary<string, Object>> syncList = ConfigManager.ListSyncConfigs();
			foreach (Dictionary<string,object> sync in syncList)
			{
				FileSyncObject fso = new FileSyncObject();
				fso.id = sync["id"].ToString();
				// Both paths go through ParsePath so they compare equal to paths normalized the
				// same way in the lookups below.
				fso.space = KStringTools.ParsePath(sync["spacePath"].ToString());
				fso.local = KStringTools.ParsePath(sync["localPath"].ToString());
				if (!KFileTools.isDir(fso.local))
				{
					KLogs.info("同步文件夹不存在,跳过同步任务", new object[] { fso.local, fso.space });
					continue;
				}
				Spacenode snode = KabalaSpace.getnode(fso.space);
				if(snode == null)
				{
					KLogs.info("同步文件夹云端位置不存在,跳过同步任务", new object[] { fso.local, fso.space });
					continue;
				}
				// Only the string "1" enables a pair; any other value, such as "0", disables it.
				fso.status = sync["status"].ToString().Equals("1");
				// A disabled pair gets no sync object, as UIControl gives it none when it is saved.
				if (!fso.status)
				{
					KLogs.info("同步任务未启用,跳过同步任务", new object[] { fso.local, fso.space });
					continue;
				}
				fso.ignoreType = sync["ignoreType"] == null ? "" : sync["ignoreType"].ToString();
				// A missing or empty syncType defaults to UploadAndDownload; a value that does not
				// parse is logged and falls back to the same default.
				if (sync["syncType"] == null || sync["syncType"].ToString().Length == 0)
				{
					fso.syncType = FileSyncType.UploadAndDownload;
				}
				else
				{
					try
					{
						fso.syncType = (FileSyncType)int.Parse(sync["syncType"].ToString());
					}
					catch(Exception e)
					{
						KLogs.error(e);
						fso.syncType = FileSyncType.UploadAndDownload;
					}
				}
				// Only pairs that send local changes up get a FileWatcher.
				if (fso.needWatcher())
				{
					fso.fileWatcher = new FileWatcher(fso, new FileWatcherEventImpl());
				}
				else
				{
					fso.fileWatcher = null;
				}
				fileSyncDrivers.Add(fso);
				KLogs.info("同步任务",new object[] {fso.local, fso.space});
			}
			// Starts only after the loop, so both tasks see the full list of pairs.
			FileSyncCompareTask.startTask();
			FileWatcherProcess.Start();
		}
		
		/**
		 * 获取本地文件夹对应的云端路径
		 * 如果不属于任何同步文件夹，返回空字符串""
		 */
		internal static string GetSyncSpacePathFromLocalPath(string localpath)
		{
			localpath = KStringTools.ParsePath(localpath);
			foreach(FileSyncObject fso in fileSyncDrivers)
			{
				// The folder itself or a path below it matches, first hit wins: if fso.local is
				// "D:/a", then "D:/ab/x" does not match, and nested sync folders depend on list
				// order. For local "D:/a", space "/s", the path "D:/a/b.txt" maps to "/s/b.txt".
				if ((localpath + "/").StartsWith(fso.local.TrimEnd('/') + "/"))
				{
					return KStringTools.ParsePath(fso.space + localpath.Substring(fso.local.Length));
				}
			}
			return "";
		}
		
		/**
		 * 获取文件所在的同步对象
		 */
		internal static FileSyncObject GetSyncObjectFromLocalPath(string localpath)
		{
			localpath = KStringTools.ParsePath(localpath);
			foreach (FileSyncObject fso in fileSyncDrivers)
			{
				// Uses the same folder-or-below match as GetSyncSpacePathFromLocalPath, so both
				// methods pick the same pair for a path.
				if ((localpath + "/").StartsWith(fso.local.TrimEnd('/') + "/"))
				{
					return fso;
				}
			}
			return null;
		}
		/**
		 * 获取文件所在的同步对象的ID
		 */
		internal static string GetSyncObjectIdFromLocalPath(string localpath)
		{
			// Returns "" rather than null when no pair covers the path.
			FileSyncObject fso = GetSyncObjectFromLocalPath(localpath);
			if (fso == null)
			{
				return "";
			}
			return fso.id;
		}
	}


	/**
	 * 处理文件系统的操作
	 */
	class FileSyncFileJobCallback : FileJobExecuteEvent
	{
		
		/**
		 * 文件系统交互任务发起前处理
		 */
		public bool OnNewJobBefore(FileSyncDocument document)
		{
			// Returns false to drop the job for a null document, a local delete or a Continue. A
			// local delete is done right here: the file is removed and its status, leveldb info
			// and swap hash are cleared. Any other job type is marked waitupload and goes on.
			if (document == null)
			{
				return false;
			}
			if (document.type.Equals(ConsumerType.DeleteLocalFile))
			{
				Util.deleteFile(document.local);
				FileSyncStatus.RemoveStatus(document.local);
				FileSyncInfo.DeleteFileInfoInLeveldb(document.local);
				FileExecLogs.SetLastSwapDatahash(document.local, "");
				return false;
			}
			else if (document.type.Equals(ConsumerType.Continue))
			{
				FileExecLogs.RenewSwapDatahash(document.local);
				FileSyncStatus.RemoveStatus(document.local); 
				return false;
			}
			else
			{
				FileSyncStatus.AddOrUpdate(document.local, FileStatus.waitupload);
			}
			return true;
		}

		/**
		 * 执行任务前的预判处理
		 * 返回false会跳过执行
		 */
		public bool OnDoJobBefore(FileSyncDocument document)
		{
			try
			{
				// Only paths inside a registered sync folder get a status. Errors are logged and
				// the method returns true, so the job still runs.
				if(FileSync.GetSyncObjectFromLocalPath(document.local) != null)
				{
					FileSyncStatus.AddOrUpdate(document.local, FileStatus.waitupload);
				}
			}
			catch(Exception e)
			{
				KLogs.error(e);
			}
			return true;
		}

		/**
		 * 文件系统交互任务执行后处理
		 */
		public void OnJobFinish(FileSyncDocument document, FileJobResult result, object sender)
		{
			// A failed job keeps a conflict status; only the other two branches remove the status.
			if (result.Equals(FileJobResult.Fail))
			{
				FileSyncStatus.AddOrUpdate(document.local, FileStatus.conflict);
				return;
			}
			else if (result.Equals(FileJobResult.Ok))
			{
				if (document.type.Equals(ConsumerType.UploadFile) || document.type.Equals(ConsumerType.DownloadFile) || document.type.Equals(ConsumerType.OnlyDownloadFile) || document.type.Equals(ConsumerType.OnlyUploadFile))
				{
					String datahash = "";
					// If sender is not a dictionary, datahash stays "", so the last swap hash is
					// set to "". No exec log is added when the result equals UPLOADRESULT_SKIP.
					if(sender != null && sender is Dictionary<String, object>)
					{
						Dictionary<String, object> senderDic = (Dictionary<String, object>)sender;
						datahash = KJsonTools.getValue(senderDic, "datahash");
						if(KStringTools.toInt(KJsonTools.getValue(senderDic, "result")) != KabalaUploader.UPLOADRESULT_SKIP)
						{
							FileExecLogs.AddExecLogs(document, datahash);
						}
						
					}
					FileSyncStatus.RemoveStatus(document.local);
					FileExecLogs.SetLastSwapDatahash(document.local, datahash);
				}
				else
				{
					// A rename clears the hash and leveldb info for the old path and renews the
					// hash for the destination.
					if (document.type.Equals(ConsumerType.RenameFile))
					{
						FileExecLogs.SetLastSwapDatahash(document.local, "");
						FileSyncInfo.DeleteFileInfoInLeveldb(document.local );
						FileExecLogs.RenewSwapDatahash(document.dest);
					}
				}
				return;
			}
			else
			{
				// Results other than Ok and Fail store the path's current hash as the last swap
				// hash for transfer jobs. The status is cleared for every job type.
				if (document.type.Equals(ConsumerType.UploadFile) || document.type.Equals(ConsumerType.DownloadFile) || document.type.Equals(ConsumerType.OnlyDownloadFile) || document.type.Equals(ConsumerType.OnlyUploadFile))
				{
					String datahash = FileSyncInfo.getMd5ForDatabaseOrFile(document.local);
					FileExecLogs.SetLastSwapDatahash(document.local, datahash);
				}
				FileSyncStatus.RemoveStatus(document.local);
			}
		}

		/**
		 * 执行上传前的文件判断
		 */
		public bool OnExecuteUploadBefore(FileSyncDocument document, bool strict,out string datahash,out Spacenode snode)
		{
			// Ignored paths return false with an empty hash and a null node. A locked file throws
			// with the file name in the message.
			if (Util.IsIgnorePath(document.local))
			{
				datahash = "";
				snode = null;
				return false;
			}
			if (KFileTools.isLocked(document.local))
			{
				throw new Exception(commons.KLanguage.getValue("e.fileused") + " " + KStringTools.PathName(document.local));
			}
			snode = KabalaSpace.getnode(document.space,true);
			datahash = FileSyncInfo.getMd5ForDatabaseOrFile(document.local);

			// In strict mode, the first exec log with a non-empty tx_md5 decides the outcome. If
			// it differs from the cloud hash the method throws a conflict, for example log "a"
			// against cloud "b"; if it matches, the file is marked uploading. If logs exist but
			// none has a hash, the status is set to conflict yet the method still returns true.
			if (strict)
			{
				datahash = FileSyncInfo.getMd5ForDatabaseOrFile(document.local);
				// When the cloud node is missing, the log hash is compared against "", so any
				// non-empty log hash counts as a conflict.
				String cloudmd5 = snode == null ? "" :snode.datahash;
				List<Dictionary<String, Object>> results = FileExecLogs.getFileExecLogs(document.local);
				if (results != null && results.Count > 0)
				{
					for(int j = 0;j < results.Count;j++)
					{
						String tx_md5 = KJsonTools.getValue(results[j], "tx_md5");
						if(tx_md5 != null && tx_md5.Length > 0)
						{
							if (!KStringTools.eq(tx_md5 , cloudmd5))
							{
								throw new Exception(commons.KLanguage.getValue("k.conflict.title"));
							}
							else
							{
								FileSyncStatus.AddOrUpdate(document.local, FileStatus.uploading);
								return true;
							}
						}
					}
					FileSyncStatus.AddOrUpdate(document.local, FileStatus.conflict);
					return true;
				}
				else
				{
					FileSyncStatus.AddOrUpdate(document.local, FileStatus.uploading);
					return true;
				}
			}
			else
			{
				FileSyncStatus.AddOrUpdate(document.local, FileStatus.uploading);
				return true;
			}
		}

		/**
		 * 执行下载前的文件判断
		 */
		public bool OnExecuteDownloadBefore(FileSyncDocument document, out string datahash, out Spacenode snode)
		{
			// Sets the same uploading status as an upload and always returns true.
			snode = KabalaSpace.getnode(document.space,true);
			datahash = FileSyncInfo.getMd5ForDatabaseOrFile(document.local);

			FileSyncStatus.AddOrUpdate(document.local, FileStatus.uploading);
			return true;
		}
	}
}
