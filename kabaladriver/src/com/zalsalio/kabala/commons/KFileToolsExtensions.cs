/*
 * Each method passes the string unchanged to KFileTools' method of the same name and returns its
 * result, so null or odd paths behave exactly as they do there.
 */
namespace com.zalsalio.kabala.commons
{
    /// <summary>
    /// KFileTools' path helpers called on the path itself, e.g. path.getParentPath().
    /// </summary>
    public static class KFileToolsExtensions
    {
        public static string getParentPath(this string path)
        {
            return KFileTools.getParentPath(path);
        }

        public static string getName(this string path)
        {
            return KFileTools.getName(path);
        }

        public static string getFileExt(this string path)
        {
            return KFileTools.getFileExt(path);
        }

        public static string getPureName(this string path)
        {
            return KFileTools.getPureName(path);
        }
    }
}
