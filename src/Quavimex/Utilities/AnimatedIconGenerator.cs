/*
 * Builds the frames of a busy animation from one icon: each frame is the base image drawn at 70%
 * opacity with two white arcs on top, turned a little further per frame. GenerateProcessingIcons
 * copies the icon to a bitmap once. For each frame index it draws that copy into a fresh bitmap
 * and passes the graphics to DrawProcessingOverlay, which places the arcs from the index and the
 * total frame count. If anything fails, the caller still gets frameCount entries, all of them the
 * unchanged base icon.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Quavimex.Utilities;

public static class AnimatedIconGenerator
{
    public static List<Icon> GenerateProcessingIcons(Icon baseIcon, int frameCount = 8)
    {
        var icons = new List<Icon>();
        
        // A null icon yields an empty list. A frameCount of zero or less does too, because the
        // loop never runs.
        if (baseIcon == null)
        {
            return icons;
        }

        try
        {
            var baseBitmap = baseIcon.ToBitmap();
            var iconSize = baseBitmap.Size;

            for (int i = 0; i < frameCount; i++)
            {
                using var bitmap = new Bitmap(iconSize.Width, iconSize.Height);
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                    // Matrix33 scales alpha while the rest of the matrix stays identity, so every
                    // pixel keeps its colour at 70% of its former opacity.
                    var colorMatrix = new ColorMatrix
                    {
                        Matrix33 = 0.7f
                    };
                    using var imageAttributes = new ImageAttributes();
                    imageAttributes.SetColorMatrix(colorMatrix);

                    g.DrawImage(baseBitmap,
                        new Rectangle(0, 0, iconSize.Width, iconSize.Height),
                        0, 0, iconSize.Width, iconSize.Height,
                        GraphicsUnit.Pixel,
                        imageAttributes);

                    DrawProcessingOverlay(g, iconSize, i, frameCount);
                }

                var icon = Icon.FromHandle(bitmap.GetHicon());
                icons.Add(icon);
            }

            baseBitmap.Dispose();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Error generating animated icons: {ex.Message}", "App");
            // Frames made before the failure are dropped, so the list holds either all generated
            // frames or only copies of the base icon.
            icons.Clear();
            for (int i = 0; i < frameCount; i++)
            {
                icons.Add(baseIcon);
            }
        }

        return icons;
    }

    private static void DrawProcessingOverlay(Graphics g, Size size, int frame, int totalFrames)
    {
        var centerX = size.Width / 2f;
        var centerY = size.Height / 2f;
        // For a 32 by 32 icon the radius is 11.2 pixels, which leaves a margin around the arcs.
        var radius = Math.Min(size.Width, size.Height) * 0.35f;

        // Each frame turns the arcs by an equal step. With 8 frames, frame 3 starts at 135
        // degrees.
        var angle = (360f / totalFrames) * frame;

        using (var pen = new Pen(Color.FromArgb(200, 255, 255, 255), 2f))
        {
            pen.StartCap = LineCap.Round;
            pen.EndCap = LineCap.Round;

            using var brush = new LinearGradientBrush(
                new PointF(centerX - radius, centerY - radius),
                new PointF(centerX + radius, centerY + radius),
                Color.FromArgb(255, 255, 255, 255),
                Color.FromArgb(50, 255, 255, 255));

            // Setting Brush makes the gradient colour the stroke instead of the pen's own colour:
            // opaque white at the top left, fading toward the bottom right.
            pen.Brush = brush;

            g.DrawArc(pen,
                centerX - radius, centerY - radius,
                radius * 2, radius * 2,
                angle, 90f);

            using var pen2 = new Pen(Color.FromArgb(150, 200, 200, 200), 1.5f);
            pen2.StartCap = LineCap.Round;
            pen2.EndCap = LineCap.Round;
            // A thinner, greyer quarter arc, drawn opposite the first one at 180 degrees further
            // on.
            g.DrawArc(pen2,
                centerX - radius, centerY - radius,
                radius * 2, radius * 2,
                angle + 180f, 90f);
        }
    }
}
