/*
 * Keeps per-user settings in user.xml under the saved user work folder: login credentials, driver
 * options, and first-run language and proxy settings. It returns them to callers as JSON strings.
 * Methods that touch user.xml get its path from getKUserPath, then read or write single elements
 * through KXmlTools. Login fields go through KCodeTools.desbase64Encrypt when saved and
 * desbase64Decrypt when read, while driver and proxy fields are stored as given. initParam copies
 * stored values into the process-wide KParam and KGlobal settings, and saveFirstConfig also
 * updates KParam at once. Folder sync tasks live in FileSyncDatabase instead: UpsetSyncConfig
 * rejects overlapping folders before inserting or updating, and WrapperConfig turns database rows
 * into the keys the JSON consumers read.
 */
using commons;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabaladriver.filesync;
using System;
using System.Collections.Generic;

namespace kabaladriver
{
    public class ConfigManager
    {
        /// <summary>
        /// Appends /config/user.xml to the saved work folder and creates the parent config folder
        /// when it is missing, so later KXmlTools writes have a directory. Only the folder is
        /// created here, not the file.
        /// </summary>
        public static string getKUserPath()
        {
            String path = KUserProfile.GetUserWorkSaved() + "/config/user.xml";
            String parentPath = KFileTools.getParentPath(path);
            if (!KFileTools.isDir(parentPath))
            {
                KFileTools.createDirs(parentPath);
            }
            return path;
        }

        /// <summary>
        /// Every value is passed through desbase64Encrypt before it is written, so readers must
        /// decode with desbase64Decrypt, as getLoginData, GetLoginUsername and GetLoginPassword do.
        /// All five elements are overwritten on each call.
        /// </summary>
        public static void saveLoginData(String protocol, String server, String username, String password, String access)
        {
            String path = getKUserPath();
            KXmlTools.setElement(path, "/kabala/login/protocol", KCodeTools.desbase64Encrypt(protocol));
            KXmlTools.setElement(path, "/kabala/login/server", KCodeTools.desbase64Encrypt(server));
            KXmlTools.setElement(path, "/kabala/login/username", KCodeTools.desbase64Encrypt(username));
            KXmlTools.setElement(path, "/kabala/login/password", KCodeTools.desbase64Encrypt(password));
            KXmlTools.setElement(path, "/kabala/login/access", KCodeTools.desbase64Encrypt(access));
        }

        /// <summary>
        /// Clears only the password and access elements and leaves protocol, server and username in
        /// place, so getLoginData still returns them afterwards. The empty string is written
        /// directly rather than through desbase64Encrypt.
        /// </summary>
        public static void destoryLogin()
        {
            String path = getKUserPath();
            String parentPath = KFileTools.getParentPath(path);
            if (!KFileTools.isDir(parentPath))
            {
                KFileTools.createDirs(parentPath);
            }
            KXmlTools.setElement(path, "/kabala/login/password", "");
            KXmlTools.setElement(path, "/kabala/login/access", "");
        }

        public static String GetLoginPassword()
        {
            String path = getKUserPath();
            return KCodeTools.desbase64Decrypt(KXmlTools.getElement(path, "/kabala/login/password"));
        }

        public static String GetLoginUsername()
        {
            String path = getKUserPath();
            return KCodeTools.desbase64Decrypt(KXmlTools.getElement(path, "/kabala/login/username"));
        }

