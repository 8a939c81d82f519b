using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using commons;
using com.zalsalio.kabala.commons;
using kabala.sdk.upload;
using Microsoft.Win32;

namespace kabala.sdk.components
{
    public partial class ProcessWindow : Form
    {
        private string m_downloadurl = "";
        private string m_localpath = "";
        private long l_size = 0;
        private bool b_isOpen = false;
        private ProgressBar progressUI = null;
        private long currentsize = 0;
        private KabalaDownload download = null;
        private bool isover = false;
        private Form form;

        public ProcessWindow() : this("","",-1, false)
        {
        }

        public ProcessWindow(string localpath, string downloadurl, long size): this(localpath, downloadurl, size, false)
        {
            
        }

        /// <summary>
        /// Starts the transfer on a worker thread once the window is shown, so that the worker can
        /// always hand its progress and result to the window's thread, and only when the URL is
        /// non-empty. With an empty URL the window just shows and nothing closes it on its own.
        /// </summary>
        public ProcessWindow(string localpath, string downloadurl, long size, bool isopen) 
        {
            InitializeComponent();

            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = KLanguage.getValue("k.loading");
            var logoPath = KCommonTools.getExeParentPath() +"/logo.ico";
            if (KFileTools.isFile(logoPath))
            {
                this.Icon = Icon.ExtractAssociatedIcon(logoPath);
            }

            // While a transfer is running, closing only sets the stop flag and is vetoed. The
            // worker thread then closes the form itself once download returns.
            this.FormClosing += new FormClosingEventHandler(ProcessWindow_FormClosing);
            this.TopMost = true;
            this.BringToFront();
            this.DialogResult = DialogResult.None;
            progressUI = this.progressBar1;
            progressUI.Style = ProgressBarStyle.Continuous;
            progressUI.Maximum = 100;
            m_localpath = localpath;
            m_downloadurl = downloadurl;
            b_isOpen = isopen;
            l_size = size;
            // Kept so the worker thread's finally block can close and dispose this window.
            form = this;
            if (null != downloadurl && downloadurl.Length > 0)
            {
                Thread t = new Thread(doDownloadUrl);
                this.Shown += delegate { t.Start(); };
            }
            KLogs.info("[ProcessWindow] 窗口创建", m_localpath, m_downloadurl, l_size, b_isOpen);
        }

        private void ProcessWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (null != download && !isover) {
                KLogs.info("[ProcessWindow] 标记传输任务终止", m_localpath, m_downloadurl);
                download.setStop(true);
                e.Cancel = true;
            }
        }

        public void setTitle(String title)
        {
            this.Text = title;
        }

        /// <summary>
        /// Clamps to 0..100. For example, -5 becomes 0 and 250 becomes 100.
        /// </summary>
        public void setProgress(int position)
        {
            if (position < 1)
            {
                position = 0;
            }
            if (position > 100)
            {
                position = 100;
            }
            progressUI.Value = position;

            progressUI.Update();
        }

