/*
 * Draws a full-window placeholder: a dark red gradient header with a gold rule, the executable's
 * icon small in the header and large in the centre, the upper-cased title and a status line. Pixel
 * sizes scale by g.DpiX / 96, so at 144 DPI the 62-pixel header becomes 93 pixels.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/* Lop phu tren cua so chinh trong luc WebView2 khoi dong: header + bieu tuong + ten phan mem + dong trang thai. */
internal class Splash : Control
{
    public Splash()
    {
        // UserPaint with double buffering and ResizeRedraw makes the whole control repaint from
        // OnPaint without flicker whenever its size changes.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.FromArgb(247, 244, 238);
        Dock = DockStyle.Fill;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        if (Width <= 0 || Height <= 0) return;

        float dpi = g.DpiX / 96f;
        int headerH = (int)(62 * dpi);
        using (LinearGradientBrush grad = new LinearGradientBrush(
                   new Rectangle(0, 0, Width, headerH),
                   Color.FromArgb(104, 16, 19), Color.FromArgb(169, 42, 38), 0f))
            g.FillRectangle(grad, 0, 0, Width, headerH);
        using (SolidBrush gold = new SolidBrush(Color.FromArgb(201, 151, 58)))
            g.FillRectangle(gold, 0, headerH, Width, Math.Max(2, (int)(2 * dpi)));

        int iconSize = (int)(44 * dpi);
        // The 256 by 256 request picks the largest icon frame, so the scaled drawings stay sharp.
        // The icon is extracted again on every paint.
        using (Icon assoc = Icon.ExtractAssociatedIcon(Application.ExecutablePath))
        using (Icon ico = new Icon(assoc, 256, 256))
        using (Bitmap bmp = ico.ToBitmap())
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(bmp, (int)(18 * dpi), (headerH - iconSize) / 2, iconSize, iconSize);
            // The large icon is twice the header size and centred horizontally, and its bottom
            // edge sits exactly at mid-height. The status text starts 8 scaled pixels below that
            // point.
            g.DrawImage(bmp, (Width - iconSize * 2) / 2, Height / 2 - iconSize * 2, iconSize * 2, iconSize * 2);
        }
        using (Font titleFont = new Font("Segoe UI", 13.0f, FontStyle.Bold))
            TextRenderer.DrawText(g, Program.Title.ToUpperInvariant(), titleFont,
                new Point((int)(72 * dpi), headerH / 2 - titleFont.Height / 2), Color.White);
        using (Font statusFont = new Font("Segoe UI", 12.0f))
            TextRenderer.DrawText(g, "Đang mở phần mềm…", statusFont,
                new Rectangle(0, Height / 2 + (int)(8 * dpi), Width, statusFont.Height * 2),
                Color.FromArgb(109, 101, 89), TextFormatFlags.HorizontalCenter);
    }
}