        /// <summary>
        /// Builds the login page's JSON. Protocol and server fall back to KParam.DefaultProtocol
        /// and KParam.DefaultServer when the decoded value is null or empty. Username, password and
        /// access are added as decoded, whatever that yields. The JSON also carries the version
        /// from version.xml, the first-run map from getFirstConfig nested under "beforeConfig", and
        /// the localized driver name.
        /// </summary>
        public String getLoginData()
        {
            String path = getKUserPath();
            String protocol = KCodeTools.desbase64Decrypt(KXmlTools.getElement(path, "/kabala/login/protocol"));
            String server = KCodeTools.desbase64Decrypt(KXmlTools.getElement(path, "/kabala/login/server"));
            String username = KCodeTools.desbase64Decrypt(KXmlTools.getElement(path, "/kabala/login/username"));
            String password = KCodeTools.desbase64Decrypt(KXmlTools.getElement(path, "/kabala/login/password"));
            String access = KCodeTools.desbase64Decrypt(KXmlTools.getElement(path, "/kabala/login/access"));
            Dictionary<String, Object> hashtable = new Dictionary<string, object>();
            if (protocol != null && protocol.Length > 0)
            {
                hashtable.Add("protocol", protocol);
            }
            else
            {
                hashtable.Add("protocol", KParam.DefaultProtocol);
            }
            if (server != null && server.Length > 0)
            {
                hashtable.Add("server", server);
            }
            else
            {
                hashtable.Add("server", KParam.DefaultServer);
            }
            hashtable.Add("version", getKabalaVersion());
            hashtable.Add("username", username);
            hashtable.Add("password", password);
            hashtable.Add("access", access);
            hashtable.Add("beforeConfig", getFirstConfig());
            hashtable.Add("drivername", KLanguage.getValue("k.drivername"));
            return KJsonTools.Map2Json(hashtable);
        }

        public void log(String info)
        {
            // The fixed prefix tags entries that come in through this method, so they can be told
            // apart from the driver's own KLogs output.
            KLogs.info("[网页端日志记录]" + info);
        }

        /// <summary>
        /// Writes the four driver options from the JSON into user.xml without validation and
        /// returns an empty string. KParam and KGlobal are not updated here; of these values, only
        /// initParam copies loginafter, cachedir and openexplorer into them. bootstart is read back
        /// only by isBootstart.
        /// </summary>
        public String saveConfig(String json)
        {
            Dictionary<String, Object> configMap = KJsonTools.Json2Map(json);
            String path = getKUserPath();
            String loginafter = KJsonTools.getValue(configMap, "loginafter");
            String openexplorer = KJsonTools.getValue(configMap, "openexplorer");
            String bootstart = KJsonTools.getValue(configMap, "bootstart");
            String cachedir = KJsonTools.getValue(configMap, "cachedir");

            KXmlTools.setElement(path, "/kabala/driver/loginafter", loginafter);
            KXmlTools.setElement(path, "/kabala/driver/openexplorer", openexplorer);
            KXmlTools.setElement(path, "/kabala/driver/bootstart", bootstart);
            KXmlTools.setElement(path, "/kabala/driver/cachedir", cachedir);
            return "";

        }

        /// <summary>
        /// Writes the same cachedir element that saveConfig writes, and getCacheDir returns it
        /// unchanged.
        /// </summary>
        public static void saveCacheDir(string cacheDir)
        {
            String path = getKUserPath();
            KXmlTools.setElement(path, "/kabala/driver/cachedir", cacheDir);
        }

        public static string getCacheDir()
        {
            String path = getKUserPath();
            return KXmlTools.getElement(path, "/kabala/driver/cachedir");
        }

