/*
 * Draws a see-through overlay. The control skips erasing its background and is created with a
 * transparent extended window style. On each paint it fills its whole area with its BackColor at
 * the configured alpha. It can also carry a loading picture placed in its middle. Setting
 * TransparentBG or Alpha repaints it at once.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.ComponentModel;

namespace kabala.ui
{
    [System.Drawing.ToolboxBitmap(typeof(MyOpaqueLayer))]
    public class MyOpaqueLayer : Control
    {
        private System.ComponentModel.Container components = new System.ComponentModel.Container();

        /// <summary>
        /// When true, OnPaint blends BackColor with _alpha; when false it paints BackColor fully
        /// opaque.
        /// </summary>
        private bool _transparentBG = true;

        /// <summary>
        /// Used as the alpha channel by Color.FromArgb in OnPaint, which accepts only 0 to 255.
        /// </summary>
        private int _alpha = 125;

        public MyOpaqueLayer()
            : this(125, true)
        {
        }

        public MyOpaqueLayer(int Alpha, bool IsShowLoadingImage)
        {
            // With Opaque set, WinForms does not erase the background, so whatever lies beneath
            // stays visible under the translucent fill.
            SetStyle(ControlStyles.Opaque, true);
            CreateControl();
            _alpha = Alpha;

            if(IsShowLoadingImage){
                PictureBox loadingPicture = new System.Windows.Forms.PictureBox();
                loadingPicture.BackColor = System.Drawing.Color.White;
                loadingPicture.Image = Properties.Resources.loading;
                loadingPicture.Name = "pictureBox_Loading";
                loadingPicture.Size = new System.Drawing.Size(48, 48);
                loadingPicture.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
                // The offset uses the layer's location and size at construction. AutoSize has
                // already resized the picture to its image, so the image's size is what gets
                // centred.
                System.Drawing.Point center = new System.Drawing.Point(this.Location.X + (this.Width - loadingPicture.Width) / 2,
                    this.Location.Y + (this.Height - loadingPicture.Height) / 2);
                loadingPicture.Location = center;
                // With no anchors the picture moves by half of any later size change, such as
                // docking to fill a parent, so it keeps its offset from the layer's centre.
                loadingPicture.Anchor = System.Windows.Forms.AnchorStyles.None;
                this.Controls.Add(loadingPicture);
            }
        
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {

            //使用这个画笔和画刷，覆盖父控件
            //如果_transparentBG又是false，那么就是使用父控件自己的背景色了。
            Pen pen; SolidBrush bsh;
            if (_transparentBG)
            {
                // For example, Alpha 125 with a black BackColor gives a dark tint about half
                // opaque over what lies below.
                Color c = Color.FromArgb(_alpha, this.BackColor);
                pen = new Pen(c, 0);
                bsh = new SolidBrush(c);
            }
            else
            {
                pen = new Pen(this.BackColor, 0);
                bsh = new SolidBrush(this.BackColor);
            }

            //在画面中覆盖自己背景，因为是基于父控件的背景，所以不用担心背景有色块
            base.OnPaint(e);
            float w = this.Size.Width;
            float h = this.Size.Height;
            e.Graphics.DrawRectangle(pen, 0, 0, w, h);
            e.Graphics.FillRectangle(bsh, 0, 0, w, h);

        }

        protected override CreateParams CreateParams
        {
            get
            {
                //设置窗体的扩展样式和颜色透明色.
                CreateParams cp = base.CreateParams;
                // ORs in WS_EX_TRANSPARENT (0x20) while keeping the base styles, so windows
                // beneath paint first and show through the fill.
                cp.ExStyle |= 0x20;
                return cp;

            }
        }

        /// <summary>
        /// 是否使用透明
        /// 
        /// </summary>
        [CategoryAttribute("MyOpaqueLayer"), DescriptionAttribute("是否使用透明,默认为True")]
        public bool TransparentBG
        {
            get { return _transparentBG; }
            set
            {
                _transparentBG = value;
                // Invalidate schedules a repaint, so the new value shows without waiting for
                // another paint.
                this.Invalidate();
            }
        }

        /// <summary>
        /// 设置透明度
        /// </summary>
        [CategoryAttribute("MyOpaqueLayer"), DescriptionAttribute("设置透明度")]
        public int Alpha
        {
            get { return _alpha; }
            set
            {
                _alpha = value;
                this.Invalidate();
            }

        }
    }
}
