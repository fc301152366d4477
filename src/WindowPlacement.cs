/*
 * Restores a form's last size, position and maximised state from a small text file, and writes
 * them back when asked. Apply reads the file through TryRead and accepts the result only if
 * OnSomeScreen finds enough of the top edge on a monitor. Visible then pulls any off-screen part
 * back inside a working area. Without a usable file, Apply centres a DPI-scaled default on the
 * primary screen. Save writes five space-separated invariant-culture integers, the same layout
 * TryRead parses. Constant build and product strings sit alongside.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace MelvoTor
{
    internal static class WindowPlacement
    {
        public static void Apply(Form form)
        {
            // The scale never drops below 1, so at 144 DPI the 420-pixel minimum width becomes
            // 630, while at 96 DPI or lower sizes stay as written.
            float scale = SystemScale();
            form.MinimumSize = new Size(Scaled(420, scale), Scaled(400, scale));
            // Without Manual, the form's start position setting would place the window itself
            // instead of keeping the Bounds set below.
            form.StartPosition = FormStartPosition.Manual;

            Rectangle bounds; bool maximized;
            if (TryRead(out bounds, out maximized) && OnSomeScreen(bounds))
            {
                form.Bounds = Visible(bounds, form.MinimumSize);
                if (maximized) form.WindowState = FormWindowState.Maximized;
                return;
            }

            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            int w = Math.Min(Scaled(1280, scale), work.Width);
            int h = Math.Min(Scaled(800, scale), work.Height);
            // For example, a 1920x1040 work area at scale 1 gives a 1280x800 window at 320,120
            // from the area's origin.
            form.Bounds = new Rectangle(work.X + (work.Width - w) / 2, work.Y + (work.Height - h) / 2, w, h);
        }

        public static void Save(Form form, bool maximized)
        {
            // A maximised window's own Bounds are the work area, not what the user chose — the chosen size lives
            // in RestoreBounds, which is also where un-maximising will return it.
            Save(form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds, maximized);
        }

        public static void Save(Rectangle r, bool maximized)
        {
            // Empty or negative sizes are not written.
            if (r.Width <= 0 || r.Height <= 0) return;
            string text = string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4}", r.X, r.Y, r.Width, r.Height, maximized ? 1 : 0);
            // Only I/O and permission errors are swallowed here; any other exception still
            // propagates.
            try { Directory.CreateDirectory(Paths.Home); File.WriteAllText(Paths.WindowFile, text); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private static bool TryRead(out Rectangle bounds, out bool maximized)
        {
            bounds = Rectangle.Empty; maximized = false;
            try
            {
                if (!File.Exists(Paths.WindowFile)) return false;
                string[] p = File.ReadAllText(Paths.WindowFile).Trim().Split(' ');
                if (p.Length != 5) return false;
                int[] n = new int[5];
                for (int i = 0; i < 5; i++) if (!int.TryParse(p[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out n[i])) return false;
                // The file is rejected if it has a field count other than five, a non-integer
                // field, or a width or height under 100; any exception also counts as having no
                // saved placement.
                if (n[2] < 100 || n[3] < 100) return false;
                bounds = new Rectangle(n[0], n[1], n[2], n[3]);
                // Only a final 1 means maximised.
                maximized = n[4] == 1;
                return true;
            }
            catch (Exception) { return false; }
        }

        private static bool OnSomeScreen(Rectangle r)
        {
            // Only a 32-pixel band along the top edge is tested, and it must overlap one screen's
            // working area by at least 120 by 16 pixels.
            Rectangle band = new Rectangle(r.X, r.Y, r.Width, 32);
            foreach (Screen s in Screen.AllScreens)
            {
                Rectangle i = Rectangle.Intersect(s.WorkingArea, band);
                if (i.Width >= 120 && i.Height >= 16) return true;
            }
            return false;
        }

        private static Rectangle Visible(Rectangle r, Size min)
        {
            // Shrinking by 16 on each side tolerates small overhangs; a 1000x700 window checks
            // only its central 968x668.
            Rectangle checkArea = r.Width > 32 && r.Height > 32 ? Rectangle.Inflate(r, -16, -16) : r;
            long visibleArea = 0;
            foreach (Screen s in Screen.AllScreens)
            {
                Rectangle v = Rectangle.Intersect(s.Bounds, checkArea);
                if (v.Width > 0 && v.Height > 0) visibleArea += (long)v.Width * v.Height;
            }
            // If the screens together cover the inner rectangle, the saved bounds are returned
            // unchanged.
            if (visibleArea >= (long)checkArea.Width * checkArea.Height) return r;

            Rectangle work = Screen.FromRectangle(r).WorkingArea;
            // Size is clamped to the nearest working area but not below the form minimum. The
            // origin is then clamped so the window fits; if the minimum exceeds the area, the
            // origin stays at its left or top.
            int w = Math.Max(Math.Min(r.Width, work.Width), min.Width);
            int h = Math.Max(Math.Min(r.Height, work.Height), min.Height);
            int x = Math.Max(work.Left, Math.Min(r.X, work.Right - w));
            int y = Math.Max(work.Top, Math.Min(r.Y, work.Bottom - h));
            return new Rectangle(x, y, w, h);
        }

        private static float SystemScale()
        {
            // The scale is the desktop's horizontal DPI divided by the 96 DPI baseline.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return Math.Max(1f, g.DpiX / 96f);
        }

        /// <summary>
        /// Rounds to the nearest pixel, so 420 at scale 1.25 gives 525.
        /// </summary>
        private static int Scaled(int size, float scale) { return (int)Math.Round(size * scale); }
    }

    internal static class BuildInfo
    {
        public const string Version = "1.10.0";
        public const string FileVersion = "1.10.0.0";
        public const string Hash = "6d868ab5603796d3";
    }
    internal static class Product
    {
        public const string Name = "MELVOTOR";
        public const string Publisher = "QUAMEDOR";
        public const string Description = "MELVOTOR — Live TV, movies and series";
    }
}
