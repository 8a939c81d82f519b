/*
 * Converts between four path forms. These are the drive-letter path on K:, the drive-relative
 * path, the cache path under the work directory and the cloud space path. Each space flagged
 * DESKTOP appears as a top-level folder named after its spacename, and its spaceroot is the prefix
 * of its space paths. Drive-to-space conversion resolves one segment at a time through the space
 * listings and caches each full result under "SFD_" plus the path. Local-to-space conversion cuts
 * off the work-directory prefix and reuses that walk.
 */
using com.zalsalio.kabala.commons;
using DokanNet;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.ui;
using System;
using System.Collections.Generic;

namespace kabaladriver.dokan
{
    class DokanPath
    {


        /// <summary>
        /// Fixed drive letter, without a trailing separator.
        /// </summary>
        public static String GetDokanDriver()
        {
           return "K:";
        }

        public static string GetDokanRecycledDirectory()
        {
            // The recycle folder lives inside the work directory, so InDokanWorkDirectory is also
            // true for recycled items.
            return KFileTools.parsePath(GetDokanWorkDirectory() + "/.recycled");
        }
        public static string GetDokanWorkDirectory()
        {
            // KGlobal.DriverCacheDir wins when it is set. Otherwise the account work home plus
            // "/savedir/driver" is used.
            if (null == KGlobal.DriverCacheDir || KGlobal.DriverCacheDir.Length == 0)
            {
                return KFileTools.parsePath(commons.KUserProfile.GetAccountWorkHome()+"/savedir/driver");
            }
            else
            {
                return KFileTools.parsePath(KGlobal.DriverCacheDir);
            }
        }
        public static bool InDokanRecycled(string localpath)
        {
            if (null == localpath || localpath.Length == 0)
            {
                return false;
            }
            // The trailing "/" means only paths inside the recycle folder match, and the folder
            // path itself returns false.
            string driverWorkDir = GetDokanRecycledDirectory() +"/";//虚拟磁盘驱动器工作空间
            if (localpath.StartsWith(driverWorkDir, StringComparison.CurrentCultureIgnoreCase))
            {                
                return true;
            }
            return false;
        }
        public static bool InDokanWorkDirectory(string localpath)
        {
            if (null == localpath || localpath.Length == 0)
            {
                return false;
            }
            // The appended "/" stops a sibling such as ".../driver2" from matching. The directory
            // itself is accepted by the equality check below, and both comparisons ignore case.
            string driverWorkDir = DokanPath.GetDokanWorkDirectory() +"/";//虚拟磁盘驱动器工作空间
            if (localpath.StartsWith(driverWorkDir, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
            if( localpath.Equals(DokanPath.GetDokanWorkDirectory(), StringComparison.CurrentCultureIgnoreCase)) { 
                return true;
            }
            return false;
        }
        public static bool InDokanVirtual(string virtualpath)
        {
            if (null == virtualpath || virtualpath.Length == 0)
            {
                return false;
            }
            String virtualdriver = DokanPath.GetDokanDriver();//虚拟磁盘驱动器盘符
            // There is no separator after "K:", so any string that begins with "K:" in any case
            // counts as virtual.
            if (virtualpath.StartsWith(virtualdriver, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
            if (virtualpath.Equals(DokanPath.GetDokanDriver(), StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }
        /**
         * 检测Localpath 是不是虚拟盘文件夹条目
         * 即虚拟盘目录
         * ** /
         */
        public static bool IsDokanProgramPath(string localpath)
        {
            // Special case for desktop.ini: it counts when its grandparent is the work directory,
            // that is, when it sits directly inside a space folder. The name and grandparent are
            // compared with KStringTools.eq.
            if (KStringTools.eq(KFileTools.getName(localpath), "desktop.ini"))
            {
               return KStringTools.eq(KFileTools.getParentPath(KFileTools.getParentPath(localpath)), DokanPath.GetDokanWorkDirectory());
            }
            
            // Any other entry counts only when its parent is the work directory, which makes the
            // top-level space folders the program paths.
            if ( KFileTools.getParentPath(localpath).Equals( DokanPath.GetDokanWorkDirectory(),StringComparison.CurrentCultureIgnoreCase) ) {
                return true;
            }
            return false;
        }
        /**
         * 虚拟盘路径转Dokan地址
         * virtualpath: 虚拟盘盘符路径
         * E:/图片 , //火绒桌面图库.ini
         * "E:/图片.lnk",
         * E://小狐狸购物助手_1.1.1.9.exe
         * K:/思迅MIS_4.3.71.3.exe
          * ** /
         */
    public static  String ParseDokanFromVirtual(String virtualpath) {
            if (!InDokanVirtual(virtualpath)) {
                return "";
            }
            // Drops the two-character drive prefix. For example, "K:/docs/a.txt" becomes the
            // parsePath form of "/docs/a.txt". Paths outside the drive give "".
            return KFileTools.parsePath(virtualpath.Substring(2));
    }

    /**
    * 空间路径转换为虚拟盘盘符路径
    * spacepath,e:\home,"tmp://扩展服务文件 - 快捷方式.lnk",home://ffff.ini
    * ** /
    */
    public static  String ParseVirtualFromSpace(String spacepath) {
         // The first DESKTOP space whose root begins the path wins, and that prefix comparison is
         // case-sensitive. The rest is placed under K:/<spacename>/, and a path that no root
         // matches is placed directly under K:/.
         List<SessionSpace> slist = KabalaSession.listspaces(KabalaSpaceflag.DESKTOP);
            for (int i = 0; i < slist.Count; i++)
            {
                if (spacepath.StartsWith(slist[i].spaceroot))
                {
                    return KFileTools.parseDriverPath(GetDokanDriver() +"/"+ slist[i].spacename + "/" + spacepath.Substring(slist[i].spaceroot.Length));
                }
            }
            return KFileTools.parsePath(GetDokanDriver() +"/"+ spacepath);
    }
        /**
         * 虚拟盘Dokan路径转空间路径
         * dokanpath:左侧去掉虚拟盘符的路径 如home://home.ini E:/图片 ,//火绒桌面/图库/dd.ini
         * **/
        public static string ParseSpaceFromDokan(String dokanpath)
        {
            // Anything shorter than two characters after normalisation, such as the drive root,
            // maps to "".
            dokanpath = KFileTools.parsePath(dokanpath);
            

            if (dokanpath.Length < 2)
            {
                return "";
            }


            // Results are cached for 30 seconds, the unit used by the 60-second process-name
            // cache. A rename on the server can take up to that long to show here.
            String key = "SFD_" + dokanpath;
            if (KCacheTools.containsCache(key))
            {
                return KCacheTools.getCache(key).ToString();
            }

            //dokanpath word/abc.docx
            //切分不同的文件段，word ，abc.doocx
            String[] dokansplits = dokanpath.Split(new char[] { '/' });
            //遍历子层级
            String parentpath = "";
            // Index 0 is skipped. For a path beginning with "/" it is the empty segment before the
            // slash. The first real segment is matched to a space name and later ones to child
            // show names. A segment with no match is simply appended to the path.
            for (int i = 1; i < dokansplits.Length; i++)
            {
                //获取空间有路径
                parentpath = GetSpacePathFromSubName(parentpath, dokansplits[i]);
                if (null == parentpath || parentpath.Length <= 0)
                {
                    return "";
                }
            }
            KCacheTools.setCache(key, KFileTools.parsePath(parentpath),30);
            return KFileTools.parsePath(parentpath);
        }

        public static string ParseLocalFromDokan(string dokanpath)
        {
            // No prefix check is made, so any drive-relative path is placed under the work
            // directory.
            return KFileTools.parsePath(GetDokanWorkDirectory() + "/" + dokanpath);
        }

        public static string ParseSpaceFromLocal(string localpath)
        {
            // Expects localpath to begin with the work directory, because the prefix is cut off by
            // length and not compared. A shorter path throws.
            return ParseSpaceFromDokan(KFileTools.parsePath(localpath.Substring(GetDokanWorkDirectory().Length)));
        }
        /**
        * 把空间路径转为本地路径
        * */

       public static String ParseLocalFromSpace(String spacepath) {
            // An exact root match returns the space folder itself. A path under a root is rebuilt
            // from the node's show path, then its path, then the input itself, using the first
            // that is not empty. Unmatched paths give "".
            if (null==spacepath|| spacepath.Length==0)
            {
                return "";
            }
             List<SessionSpace> slist = KabalaSession.listspaces(KabalaSpaceflag.DESKTOP);
            for (int i = 0; i < slist.Count; i++)
            {
                if (spacepath.Equals(slist[i].spaceroot,StringComparison.CurrentCultureIgnoreCase))
                {
                    return GetDokanWorkDirectory() +"/"+ slist[i].spacename;
                }
                if (spacepath.StartsWith(slist[i].spaceroot,StringComparison.CurrentCultureIgnoreCase)) {
                    Spacenode _spacenode = DokanFile.GetSpaceNode(spacepath);

                    string _showpath = spacepath;
                    if (null != _spacenode)
                    {
                        _showpath = _spacenode.showpath;
                        if (null==_showpath || _showpath.Length == 0)
                        {
                            _showpath = _spacenode.path;
                        }
                    }

                    _showpath = KFileTools.parsePath(_showpath);
                    if (_showpath.StartsWith("/"))
                    {
                        _showpath= _showpath.Substring(1);
                    }

                  
                    string localpath = KFileTools.parsePath(GetDokanWorkDirectory()+ "/"+ slist[i].spacename);

                    // Segments of the show path at indexes the root already covers are dropped,
                    // and the rest are appended under <work>/<spacename>. For example, a root that
                    // splits into 3 segments and a show path that splits into 5 add segments 3 and
                    // 4.
                    int rootlayer = slist[i].spaceroot.Split(new char[] { '/' }).Length;
                    string[] spllist = _showpath.Split(new char[] { '/' });
                    if (spllist.Length > rootlayer)
                    {
                        //需要拼接盘符下的子级目录层级到路径中
                        for (int w = slist[i].spaceroot.Split(new char[] { '/' }).Length; w < spllist.Length; w++)
                        {
                            localpath = localpath + "/" + spllist[w];
                        }
                    }
                    
                    return localpath;
                }
            }
            return "";
        }
        /**
         * 虚拟盘符路径转换为space空间路径显示 
         * virtualpath 虚拟盘符下 "E:/图片"
         * return 返回home://图片
         * ** /
         */
        public static  String ParseSpaceFromVirtual(String virtualpath) {
            // Chains drive-to-relative and relative-to-space. A path outside K: becomes "", and
            // ParseSpaceFromDokan turns that into "".
            return KFileTools.parsePath(ParseSpaceFromDokan(ParseDokanFromVirtual(virtualpath)));
        }
    /**
     * 虚拟盘符路径对应的本地路径位置
     * virtualpath 虚拟盘符下 "E:/图片"
     * return 返回本地路径，如D://work/savedir/photo
     * ** /
     */
    public static  String ParseLocalFromVirtual(String virtualpath) {
            return KStringTools.ParsePath(GetDokanWorkDirectory() +"/"+ ParseDokanFromVirtual(virtualpath));
        }
        /**
        * 获得dirpath下sublayer层次的文件名filename的空间路径
        *并在缓存中创建对应节点。
        *
        * @param dirpath  空间路径
        * @param filename 待查找的名称(层级index元素)
        * ** /
        */

        private static String GetSpacePathFromSubName(String dirpath, String filename) {
        // An empty or one-character parent means the first segment, which is looked up among the
        // DESKTOP space names. A deeper segment is matched, case-sensitively, against the show
        // names of the parent's children.
        if (null == dirpath || dirpath.Length < 2)
            {
                //顶层目录(表面下面是虚拟盘的结果列表工作目录)
                List<SessionSpace> slist = KabalaSession.listspaces(KabalaSpaceflag.DESKTOP);
                for (int i = 0; i < slist.Count; i++)
                {
                    if (slist[i].spacename.Equals(filename))
                    {
                        return slist[i].spaceroot;
                    }
                }
            }
            else
            {
                List<Spacenode> spl = DokanFile.ListChildrenFromSpace(dirpath);

                if (null !=spl && spl.Count>0)
                {
                    for (int i = 0; i < spl.Count; i++)
                    {
                        if (spl[i].getShowName().Equals(filename))
                        {
                            return spl[i].path;
                        }
                    }
                }
            }

          
            // Fallback when nothing matches: the segment is joined onto the parent. The walk
            // therefore still yields a path for an item the listings do not show yet.
            return KFileTools.parsePath(dirpath + "/" + filename);
                  }


    }
}
