/*
 * Draws the program's images at runtime with anti-aliased GDI+ and holds the credential prompt
 * form. CreateAppIcon renders one bitmap per size through DrawAppBitmap, converts each bitmap into
 * an ICO image entry, writes the ICO header, directory and image data into a MemoryStream, and
 * loads an Icon from that stream. The other Create methods each return a new transparent Bitmap,
 * which the caller must dispose. CredentialDialog is a fixed-size modal form. Its Username,
 * Password and SaveCredential properties read the live controls, so they must be read after
 * ShowDialog returns and before the form is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace LanShareScanner
{
    public static class IconFactory
    {
        /// <summary>
        /// Builds an ICO file in memory with one 32-bit image per size, so a single
        /// Icon carries 16, 32, 48 and 64 px versions.
        /// </summary>
        public static Icon CreateAppIcon()
        {
            // The order of this array sets the order of the directory entries and the image data
            // below. The loop pairs sizes[i] with imageBytesList[i] by index.
            int[] sizes = { 16, 32, 48, 64 };
            var bmps = new List<Bitmap>();
            foreach (int s in sizes) bmps.Add(DrawAppBitmap(s));

            using (var icoStream = new MemoryStream())
            {
                int count = bmps.Count;
                // ICONDIR header: a reserved 16-bit zero, then type 1 (icon), both little-endian.
                icoStream.Write(new byte[] { 0, 0, 1, 0 }, 0, 4);
                // BitConverter uses machine byte order, which is little-endian on x86/x64 and
                // matches ICO. Here the count is 4.
                icoStream.Write(BitConverter.GetBytes((short)count), 0, 2);

                var imageBytesList = new List<byte[]>();
                foreach (var bmp in bmps)
                {
                    using (var ms = new MemoryStream())
                    {
                        bmp.Save(ms, ImageFormat.Bmp);
                        // An entry is the 32-bit BMP without its 14-byte file header, its height
                        // doubled for the 1-bit AND mask that follows (all zero: alpha gives the
                        // transparency). Mono's Icon reads only such entries, not PNG ones.
                        var dib = new byte[ms.Length - 14 + (bmp.Width + 31) / 32 * 4 * bmp.Height];
                        // The new array is zero-filled, so the mask bytes past the copied DIB stay
                        // 0. For 16 px each mask row is (16+31)/32*4 = 4 bytes, 64 bytes in all.
                        // For 64 px each row is 8 bytes, 512 in all.
                        Array.Copy(ms.ToArray(), 14, dib, 0, (int)ms.Length - 14);
                        // Offset 8 of the BITMAPINFOHEADER is biHeight, so 16 becomes 32 to cover
                        // both the colour rows and the mask rows.
                        BitConverter.GetBytes(bmp.Height * 2).CopyTo(dib, 8);
                        imageBytesList.Add(dib);
                    }
                    // Only the copied bytes are used after this point, so each source bitmap is
                    // released as soon as it has been converted.
                    bmp.Dispose();
                }

                // A 6-byte ICONDIR plus one 16-byte entry per image. With 4 images, the first
                // image starts at offset 70.
                int dataOffset = 6 + count * 16;
                for (int i = 0; i < count; i++)
                {
                    // sizes[i] matches bmps[i] and imageBytesList[i] because all three were built in
                    // the same order.
                    int s = sizes[i];
                    // In ICO a width or height byte of 0 means 256. None of these sizes reach
                    // that, so the size is stored directly.
                    icoStream.WriteByte((byte)(s >= 256 ? 0 : s));
                    icoStream.WriteByte((byte)(s >= 256 ? 0 : s));
                    // Colour count 0 (no palette), then a reserved zero byte.
                    icoStream.WriteByte(0);
                    icoStream.WriteByte(0);
                    // One colour plane at 32 bits per pixel, matching the DIBs built above.
                    icoStream.Write(BitConverter.GetBytes((short)1), 0, 2);
                    icoStream.Write(BitConverter.GetBytes((short)32), 0, 2);
                    // Each offset is absolute and accumulates the earlier image lengths, so the data
                    // below must be appended in the same order as the entries.
                    icoStream.Write(BitConverter.GetBytes(imageBytesList[i].Length), 0, 4);
                    icoStream.Write(BitConverter.GetBytes(dataOffset), 0, 4);
                    dataOffset += imageBytesList[i].Length;
                }
                // Appended in entry order, so each image begins at the offset recorded for it.
                foreach (var image in imageBytesList) icoStream.Write(image, 0, image.Length);

                // Writing left the position at the end, so the stream is rewound for Icon to read
                // from the start.
                icoStream.Seek(0, SeekOrigin.Begin);
                return new Icon(icoStream);
            }
        }

        /// <summary>
        /// Geometry is laid out on a 32-unit grid and scaled to the requested size. Everything
        /// outside the disc stays fully transparent, which the all-zero ICO mask relies on.
        /// </summary>
        private static Bitmap DrawAppBitmap(int size)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                using (var grad = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Rectangle(0, 0, size, size),
                    Color.FromArgb(0x00, 0xA0, 0xFF),
                    Color.FromArgb(0x00, 0x46, 0xB4),
                    45f))
                {
                    // The disc is inset by 1 px so the outline stroke drawn next is not clipped at
                    // the bitmap edge.
                    g.FillEllipse(grad, 1, 1, size - 2, size - 2);
                }
                // Pen width scales with size but never drops below 1 px: 16 and 32 px get 1, 48 px
                // gets 1.5, and 64 px gets 2.
                using (var pen = new Pen(Color.FromArgb(60, 255, 255, 255), System.Math.Max(1f, size / 32f)))
                {
                    g.DrawEllipse(pen, 1, 1, size - 2, size - 2);
                    g.DrawLine(pen, size / 2, 1, size / 2, size - 1);
                    g.DrawLine(pen, 1, size / 2, size - 1, size / 2);
                    // A full 360° arc across the middle half of the width draws a narrower inner
                    // ellipse, giving the grid a third curve.
                    g.DrawArc(pen, size / 4, 1, size / 2, size - 2, 0, 360);
                }
                float scale = size / 32f;
                // Truncation to int snaps the shape to whole pixels. At 64 px this gives x=10,
                // y=32, w=44, h=24. At 16 px, 2.5 truncates to x=2, with y=8, w=11, h=6.
                int flx = (int)(5 * scale), fly = (int)(16 * scale), flw = (int)(22 * scale), flh = (int)(12 * scale);
                // The outline runs up the left edge, across the tab, slopes down to 30% of the
                // height, and then goes around the body.
                var pts = new PointF[]
                {
                    new PointF(flx, fly + flh * 0.3f),
                    new PointF(flx, fly),
                    new PointF(flx + flw * 0.35f, fly),
                    new PointF(flx + flw * 0.45f, fly + flh * 0.3f),
                    new PointF(flx + flw, fly + flh * 0.3f),
                    new PointF(flx + flw, fly + flh),
                    new PointF(flx, fly + flh)
                };
                using (var br = new SolidBrush(Color.FromArgb(255, 210, 30)))
                    g.FillPolygon(br, pts);
                // The outline pen has a floor of 0.5 px, so small sizes still get a thin edge.
                using (var pen2 = new Pen(Color.FromArgb(200, 150, 0), System.Math.Max(0.5f, size / 48f)))
                    g.DrawPolygon(pen2, pts);
                // At 90° the gradient runs downward from faint white to transparent. Filling only
                // the top half ellipse gives a highlight over the upper part of the disc.
                using (var glow = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Rectangle(0, 0, size, size / 2),
                    Color.FromArgb(50, 255, 255, 255), Color.Transparent, 90f))
                {
                    g.FillEllipse(glow, 1, 1, size - 2, (size - 2) / 2);
                }
            }
            return bmp;
        }

        public static Bitmap CreateNetworkIcon(int size)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                // A 2 px margin on every side. For 16 px the disc is 12 px wide, starting at
                // (2,2), and the grid lines end at the same margin.
                int s = size - 4;
                using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new Rectangle(2, 2, s, s),
                    Color.FromArgb(0, 160, 255), Color.FromArgb(0, 80, 200), 45f))
                    g.FillEllipse(br, 2, 2, s, s);
                using (var pen = new Pen(Color.FromArgb(80, 255, 255, 255), 1f))
                {
                    g.DrawEllipse(pen, 2, 2, s, s);
                    g.DrawLine(pen, size / 2, 2, size / 2, size - 2);
                    g.DrawLine(pen, 2, size / 2, size - 2, size / 2);
                }
            }
            return bmp;
        }

        public static Bitmap CreateFolderIcon(int size, bool isSystem)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                // Only the fill colour depends on isSystem. The brown outline is the same in both
                // cases.
                Color c = isSystem ? Color.FromArgb(160, 160, 160) : Color.FromArgb(255, 200, 40);
                // The folder is defined on a 32-unit grid, so at 16 px every point is halved.
                float s = size / 32f;
                var pts = new PointF[]
                {
                    new PointF(4 * s, 10 * s), new PointF(4 * s, 5 * s),
                    new PointF(12 * s, 5 * s), new PointF(15 * s, 9 * s),
                    new PointF(28 * s, 9 * s), new PointF(28 * s, 27 * s),
                    new PointF(4 * s, 27 * s)
                };
                using (var br = new SolidBrush(c)) g.FillPolygon(br, pts);
                using (var p = new Pen(Color.FromArgb(180, 140, 20), 1f)) g.DrawPolygon(p, pts);
            }
            return bmp;
        }

        public static Bitmap CreateStarIcon(int size, bool filled)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                float cx = size / 2f, cy = size / 2f;
                // For 24 px the outer radius is 10 and the inner radius is 5. The 2 px and 1 px
                // subtractions keep the outline inside the bitmap.
                float outer = size / 2f - 2, inner = size / 4f - 1;
                var pts = new PointF[10];
                for (int i = 0; i < 10; i++)
                {
                    // Ten points 36° apart, alternating outer and inner radius. Point 0 sits at
                    // -90°, where sin is -1, so with y growing downward the first tip points
                    // straight up.
                    double angle = Math.PI * i / 5 - Math.PI / 2;
                    float r = (i % 2 == 0) ? outer : inner;
                    pts[i] = new PointF(cx + r * (float)Math.Cos(angle), cy + r * (float)Math.Sin(angle));
                }
                Color col = filled ? Color.FromArgb(255, 200, 0) : Color.FromArgb(180, 180, 180);
                using (var br = new SolidBrush(col)) g.FillPolygon(br, pts);
                using (var p = new Pen(Color.FromArgb(180, 140, 0), 1f)) g.DrawPolygon(p, pts);
            }
            return bmp;
        }

        public static Bitmap CreateHostnameIcon(int size)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                // Coordinates are on a 24-unit grid. At 48 px, s is 2 and the pens are 3 px wide.
                float s = size / 24f;
                using (var pen = new Pen(Color.FromArgb(60, 130, 200), 1.5f * s))
                {
                    g.DrawRectangle(pen, 2 * s, 2 * s, 20 * s, 14 * s);
                    g.DrawLine(pen, 12 * s, 16 * s, 12 * s, 20 * s);
                    g.DrawLine(pen, 8 * s, 20 * s, 16 * s, 20 * s);
                }
                // The screen fill starts 1.5 units inside the outline's centre line. That keeps it
                // clear of the 1.5-unit stroke, which spans 1.25 to 2.75.
                using (var br = new SolidBrush(Color.FromArgb(30, 100, 200)))
                    g.FillRectangle(br, 3.5f * s, 3.5f * s, 17f * s, 11f * s);
                using (var pen = new Pen(Color.FromArgb(80, 220, 80), 1.5f * s))
                {
                    // Two segments meeting at (9,9) form a right-pointing chevron on the screen.
                    // The light line drawn after it starts just to the right.
                    g.DrawLine(pen, 6 * s, 7 * s, 9 * s, 9 * s);
                    g.DrawLine(pen, 9 * s, 9 * s, 6 * s, 11 * s);
                }
                using (var pen = new Pen(Color.FromArgb(180, 220, 255), 1f * s))
                    g.DrawLine(pen, 11 * s, 9 * s, 18 * s, 9 * s);
            }
            return bmp;
        }
    }

    public class CredentialDialog : Form
    {
        private TextBox txtUsername, txtPassword;
        private CheckBox chkSave;
        private string _host;
        public string Username { get { return txtUsername.Text; } }
        public string Password { get { return txtPassword.Text; } }
        public bool SaveCredential { get { return chkSave.Checked; } }

        /// <summary>
        /// existingUser pre-fills the user name field. The password field always starts empty.
        /// </summary>
        public CredentialDialog(string host, string existingUser)
        {
            // Must be set before InitUI, which puts the host into the title label.
            _host = host;
            Text = "输入访问凭据";
            Size = new Size(400, 270);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            InitUI(existingUser);
        }

        private void InitUI(string existingUser)
        {
            var lblTitle = new Label
            {
                Text = "访问 " + _host,
                Location = new Point(20, 15), Size = new Size(360, 30),
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 120, 215)
            };
            var lblUser = new Label
            {
                Text = "用户名：", Location = new Point(20, 60), Size = new Size(80, 25),
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            txtUsername = new TextBox
            {
                Location = new Point(105, 58), Size = new Size(265, 25),
                Font = new Font("Microsoft YaHei UI", 9F), Text = existingUser
            };
            var lblPass = new Label
            {
                Text = "密　码：", Location = new Point(20, 98), Size = new Size(80, 25),
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            txtPassword = new TextBox
            {
                Location = new Point(105, 96), Size = new Size(265, 25),
                Font = new Font("Microsoft YaHei UI", 9F), PasswordChar = '●'
            };
            // Saving is checked by default, so a caller that reads SaveCredential stores the
            // credential unless the user clears the box.
            chkSave = new CheckBox
            {
                Text = "保存此凭据（密码加密存储）", Location = new Point(20, 134), Size = new Size(340, 24),
                Font = new Font("Microsoft YaHei UI", 9F), Checked = true
            };
            var btnOK = MakeBtn("确  定", Color.FromArgb(0, 120, 215), 195, 172);
            var btnCancel = MakeBtn("取  消", Color.FromArgb(108, 117, 125), 295, 172);
            // Setting DialogResult before Close makes ShowDialog return OK or Cancel to the
            // caller.
            btnOK.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.AddRange(new Control[] { lblTitle, lblUser, txtUsername, lblPass, txtPassword, chkSave, btnOK, btnCancel });
            // Enter triggers OK and Esc triggers Cancel through these form-level bindings.
            AcceptButton = btnOK; CancelButton = btnCancel;
        }

        private Button MakeBtn(string text, Color color, int x, int y)
        {
            var b = new Button
            {
                Text = text, Location = new Point(x, y), Size = new Size(88, 30),
                FlatStyle = FlatStyle.Flat, BackColor = color, ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            // With FlatStyle.Flat and no border, only the solid back colour outlines the button.
            b.FlatAppearance.BorderSize = 0;
            return b;
        }
    }
}