        /// <summary>
        /// Saves the language and proxy values, then applies them to KParam right away. The Length
        /// and Equals calls below assume that language and useproxy come back non-null from the
        /// JSON.
        /// </summary>
        public String saveFirstConfig(String json)
        {
            KLogs.info("saveFirstConfig");
            Dictionary<String, Object> configMap = KJsonTools.Json2Map(json);
            String path = getKUserPath();
            String language = KJsonTools.getValue(configMap, "language");
            String useproxy = KJsonTools.getValue(configMap, "useproxy");
            String address = KJsonTools.getValue(configMap, "address");
            String username = KJsonTools.getValue(configMap, "username");
            String password = KJsonTools.getValue(configMap, "password");
            KXmlTools.setElement(path, "/kabala/language", language);
            KXmlTools.setElement(path, "/kabala/proxy/useproxy", useproxy);
            KXmlTools.setElement(path, "/kabala/proxy/address", address);
            KXmlTools.setElement(path, "/kabala/proxy/username", username);
            KXmlTools.setElement(path, "/kabala/proxy/password", password);
            // An empty language is still written to user.xml, but the current language and
            // KParam.DefaultLanguage are left as they were.
            if (language.Length > 0)
            {
                KParam.DefaultLanguage = language;
                KLanguage.setCurrentLanage(language);
            }
            // Only "true" in any letter case turns the proxy on; for example "TRUE" does. Any
            // other value clears only UseProxy, so the previous ProxyUrl and credentials stay in
            // KParam.
            if (useproxy.Equals("true", StringComparison.CurrentCultureIgnoreCase))
            {
                KParam.UseProxy = true;
                KParam.ProxyUrl = address;
                KParam.ProxyUsername = username;
                KParam.ProxyPassword = password;
            }
            else
            {
                KParam.UseProxy = false;
            }
            return "";
        }

        /// <summary>
        /// Returns the raw stored strings with no defaults applied. getLoginData embeds this map as
        /// "beforeConfig".
        /// </summary>
        public Dictionary<String, Object> getFirstConfig()
        {
            Dictionary<String, Object> ret = new Dictionary<string, object>();
            String path = getKUserPath();
            ret.Add("language", KXmlTools.getElement(path, "/kabala/language"));
            ret.Add("useproxy", KXmlTools.getElement(path, "/kabala/proxy/useproxy"));
            ret.Add("address", KXmlTools.getElement(path, "/kabala/proxy/address"));
            ret.Add("username", KXmlTools.getElement(path, "/kabala/proxy/username"));
            ret.Add("password", KXmlTools.getElement(path, "/kabala/proxy/password"));
            return ret;
        }
        /// <summary>
        /// Copies stored settings into globals. DriverCacheDir is assigned even when empty.
        /// openexplorer is converted with true as toBool's second argument, in line with getConfig
        /// treating anything but "false" as true.
        /// </summary>
        public static void initParam()
        {

            String path = getKUserPath();
            String loginafter = KXmlTools.getElement(path, "/kabala/driver/loginafter");
            String cachedir = KXmlTools.getElement(path, "/kabala/driver/cachedir");
            String openexplorer = KXmlTools.getElement(path, "/kabala/driver/openexplorer");
            KGlobal.DriverCacheDir = cachedir;
            KGlobal.enableExplorer = KStringTools.toBool(openexplorer, true);
            // An empty loginafter or language keeps whatever KParam already holds.
            if (loginafter != null && loginafter.Length > 0)
            {
                KParam.LoginAfter = loginafter;
            }
            String language = KXmlTools.getElement(path, "/kabala/language");
            if (language != null && language.Length > 0)
            {
                KParam.DefaultLanguage = language;
            }
            // Unlike saveFirstConfig, a value other than "true" leaves KParam.UseProxy untouched
            // instead of setting it to false.
            if(KXmlTools.getElement(path, "/kabala/proxy/useproxy").Equals("true", StringComparison.CurrentCultureIgnoreCase))
            {
                String address = KXmlTools.getElement(path, "/kabala/proxy/address");
                String username = KXmlTools.getElement(path, "/kabala/proxy/username");
                String password = KXmlTools.getElement(path, "/kabala/proxy/password");
                KParam.UseProxy = true;
                KParam.ProxyUrl = address;
                KParam.ProxyUsername = username;
                KParam.ProxyPassword = password;
            }
        }
        /// <summary>
        /// Builds the settings page's JSON: userId and username from the current KabalaSession, the
        /// driver options with their defaults applied, and the sync task list.
        /// </summary>
        public String getConfig()
        {
            Dictionary<String, Object> hashtable = new Dictionary<string, object>();

            String path = getKUserPath();
            String loginafter = KXmlTools.getElement(path, "/kabala/driver/loginafter");
            String openexplorer = KXmlTools.getElement(path, "/kabala/driver/openexplorer");
            String cachedir = KXmlTools.getElement(path, "/kabala/driver/cachedir");
            //默认值
            if (!openexplorer.Equals("false"))
            {
                // Any stored value other than exactly "false" (case-sensitive), including an empty
                // one, is reported as "true".
                openexplorer = "true";
            }
            if (loginafter.Length == 0)
            {
                // An empty stored value falls back to KParam.LoginAfter, which initParam may
                // already have filled from this same element.
                loginafter = KParam.LoginAfter;
            }
            hashtable.Add("userId", KabalaSession.session().userid);
            hashtable.Add("username", KabalaSession.session().username);
            hashtable.Add("loginafter", loginafter);
            hashtable.Add("openexplorer", openexplorer);
            hashtable.Add("cachedir", cachedir);
            // The list is serialized on its own before being added, so "synclist" reaches the
            // consumer as a string that holds JSON, not as a nested array.
            String synclist = KJsonTools.ObjectToJson(ListSyncConfigs());
            hashtable.Add("synclist", synclist);
            return KJsonTools.Map2Json(hashtable);
        }

