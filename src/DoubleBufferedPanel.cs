using System;
using System.Windows.Forms;

namespace BelriFen
{
    internal sealed class DoubleBufferedPanel : Panel
    {
        public DoubleBufferedPanel()
        {
            DoubleBuffered = true;

            // Selectable lets Focus() succeed, which a plain Panel does not allow.
            SetStyle(ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.UserPaint
                   | ControlStyles.Selectable
                   | ControlStyles.OptimizedDoubleBuffer, true);

            UpdateStyles();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);

            // Ensure this panel is focused when mouse hovers over plots
            Form form = FindForm();
            // Focus is taken on hover only while this panel's own form is the active window.
            // Moving the mouse over a plot therefore never pulls focus from another form or
            // application.
            if (form != null && Form.ActiveForm == form && !Focused)
            {
                Focus();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // Ensure this panel is focused when clicked
            // This helps with Alt+key combinations
            if (!Focused)
            {
                Focus();
            }
        }
    }
}
