/*
 * The mouse is polled, not hooked. Start records the current position and button state so the
 * first tick reports no stale change, then a 15 ms Windows Forms timer compares each sample with
 * the last. Within one tick the events fire in the order down, move, up. Ticks, and so the events,
 * run on the thread that created the hook and need its message loop. They run only between Start
 * and Stop.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace kabaladriver
{
    /// <summary>
    /// Watches the mouse anywhere on the screen: a timer reads Control.MousePosition and
    /// Control.MouseButtons and raises the events with screen coordinates when the mouse moves or
    /// its left button goes down or up.
    /// </summary>
    public class MyMouseHook
    {
        public event MouseEventHandler OnMouseMoveActivity;
        public event MouseEventHandler OnMouseLeftDownActivity;
        public event MouseEventHandler OnMouseLeftUpActivity;

        private Timer timer = new Timer();
        private Point lastPosition;
        private bool leftDown;

        public MyMouseHook()
        {
            timer.Interval = 15;
            timer.Tick += new EventHandler(timer_Tick);
        }

        public void Start()
        {
            lastPosition = Control.MousePosition;
            leftDown = (Control.MouseButtons & MouseButtons.Left) != 0;
            timer.Start();
        }

        public void Stop()
        {
            timer.Stop();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            Point position = Control.MousePosition;
            bool down = (Control.MouseButtons & MouseButtons.Left) != 0;
            if (down && !leftDown && OnMouseLeftDownActivity != null)
            {
                // A press and release that both fall within one 15 ms interval are missed, since
                // only the state at each tick is compared.
                OnMouseLeftDownActivity(this, new MouseEventArgs(MouseButtons.Left, 1, position.X, position.Y, 0));
            }
            if (position != lastPosition && OnMouseMoveActivity != null)
            {
                OnMouseMoveActivity(this, new MouseEventArgs(down ? MouseButtons.Left : MouseButtons.None, 0, position.X, position.Y, 0));
            }
            if (!down && leftDown && OnMouseLeftUpActivity != null)
            {
                OnMouseLeftUpActivity(this, new MouseEventArgs(MouseButtons.Left, 1, position.X, position.Y, 0));
            }
            lastPosition = position;
            leftDown = down;
        }
    }
}