        public String getDriverName()
        {
            Dictionary<string, Object> dictionary = new Dictionary<String, Object>();
            dictionary.Add("drivername", KLanguage.getValue("k.drivername"));
            return KJsonTools.Map2Json(dictionary);
        }

        public String getLanguage()
        {
            String path = getKUserPath();
            String language = KXmlTools.getElement(path, "/kabala/language");
            // A null or empty stored language falls back to KParam.DefaultLanguage.
            if(language == null || language.Length == 0)
            {
                language = KParam.DefaultLanguage;
            }
            return language;
        }

        public bool isBootstart()
        {
            String path = getKUserPath();
            // True only when the stored bootstart element equals "true", ignoring case.
            return KXmlTools.getElement(path, "/kabala/driver/bootstart").Equals("true", StringComparison.CurrentCultureIgnoreCase);
        }

        public String getKabalaVersion()
        {
            // Reads the version from config/version.xml next to the executable, not from user.xml.
            return KXmlTools.getElement(KCommonTools.getExeParentPath()+ "/config/version.xml", "/KabalaDriver/Version");
        }

        /// <summary>
        /// Inserts a sync task when id is empty, otherwise updates it, after two overlap checks. It
        /// returns JSON with code 0 and the stored row as data, or code 1 and a msg. Any exception
        /// inside the try, including a database error, is logged and becomes code 1 with its
        /// message.
        /// </summary>
        public static string UpsetSyncConfig(String id, String localPath, String spacePath, int status, String ignoreType, String syncType)
        {
            Dictionary<String, Object> hashtable = new Dictionary<String, Object>();
            Dictionary<String, Object> sync = new Dictionary<String, Object>();
            String msg = "";
            // Normalized before both checks and before storing, so comparisons and the stored
            // localPath use the ParsePath form.
            localPath = KStringTools.ParsePath(localPath);
            try
            {   //验重
                //验重1 相同的localPath不得存在
                Dictionary<String, Object> dbSet = FileSyncDatabase.QueryFileSyncFromPath(localPath);
                // A task already on the same path rejects an insert. It also rejects an update of
                // a different task, with ids compared ignoring case. Updating the task that owns
                // the path passes.
                if (dbSet != null && dbSet.Count > 0)
                {
                    if (id == null || id.Length == 0)
                    {
                        throw new Exception("本地目录已存在同步任务");
                    }
                    else if (!id.Equals(dbSet["pk_id"].ToString(), StringComparison.CurrentCultureIgnoreCase))
                    {
                        throw new Exception("本地目录已存在同步任务");
                    }
                }
                //验重2 上下级目录不得存在同步任务
                List<Dictionary<String, Object>> list = ListSyncConfigs();
                // Rejects nesting in either direction. For a new /a/b with an existing /a, "/a/b"
                // starts with "/a/", so it fails as a parent. An existing /a/bc does not start
                // with "/a/b/", so folders that only share a name prefix are allowed.
                foreach (Dictionary<String, Object> sy in list)
                {
                    String dblocalpath = sy["localPath"].ToString();
                    if (dblocalpath.StartsWith(localPath + "/"))
                    {
                        throw new Exception("该路径的子目录存在同步任务");
                    }
                    if (localPath.StartsWith(dblocalpath+"/"))
                    {
                        throw new Exception("该路径的上级目录存在同步任务");
                    }

                }





                if (id == null || id.Length == 0)
                {
                    // InsertFileSync returns the new id, which the re-read below needs.
                    id = FileSyncDatabase.InsertFileSync(id, localPath, spacePath, status, ignoreType, syncType);
                }
                else
                {
                    FileSyncDatabase.UpdateFileSync(id, localPath, spacePath, status, ignoreType, syncType);
                }
                // The response is rebuilt from the row as stored, not from the arguments, and then
                // the FileSyncStatus entries for localPath are reset.
                hashtable = WrapperConfig(FileSyncDatabase.QueryFileSyncFromId(id));
                FileSyncStatus.RemoveAllDirStatus(localPath);
            }
            catch (Exception e)
            {
                KLogs.error(e, "addSync");
                msg = e.Message;
            }
            if (msg.Length > 0)
            {
                sync.Add("code", 1);
                sync.Add("msg", msg);
            }
            else
            {
                sync.Add("code", 0);
                sync.Add("data", hashtable);
            }
            return KJsonTools.ObjectToJson(sync);
        }

