/*
 * Draws the image through a PictureBox with bicubic interpolation, half-pixel offset and
 * high-quality smoothing instead of the default settings.
 */
namespace ObreRia;

// WinFormsの既定ではPictureBoxはNearest Neighbor補間で拡縮描画されるため、
// 縮小表示すると画像の縁で輝度差がある画素（英字の上部など）だけが飛び飛びに
// 消える形でチラつく。描画直前にグラフィックス設定を上書きするこの派生クラス
// でのみ使い、他のPictureBoxの描画には触れない。
sealed class HighQualityPictureBox : PictureBox
{
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        // These are set before the base call, which draws the image with these Graphics settings.
        base.OnPaint(e);
    }
}