        void doDownloadUrl()
        {
            // Given to the window on its own thread when it closes.
            DialogResult result = DialogResult.None;
            try
            {
                KLogs.info("[ProcessWindow] 启动下载任务", m_localpath, m_downloadurl);

                // Only when the file will be opened afterwards: an extension with no key under
                // HKEY_CLASSES_ROOT counts as an unknown type, and the user may cancel.
                if (b_isOpen)
                {
                    RegistryKey classesRoot = Registry.ClassesRoot;
                    string extension = Path.GetExtension(m_localpath);
                    RegistryKey regKey = classesRoot.OpenSubKey(extension);
                    if (null == regKey)
                    {
                        if (MessageBox.Show(KLanguage.getValue("k.1001"), KLanguage.getValue("k.1002"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.Cancel)
                        {
                            KLogs.info("[ProcessWindow] 用户取消未知文件类型", m_localpath);
                            result = DialogResult.Cancel;
                            // Returning still runs the finally block, which closes the window with
                            // the Cancel result.
                            return;
                        }
                    }
                }

                // A size of 0 skips the transfer and just creates an empty file. Any other size,
                // including the -1 of the default constructor, goes to download.
                if (l_size == 0)
                {
                    KLogs.info("[ProcessWindow] 创建空文件", m_localpath);
                    KFileTools.createEmptyFile(m_localpath);
                    result = DialogResult.OK;
                }
                else
                {
                    KabalaUploader.ProgressEventReportDelegate prdeletegate  = (sender, args) =>
                    {
                        currentsize = args.dataread;
                        // Percent done. For example, 512 of 2048 bytes gives 25. Values above 100
                        // are capped.
                        var cur = (int)(currentsize * 100/ args.datasize);
                        form.BeginInvoke((MethodInvoker)delegate
                        {
                            if (cur > 100)
                            {
                                progressUI.Value = 100;
                            }
                            else
                            {
                                progressUI.Value = cur;
                            }
                            progressUI.Update();
                        });
                    };
                    KLogs.info("[ProcessWindow] 下载开始", m_localpath, m_downloadurl);
                    download = new KabalaDownload();
                    int state = download.download(m_localpath, m_downloadurl, l_size, prdeletegate, 3, true, "");
                    // Must be set before the finally block calls Close. Otherwise the FormClosing
                    // handler sees a running transfer and cancels the close.
                    isover = true;
                    if (state == KabalaDownload.DOWNLOAD_ABORT)
                    {
                        KLogs.info("[ProcessWindow] 传输被外部终止", m_localpath, m_downloadurl, l_size);
                        result = DialogResult.Abort;
                    }
                    else
                    {
                        // Any state other than abort is judged by the size on disk. A mismatch
                        // reports Retry to the caller.
                        long localSize = KFileTools.getFileSize(m_localpath);
                        if (localSize != l_size)
                        {
                            result = DialogResult.Retry;
                            KLogs.info("[ProcessWindow] 传输大小不一致", state, m_localpath, m_downloadurl, localSize + "/" + l_size);
                        }
                        else
                        {
                            form.BeginInvoke((MethodInvoker)delegate { progressUI.Value = 100; });
                            result = DialogResult.OK;
                            KLogs.info("[ProcessWindow] 传输成功结束", state, m_localpath, m_downloadurl, l_size);

                        }
                    }
                }
                // Only an OK result opens the file, and that includes a freshly created empty
                // file.
                if (b_isOpen && result == DialogResult.OK) 
                {
                    form.BeginInvoke((MethodInvoker)delegate { this.Text = KLanguage.getValue("k.1003"); });
                    Process myProcess = new Process();  
                    myProcess.StartInfo.FileName = m_localpath;  
                    // Starting with the file itself as FileName and the Open verb launches the
                    // application associated with its type.
                    myProcess.StartInfo.Verb = "Open";
                    myProcess.StartInfo.CreateNoWindow = true;
     
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Maximized;
                    myProcess.Start();
                    KLogs.info("[ProcessWindow] 打开本地文件", m_localpath);
                }
                // Holds the window for 500 ms before the finally block closes it.
                Thread.Sleep(500);
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }finally
            {
                // Runs on every path, including user cancel and exceptions, so the window is
                // always closed and disposed here. Errors are only logged.
                try {
                    if (form != null)
                    {
                        KLogs.info("processwindow 关闭窗口");
                        // Once shown, the window is closed on its own thread, as the other
                        // transfer dialogs close themselves: closed from this thread while
                        // ShowDialog sets it up, it never leaves its modal loop under Mono.
                        MethodInvoker close = delegate
                        {
                            form.DialogResult = result;
                            form.Close();
                            form.Dispose();
                        };
                        if (form.IsHandleCreated)
                        {
                            form.BeginInvoke(close);
                        }
                        else
                        {
                            close();
                        }
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
                KLogs.info("[ProcessWindow] 下载任务处理结束", m_localpath, m_downloadurl);
            }
        }
    }
}