        /// <summary>
        /// Errors are logged, not thrown. If WrapperConfig fails partway, the rows converted so far
        /// are still returned.
        /// </summary>
        public static List<Dictionary<String, Object>> ListSyncConfigs()
        {
            List<Dictionary<String, Object>> synclist = new List<Dictionary<string, object>>();
            try
            {
                //读取数据库
                List<Dictionary<String, Object>> fileSyncs = FileSyncDatabase.ListFileSyncs();
                if (fileSyncs != null && fileSyncs.Count > 0)
                {
                    foreach (Dictionary<String, Object> dbmap in fileSyncs)
                    {
                        synclist.Add(WrapperConfig(dbmap));
                    }
                }
            }
            catch (Exception e)
            {
                KLogs.error(e, "获取文件夹同步策略失败");
            }
            
            return synclist;
        }

        /// <summary>
        /// Maps database column names to the keys used in JSON, with status parsed to an int. A
        /// missing column or a non-numeric status throws.
        /// </summary>
        private static Dictionary<String, Object> WrapperConfig(Dictionary<String, Object> dbConfig)
        {

            Dictionary<String, Object> hashtable = new Dictionary<String, Object>();

            hashtable.Add("id", dbConfig["pk_id"].ToString());
            hashtable.Add("localPath", dbConfig["tx_localpath"].ToString());
            hashtable.Add("spacePath", dbConfig["tx_spacepath"].ToString());
            hashtable.Add("status", int.Parse(dbConfig["i_status"].ToString()));
            hashtable.Add("ignoreType", dbConfig["tx_ignoretype"].ToString());
            hashtable.Add("syncType", dbConfig["tx_syncType"].ToString());
            return hashtable;
        }

        /// <summary>
        /// Returns false when the delete throws, logging the id; otherwise returns true.
        /// </summary>
        public static bool DeleteSyncConfig(String id)
        {
            bool ret = false;
            try
            {
                FileSyncDatabase.DeleteFileSyncById(id);
                ret = true;
            }
            catch (Exception e)
            {
                KLogs.error(e, "文件夹同步策略删除失败", id);
            }
            return ret;
        }
    }
}
