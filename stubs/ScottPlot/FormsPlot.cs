// Stand-in for the ScottPlot 4 API, for running the program here.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ScottPlot.Control
{
    /// <summary>
    /// A WinForms control renders its Plot into a bitmap under a lock and keeps that bitmap, with
    /// its data-to-pixel mapping, as the current frame, which it paints unscaled. Mouse events
    /// record the cursor position. Releasing the right button raises RightClicked, and the wheel
    /// zooms the x range about the cursor and then re-renders.
    /// </summary>
    public enum QualityMode { Low, High }

    /// <summary>Only ScrollWheelZoom (with Zoom) changes anything here; there is no drag pan or zoom.</summary>
    public class Configuration
    {
        public bool Pan { get; set; } = true;
        public bool Zoom { get; set; } = true;
        public bool ScrollWheelZoom { get; set; } = true;
        public bool LeftClickDragPan { get; set; } = true;
        public bool RightClickDragZoom { get; set; } = true;
        public bool MiddleClickDragZoom { get; set; } = true;
        public bool DoubleClickBenchmark { get; set; } = true;
        public bool AllowDroppedFramesWhileDragging { get; set; } = true;
        public QualityMode Quality { get; set; } = QualityMode.High;
    }
}

namespace ScottPlot
{
    /// <summary>Shows the last render of its Plot.</summary>
    public class FormsPlot : UserControl
    {
        private readonly object renderLock = new object();
        private readonly object frameLock = new object();
        private Bitmap? frame;
        private Mapping? frameMap;
        private volatile bool rendering;
        private Point mouse;

        public Plot Plot { get; }
        public Control.Configuration Configuration { get; } = new Control.Configuration();

        /// <summary>Raised when the right mouse button is released over the control.</summary>
        public event EventHandler? RightClicked;

        /// <summary>Raised after the user changed the axis limits (mouse-wheel zoom).</summary>
        public event EventHandler? AxesChanged;

        public FormsPlot() : this(new Plot()) { }

        internal FormsPlot(Plot plot)
        {
            Plot = plot;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
            RightClicked += DefaultRightClickEvent;
        }

        /// <summary>Subscribed to RightClicked at start; does nothing.</summary>
        public void DefaultRightClickEvent(object? sender, EventArgs e) { }

        /// <summary>Renders the Plot at the control's size and repaints.</summary>
        public void Refresh(bool lowQuality = false, bool skipIfCurrentlyRendering = false)
        {
            if (skipIfCurrentlyRendering && rendering) return;
            RenderFrame(lowQuality);
            if (IsHandleCreated) Invalidate();
        }

        public override void Refresh()
        {
            RenderFrame(false);
            base.Refresh();
        }

        private void RenderFrame(bool lowQuality)
        {
            lock (renderLock)
            {
                rendering = true;
                try
                {
                    var size = ClientSize;
                    Plot.Resize(size.Width, size.Height);
                    var bmp = Plot.RenderBitmap(size.Width, size.Height,
                        lowQuality || Configuration.Quality == Control.QualityMode.Low, out var map);
                    Bitmap? old;
                    lock (frameLock) { old = frame; frame = bmp; frameMap = map; }
                    old?.Dispose();
                }
                finally { rendering = false; }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            bool stale;
            lock (frameLock) stale = frame == null || frame.Size != ClientSize;
            if (stale && ClientSize.Width > 0 && ClientSize.Height > 0) RenderFrame(false);
            lock (frameLock)
            {
                if (frame != null) e.Graphics.DrawImageUnscaled(frame, 0, 0);
                else e.Graphics.Clear(BackColor);
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e) { }

        /// <summary>Data coordinates under the mouse, by the mapping of the last render.</summary>
        public (double x, double y) GetMouseCoordinates()
        {
            Mapping? map;
            lock (frameLock) map = frameMap;
            if (map == null) return (double.NaN, double.NaN);
            return (map.XData(mouse.X), map.YData(mouse.Y));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            mouse = e.Location;
            base.OnMouseMove(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            mouse = e.Location;
            if (!Focused && CanFocus) Focus();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            mouse = e.Location;
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right) RightClicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only the x limits change here; in ScottPlot the wheel zooms both axes about the cursor.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            mouse = e.Location;
            base.OnMouseWheel(e);
            if (!Configuration.ScrollWheelZoom || !Configuration.Zoom || e.Delta == 0) return;
            Mapping? map;
            lock (frameLock) map = frameMap;
            if (map == null) return;
            double x = map.XData(e.X);
            double factor = Math.Pow(0.85, e.Delta / 120.0);
            double min = x - (x - map.XMin) * factor, max = x + (map.XMax - x) * factor;
            if (!(max - min > 1e-12 * Math.Max(1, Math.Abs(x))) || double.IsInfinity(max - min)) return;
            Plot.SetAxisLimitsX(min, max);
            Refresh(false, false);
            AxesChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) lock (frameLock) { frame?.Dispose(); frame = null; }
            base.Dispose(disposing);
        }
    }

    /// <summary>Window holding a FormsPlot that shows the given Plot.</summary>
    public class FormsPlotViewer : Form
    {
        public FormsPlot formsPlot1;

        public FormsPlotViewer(Plot plot, int windowWidth = 600, int windowHeight = 400, string windowTitle = "ScottPlot Viewer")
        {
            formsPlot1 = new FormsPlot(plot) { Dock = DockStyle.Fill, Name = "formsPlot1" };
            ClientSize = new Size(windowWidth, windowHeight);
            Text = windowTitle;
            Controls.Add(formsPlot1);
        }
    }
}
