using kabaladriver.dokan;

namespace kabaladriver.transfer
{
    /// <summary>
    /// Transfer jobs started from outside the drive, such as the explorer context menu.
    /// </summary>
    public class KabalaUI
    {
        /// <summary>
        /// Uploads local files and folders into a cloud folder, with the job's progress and
        /// conflict windows, as a paste into the drive does.
        /// </summary>
        public static void LanuchUpload(string spacepath, string[] paths)
        {
            KabalaSystemUI.DoUploads(paths, spacepath);
        }
    }
}
