/*
 * Holds translated UI strings for the three supported languages and looks them up by key for the
 * current language. initLanguage checks the requested tag against Languages and makes it current.
 * It then loads the .ini file of every supported language from the install directory's language
 * folder into LanguagesMap, so setCurrentLanage can switch later without reloading. getValue
 * returns the current language's text for a key, falling back to the key itself, and the overloads
 * pass that text to String.Format.
 */
using com.zalsalio.kabala.commons;
using System;
using System.Collections.Generic;

namespace commons
{
    /// <summary>
    /// 多国语言 通用类
    /// 统一管理多国语言包
    /// </summary>
    public class KLanguage
    {
        //可切换的语言类型
        public static string[][] Languages = {
            new string[2]{"zh_cn","简体中文"},
        new string[2]{"zh_tw","繁体中文"},
        new string[2]{"en_us","英语"}
    };

        //当前应用的语言
        public static string CurrentLanguage = "";

        //保存的所有语言，key为语言标签，value为对应键值对
        public static Dictionary<string, Dictionary<string, String>> LanguagesMap = new Dictionary<string, Dictionary<string, String>>();

        /// <summary>
        /// 获取支持语言列表
        /// </summary>
        public static string[][] getLanguages()
        {
            return Languages;
        }

        /// <summary>
        /// The first value seen for a language and key wins; later duplicates, including those from
        /// a second initLanguage call, are ignored rather than overwriting.
        /// </summary>
        private static void addLanguagesMap(string language, string key, string value)
        {
            if (LanguagesMap.ContainsKey(language))
            {
                Dictionary<string, string> kvp = LanguagesMap[language];
                if (kvp.ContainsKey(key) == false)
                {
                    kvp.Add(key, value);
                }
            }
            else
            {
                Dictionary<string, string> kvp = new Dictionary<string, string>();
                kvp.Add(key, value);
                LanguagesMap.Add(language, kvp);
            }
        }
        /// <summary>
        /// 初始化语言包
        /// </summary>
        public static void initLanguage(string language)
        {
            initLanguage(KCommonTools.getExeParentPath(), language);
        }
        /// <summary>
        /// 初始化语言包
        /// </summary>
        public static void initLanguage(string installdir, string language)
        {
            bool isok = false;

            // Only tags listed in Languages are accepted; any other value throws before
            // CurrentLanguage changes.
            for (int i = 0; i < Languages.Length; i++)
            {
                if (Languages[i][0].Equals(language))
                {
                    isok = true;
                    break;
                }
            }

            if (isok == false)
            {
                throw new Exception("can not support this language");
            }

            CurrentLanguage = language;

            String language_home = installdir + "/language";

            for (int i = 0; i < Languages.Length; i++)
            {
                try
                {
                    // The tag's underscore becomes a hyphen in the file name, e.g. zh_cn is read
                    // from <installdir>/language/zh-cn.ini; a missing file is skipped.
                    String language_file = language_home + "/" + Languages[i][0].Replace("_", "-") + ".ini";
                    if (KFileTools.isFile(language_file))
                    {
                        string[] lines = System.IO.File.ReadAllLines(language_file);
                        if (lines != null && lines.Length > 0)
                        {
                            foreach (String _line in lines)
                            {
                                string[] kv = _line.Split('=');
                                // Lines with no '=' or with more than one are dropped, so a value
                                // that itself contains '=' is never loaded; keys and values are
                                // trimmed.
                                if (kv != null && kv.Length == 2)
                                {
                                    //保存至LanguagesMap
                                    addLanguagesMap(Languages[i][0], kv[0].Trim(), kv[1].Trim());
                                }
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    // A failure in one language file is logged, and the loop moves on to the next
                    // language.
                    KLogs.error(err);
                }
            }
        }
        /// <summary>
        /// 获取当前应用界面的语言
        /// </summary>
        public static String getCurrentLanage()
        {
            return CurrentLanguage;
        }
        /// <summary>
        /// 设置当前应用界面的语言
        /// </summary>
        public static void setCurrentLanage(string language)
        {
            // Unlike initLanguage, this does not check the tag; an unknown tag just makes getValue
            // return keys unchanged.
            CurrentLanguage = language;
        }

        public static String getValue(string key)
        {
            if (LanguagesMap.ContainsKey(CurrentLanguage))
            {
                Dictionary<string, String> value = LanguagesMap[CurrentLanguage];
                if (value.ContainsKey(key))
                {
                    return value[key];
                }
            }
            return key;
        }
        public static String getValue(string key, string args)
        {
            // The stored text is the format string; e.g. a stored value "Hello {0}" with args "x"
            // gives "Hello x", and a missing key is used as the format itself.
            return String.Format(getValue(key), args);
        }
        public static String getValue(string key, string args, string args1)
        {
            return String.Format(getValue(key), args, args1);
        }
        public static String getValue(string key, string args, string args1, string args2)
        {
            return String.Format(getValue(key), args, args1, args2);
        }
        public static String getValue(string key, object[] args)
        {
            return String.Format(getValue(key), args);
        }
    }
}
