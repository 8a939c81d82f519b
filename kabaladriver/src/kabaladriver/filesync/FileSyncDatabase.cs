/*
 * Keeps the sync configuration table and creates the exec log, error and task tables, each
 * statement addressed to KDatabase by table name. CreateTableOfNotExist must run before the other
 * methods; IF NOT EXISTS makes repeated calls harmless. Configs are written with numbered
 * parameters, while the lookups and the delete build their SQL text with single quotes doubled.
 */
using com.zalsalio.kabala.commons;
using System;
using System.Collections.Generic;
using System.Linq;

namespace kabaladriver.filesync
{
	class FileSyncDatabase
	{
		


		internal static void CreateTableOfNotExist()
		{
			// initDb receives the four table names before any CREATE statement runs against them.
			KDatabase.initDb(new String[] { "k_exec_logs", "k_sync_error", "k_sync_task","k_driver_sync_config" });
			String execsyncTable = @"CREATE TABLE IF NOT EXISTS k_exec_logs (pk_id  TEXT NOT NULL,tx_synctype  TEXT,l_time  INTEGER,tx_param  TEXT,tx_localpath  TEXT,tx_md5  TEXT,PRIMARY KEY (pk_id));";
			String errorsyncTable = @"CREATE TABLE IF NOT EXISTS k_sync_error  (pk_id  TEXT NOT NULL,tx_synctype  TEXT,l_time INTEGER,tx_param  TEXT,tx_error  TEXT,PRIMARY KEY (pk_id));";
			String tasksyncTable = @"CREATE TABLE IF NOT EXISTS k_sync_task  (pk_id  TEXT NOT NULL,tx_synctype  TEXT,l_order INTEGER,l_time INTEGER,tx_param  TEXT,PRIMARY KEY (pk_id));";
			String syncConfig = "CREATE TABLE IF NOT EXISTS k_driver_sync_config   (pk_id  TEXT NOT NULL,l_time  INTEGER,tx_localpath  TEXT,tx_spacepath  TEXT,i_status  TEXT,tx_ignoretype  TEXT,tx_syncType  TEXT,PRIMARY KEY (pk_id));";


			KDatabase.execute("k_exec_logs", execsyncTable);
			KDatabase.execute("k_sync_error", errorsyncTable);
			KDatabase.execute("k_sync_task", tasksyncTable);
			KDatabase.execute("k_driver_sync_config", syncConfig);

		}

		/// <summary>
		/// A null or empty id is replaced by a random one and returned to the caller. l_time is
		/// DateTime.Now.ToFileTime(), a count of 100-ns ticks since 1601, and ListFileSyncs uses it
		/// to sort newest first.
		/// </summary>
		internal static String InsertFileSync(String pk_id, String localpath, String spacepath, int status , String ignoretype,String syncType)
		{
			if(pk_id == null || pk_id.Length == 0)
			{
				pk_id = KStringTools.randomId();
			}
			String sql = " insert into k_driver_sync_config (pk_id,l_time,tx_localpath,tx_spacepath,i_status,tx_ignoretype,tx_syncType) values(@1,@2,@3,@4,@5,@6,@7) ";
			KDatabase.execute("k_driver_sync_config", sql, pk_id, DateTime.Now.ToFileTime(), localpath, spacepath, status,ignoretype,syncType);
			return pk_id;
		}

		internal static void UpdateFileSync(String pk_id, String localpath, String spacepath, int status, String ignoretype, string syncType)
		{
			String sql = " update k_driver_sync_config set tx_localpath = @1,tx_spacepath = @2,i_status = @3,tx_ignoretype = @4,tx_syncType=@5 where pk_id = @6 ";
			// The arguments follow @1 to @6, with pk_id last for the where clause. l_time is left
			// unchanged, so list order still follows insert time.
			KDatabase.execute("k_driver_sync_config", sql, localpath, spacepath, status,ignoretype,syncType, pk_id);
		}
		internal static List<Dictionary<String, Object>> ListFileSyncs()
		{
			String sql = " select * from k_driver_sync_config order by l_time desc ";
			return KDatabase.execuQueryJSON("k_driver_sync_config", sql);
		}

		internal static Dictionary<String, Object> QueryFileSyncFromId(String pk_id)
		{
			// Quotes are doubled, so a'b becomes 'a''b'. A null id becomes "", and only the first
			// matching row is returned, or null when none matches.
			String sql = " select * from k_driver_sync_config where pk_id='" + (pk_id ?? "").Replace("'", "''") + "' ";
			List<Dictionary<String, Object>> results = KDatabase.execuQueryJSON("k_driver_sync_config", sql);
			if(results != null && results.Count > 0)
			{
				return results[0];
			}
			return null;
		}

		internal static Dictionary<String, Object> QueryFileSyncFromPath(String localpath)
		{
			// Matches only when tx_localpath was stored in the same ParsePath form.
			localpath = KStringTools.ParsePath(localpath);
			String sql = " select * from k_driver_sync_config where tx_localpath='" + (localpath ?? "").Replace("'", "''") + "' ";
			List<Dictionary<String, Object>> results = KDatabase.execuQueryJSON("k_driver_sync_config", sql);
			if (results != null && results.Count > 0)
			{
				return results[0];
			}
			return null;
		}


		internal static void DeleteFileSyncById(String pk_id)
		{
			// Removes only the config row; the other three tables are left unchanged.
			String sql = " delete from k_driver_sync_config where pk_id = '" + (pk_id ?? "").Replace("'", "''") + "' ";
			KDatabase.execuQuery("k_driver_sync_config", sql);
		}

	}
}
