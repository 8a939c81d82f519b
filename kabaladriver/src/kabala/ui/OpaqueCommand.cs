/*
 * Shows and hides one overlay layer per instance. The first show creates it, docks it over the
 * given control and brings it to the front. Later calls only re-enable and re-show it.
 */
using System;
using System.Windows.Forms;

namespace kabala.ui
{
    class OpaqueCommand
    {
        private MyOpaqueLayer m_OpaqueLayer;

        public void ShowOpaqueLayer(Control control, int alpha, bool isShowLoadingImage)
        {
            try
            {
                // The alpha, the loading-image flag and the target control take effect only on the
                // first call. Later calls reuse the layer wherever it was first added.
                if (m_OpaqueLayer == null)
                {
                    m_OpaqueLayer = new MyOpaqueLayer(alpha, isShowLoadingImage);

                    control.Controls.Add(m_OpaqueLayer);
                    m_OpaqueLayer.Dock = DockStyle.Fill;
                    m_OpaqueLayer.BringToFront();
                }
                m_OpaqueLayer.Enabled = true;
                m_OpaqueLayer.Visible = true;
            }
            catch { }

        }

        public void HideOpaqueLayer()
        {
            try
            {
                if (m_OpaqueLayer != null)
                {
                    m_OpaqueLayer.Visible = false;
                    m_OpaqueLayer.Enabled = false;
                }
            }
            catch (Exception)
            {}
        }
    }
}
