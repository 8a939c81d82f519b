/*
 * Holds process-wide static state for the driver, with helpers for sync logging, labelling queued
 * sync operations, and deciding which local files sync skips. The fields are public statics with
 * no locking. ConfigManager.initParam sets DriverCacheDir and enableExplorer.
 */
using commons;
using System;
using System.Security.Cryptography.X509Certificates;
using com.zalsalio.kabala.commons;
using System.Windows.Forms;
using kabala.sdk;

namespace kabaladriver
{
    class KGlobal
    {
        /// <summary>
        /// Separate named loggers keep sync output ("synclogs") apart from file-watcher output
        /// ("watchlogs").
        /// </summary>
        public static KLogger getSyncLogger()
        {
            return KLogger.getLogger("synclogs");
        }
        public static KLogger getWatcherLogger()
        {
            return KLogger.getLogger("watchlogs");
        }
        /*
         * 启动状态
         */
        public static String sessionLoginId = "";

        public static LoginWindow loginWindow = null;

        public static MainWindow mainWindow = null;

        public static bool startupOnBoot = false;

        public static String DriverCacheDir = "";

        public static bool enableExplorer = true;

        /// <summary>
        /// String codes for the action taken after login, kept as strings rather than an enum.
        /// </summary>
        public static string LoginAterOp_OpenExplorer = "0";
        public static string LoginAterOp_OpenWeb = "1";
        public static string LoginAterOp_DoNothing = "2";

        /// <summary>
        /// type is a number in string form, cast to ConsumerType. Only CreateDir and RenameDir give
        /// "false" and every other value gives "true". The result is a string, not a bool.
        /// </summary>
        public static String isFile(String type)
        {
            ConsumerType ct = (ConsumerType)(KStringTools.toInt(type));
            if (ct == ConsumerType.CreateDir || ct == ConsumerType.RenameDir)
            {
                return "false";
            }
            else
            {
                return "true";
            }
        }
        /// <summary>
        /// Maps a numeric type string to a localized label. Download and upload share a label with
        /// their Only variants, and types not listed give an empty string.
        /// </summary>
        public static String parseConsumerType(String type)
        {
            ConsumerType ct = (ConsumerType)(KStringTools.toInt(type));
            if (ct == ConsumerType.RenameFile)
            {
                return KLanguage.getValue("k.type.renamefile");
            }
            if (ct == ConsumerType.RenameDir)
            {
                return KLanguage.getValue("k.type.renamedir");
            }
            if (ct == ConsumerType.MoveFile)
            {
                return KLanguage.getValue("k.type.movefile");
            }
            if (ct == ConsumerType.CreateDir)
            {
                return KLanguage.getValue("k.type.createdir");
            }
            if (ct == ConsumerType.DownloadFile || ct == ConsumerType.OnlyDownloadFile)
            {
                return KLanguage.getValue("k.type.download");
            }
            if (ct == ConsumerType.UploadFile || ct == ConsumerType.OnlyUploadFile)
            {
                return KLanguage.getValue("k.type.upload");
            }
            return "";
        }

        /// <summary>
        /// Returns true when sync should skip the path. The checks run in this order: empty path,
        /// the tool's own .kdownload and .kabala files, the account's ignore list, office temporary
        /// files, then hidden or system attributes.
        /// </summary>
        public static bool IsProgramFile(String localPath)
        {
            localPath = KStringTools.ParsePath(localPath);
            if(localPath == null || localPath.Length == 0)
            {
                return true;
            }
            String fileExt = KFileTools.getFileExt(localPath).ToLower();
            String fileName = KFileTools.getName(localPath).ToLower();
            //下载工具生成文件排除
            if (fileName.EndsWith(".kdownload") || fileName.EndsWith(".kabala"))
            {
                return true;
            }
            //从账号策略中获取排除的扩展名进行过滤
            Object ignoreTypesObj =  KabalaSession.getAccessExt("ignoretypes");
            if (ignoreTypesObj != null )
            {
                String ignoreTypes = ignoreTypesObj.ToString();
                if(ignoreTypes.Length > 0)
                {
                    // The account's ignoretypes value is comma separated, and each entry is
                    // compared with the lowercased extension. The special entry "kabalanull"
                    // matches files that have no extension.
                    String[] ignoreTypeList = ignoreTypes.Split(",".ToCharArray());
                    if (KStringTools.stringExit(ignoreTypeList, fileExt))
                    {
                        return true;
                    }
                    if(fileExt.Length == 0 && KStringTools.stringExit(ignoreTypeList, "kabalanull"))
                    {
                        return true;
                    }
                }
            }
            //WPS/OFFICE临时文件
            if (fileName.StartsWith("~") && KStringTools.stringExit(new String[] { "doc", "docx", "ppt", "pptx", "xls", "xlsx", "tmp", "TMP" }, fileExt))
            {
                return true;
            }
            //隐藏文件跳过
            if (KFileTools.isHidden(localPath) || KFileTools.isSystem(localPath))
            {
                return true;
            }
            return false;
        }
    }
}
