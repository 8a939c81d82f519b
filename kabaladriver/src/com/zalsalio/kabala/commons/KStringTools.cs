/*
 * Static string helpers for parsing numbers and booleans, normalizing file paths, checking and
 * cleaning file names, joining arrays, comparing strings case-insensitively, hashing and
 * URI-escaping. The parse helpers fall back to a default or to -1 instead of throwing. PathName
 * builds on ParsePath, parseNameString checks the same forbidden-character table as isNameString,
 * and toBool compares through eq. Null or empty input is usually answered with an empty string,
 * false or the input itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace com.zalsalio.kabala.commons
{
    /// <summary>
    /// Every member is static; LimitNameStrings is the only shared data.
    /// </summary>
    public class KStringTools
    {
        /// <summary>
        /// The nine characters rejected by isNameString and replaced by parseNameString.
        /// </summary>
        private static string[] LimitNameStrings = new string[] { "\\", "/", ":", "*", "?", "\"", "<", ">", "|" };

        /// <summary>
        /// 随机id
        /// </summary>
        /// <returns></returns>
        public static string randomId()
        {
            // The "N" format gives 32 hex digits with no hyphens or braces.
            return Guid.NewGuid().ToString("N");
        }

        public static bool toBool(string str)
        {
            // Same as the two-argument form with false as the default.
            return toBool(str, false);
        }

        /// <summary>
        /// Only a case-insensitive match of "true" gives true, so "TRUE" is true while "yes" or "1"
        /// is false; null or empty gives def.
        /// </summary>
        public static bool toBool(string str, bool def)
        {
            try
            {
                if (str == null || str.Length == 0)
                    return def;
                return eq(str, "true");
            }
            catch (Exception)
            {
                return def;
            }
        }

        /// <summary>
        /// Any parse failure, including null or an out-of-range value, returns -1, which cannot be
        /// told apart from a real -1.
        /// </summary>
        public static long toLong(string str)
        {
            try
            {
                return long.Parse(str);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Same contract as toLong, but limited to the int range.
        /// </summary>
        public static int toInt(string str)
        {
            try
            {
                return int.Parse(str);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// 返回path 的可用路径
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string ParsePath(string path)
        {
            // Null or empty input returns an empty string.
            if (path == null || !(path.Length > 0))
            {
                return "";
            }
            // Turns every backslash into a forward slash and then collapses runs of slashes, so
            // "C:\\a\\\\b//c" becomes "C:/a/b/c" and a leading double slash also shrinks to one.
            while (path.IndexOf("\\\\") >= 0)
            {
                path = path.Replace("\\\\", "/");
            }

            while (path.IndexOf("\\") >= 0)
            {
                path = path.Replace("\\", "/");
            }

            while (path.IndexOf("//") >= 0)
            {
                path = path.Replace("//", "/");
            }
            return path;
        }

        /// <summary>
        /// 返回文件名称
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string PathName(string path)
        {
            // The last segment comes from the normalized path, so backslashes count as separators
            // too.
            string fpath = ParsePath(path);
            if (fpath.IndexOf("/") >= 0)
                return fpath.Substring(fpath.LastIndexOf("/") + 1);
            // With no separator the original argument is returned unchanged; for null, ParsePath
            // gives "" and this line then returns null.
            return path;
        }

        /// <summary>
        /// 返回文件的扩展名，如果没有返回空字符串，不含有“.”
        /// </summary>
        /// <param name="localPath"></param>
        /// <returns></returns>
        public static string PathExt(string localPath)
        {
            if (localPath == null || localPath.Length == 0)
            {
                return "";
            }

            // The last dot is searched over the whole string, so "a.tar.gz" gives "gz" and "a."
            // gives an empty string.
            int pos = localPath.LastIndexOf(".");
            if (pos >= 0 && pos < localPath.Length - 1)
            {
                return localPath.Substring(pos + 1);
            }
            return "";
        }

        /// <summary>
        /// 返回MD5码
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string ToMD5(string str)
        {
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            // Encoding.Default depends on the platform, so non-ASCII input can hash differently on
            // different runtimes; BitConverter gives uppercase hex pairs joined by hyphens.
            string code = BitConverter.ToString(md5.ComputeHash(Encoding.Default.GetBytes(str)));
            // Removing the hyphens leaves 32 uppercase hex characters.
            return code.Replace("-", "");
        }


        /// <summary>
        /// 返回大小的字符串表示
        /// </summary>
        /// <param name="filesize"></param>
        /// <returns></returns>
        public static string formatSize(long filesize)
        {
            // Negative sizes print as "0" with no unit; each step divides by a power of 1024, so
            // 1536 gives "1.50 KB" and 1023 gives "1023 B".
            if (filesize < 0)
            {
                return "0";
            }
            else if (filesize >= 1024 * 1024 * 1024)
            {
                return string.Format("{0:0.00} GB", filesize / (1024.0 * 1024 * 1024));
            }
            else if (filesize >= 1024 * 1024)
            {
                return string.Format("{0:0.00} MB", filesize / (1024.0 * 1024));
            }
            else if (filesize >= 1024)
            {
                return string.Format("{0:0.00} KB", (filesize / (1024.0)));
            }
            else
            {
                return string.Format("{0:0} B", filesize);
            }
        }


        /// <summary>
        /// 判断字符串数组中是否存在某个字符串
        /// </summary>
        /// <param name="str"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public static bool stringExit(string[] str, string param)
        {
            // Comparison ignores case under the current culture; null entries in the array are
            // skipped.
            if (str == null || str.Length <= 0 || param == null)
            {
                return false;
            }

            foreach (string data in str)
            {
                if (data != null && data.Equals(param, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 判断文件名的合法性 
        /// </summary>
        /// <param name="sName"></param>
        /// <returns></returns>
        public static bool isNameString(string sName)
        {
            // Null or empty names are rejected, and so is any name containing one of the
            // LimitNameStrings characters.
            if (sName == null || sName.Length == 0)
            {
                return false;
            }

            for (int index = 0; index < LimitNameStrings.Length; index++)
            {
                if (sName.Contains(LimitNameStrings[index]))
                {
                    return false;
                }
            }
            return true;
        }

        public static string parseNameString(string sName)
        {
            // Replaces each forbidden character with a single space.
            return parseNameString(sName, " ");
        }

        /// <summary>
        /// 替换掉非法字符
        /// </summary>
        /// <param name="sName"></param>
        /// <returns></returns>
        public static string parseNameString(string sName, string defaultValue)
        {
            // Null or empty input gives an empty string rather than defaultValue.
            if (sName == null || sName.Length == 0)
            {
                return "";
            }

            // Each forbidden string is replaced in turn, so "a:b?c" with the default becomes "a b
            // c".
            for (int index = 0; index < LimitNameStrings.Length; index++)
            {
                if (sName.Contains(LimitNameStrings[index]))
                {
                    while (sName.Contains(LimitNameStrings[index]))
                    {
                        sName = sName.Replace(LimitNameStrings[index], defaultValue);
                    }

                }
            }
            return sName;
        }


        public static string list2string(List<string> list, string str)
        {
            // Joins the list items with the given separator, as strings2string does.
            return strings2string(list.ToArray(), str);
        }

        /// <summary>
        /// Appends a separator after every item and then cuts the final one, so { "a", "b" } with
        /// "," builds "a,b," and returns "a,b".
        /// </summary>
        public static string strings2string(string[] data, string str)
        {
            if (data == null || data.Length == 0)
                return "";
            StringBuilder sbuilder = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sbuilder.Append(data[i]).Append(str);
            }
            string tmp = sbuilder.ToString();
            return tmp.Substring(0, tmp.Length - str.Length);
        }


        /// <summary>
        /// 比较两个字符串是否相等，不区分大小写
        /// </summary>
        /// <param name="s1"></param>
        /// <param name="s2"></param>
        /// <returns></returns>
        public static bool eq(string s1, string s2)
        {
            // Two nulls or two empty strings are equal; a null compared with any non-null string
            // is not.
            if (s1 == null && s2 == null)
                return true;
            else if (s1 != null && s1.Length == 0 && s2 != null && s2.Length == 0)
            {
                return true;
            }
            else
                return s1 != null && s1.Equals(s2, StringComparison.CurrentCultureIgnoreCase);
        }


        /// <summary>
        /// 切割数据，用来发http请求
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string escapHttpdata(string data)
        {
            // Null or empty input is returned as it came.
            if (data == null || data.Length == 0)
            { return data; }
            int len = data.Length;
            // Pieces of 2048 characters are escaped one at a time to stay under
            // Uri.EscapeDataString length limits. A piece never ends between the two halves of a
            // surrogate pair: it takes the low half along, and the next piece starts after it.
            int puiece = 2048;
            // Input of 2048 characters or fewer is escaped in one call.
            if (data.Length <= puiece)
            {
                return Uri.EscapeDataString(data);
            }

            int fullPieces = data.Length / puiece;
            StringBuilder sd = new StringBuilder();
            // The loop runs fullPieces+1 times; when the length is an exact multiple of 2048 the last
            // piece is empty. For example 4096 characters gives pieces of 2048, 2048 and 0.
            for (int i = 0; i <= fullPieces; i++)
            {
                // pos is the number of characters left from the start of piece i.
                int pos = len - i * puiece;
                string tmp = "";
                if (pos > puiece)
                {
                    // pos > 2048 guarantees that index (i + 1) * 2048 exists, so checking it for a
                    // low surrogate is in range.
                    tmp = data.Substring(i * puiece, char.IsLowSurrogate(data[(i + 1) * puiece]) ? puiece + 1 : puiece);
                }
                else
                {
                    tmp = data.Substring(i * puiece, pos);
                }
                // Drops the low surrogate that the previous piece already took, so that character
                // is not escaped twice.
                if (i > 0 && tmp.Length > 0 && char.IsLowSurrogate(tmp[0]))
                {
                    tmp = tmp.Substring(1);
                }
                sd.Append(Uri.EscapeDataString(tmp));
            }
            return sd.ToString();
        }


    }
}
