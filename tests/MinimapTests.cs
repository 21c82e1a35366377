/*
 * Checks the minimap overlay: when toggling shows it, where it sits, which overlay-frame images
 * replace its picture, and when a location change slides it. Most tests go through Page and read
 * the window's private fields by reflection; the last drives a MinimapWindow directly and watches
 * its animation timer.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RotaDoTesouro.Tests {
    public class MinimapTests {
        private const string Capture = "{\"type\":\"capture-state\",\"active\":true}";
        private const string Toggle = "{\"type\":\"toggle-overlay\"}";

        [Fact]
        public void ToggleOverlayShowsTheMinimapOnlyWhileTheGameIsInFront() {
            using (Page page = new Page()) {
                page.Send(Capture);
                // Before the game starts, toggling turns the overlay on but keeps it hidden; after
                // StartGame the next toggle turns it off and the one after shows it.
                Assert.Contains("{\"type\":\"overlay-state\",\"active\":true,\"visible\":false}", page.Send(Toggle));
                page.StartGame();
                Assert.Contains("{\"type\":\"overlay-state\",\"active\":false,\"visible\":false}", page.Send(Toggle));
                Assert.Contains("{\"type\":\"overlay-state\",\"active\":true,\"visible\":true}", page.Send(Toggle));
            }
        }

        [Fact]
        public void OverlayPositionMovesTheOpenMinimapToItsCorner() {
            using (Page page = new Page()) {
                page.StartGame();
                page.Send(Capture);
                page.Send(Toggle);
                MinimapWindow overlay = Page.Field<MinimapWindow>(page.Dashboard, "overlay");
                Rectangle area = Screen.FromControl(page.Dashboard).WorkingArea;
                // The expected start is the bottom-right of the working area with a 16 pixel
                // margin: for Right 1920, Bottom 1040 and a 300 by 300 overlay, that is 1604, 724.
                Page.Pump(() => overlay.Location == new Point(area.Right - overlay.Width - 16, area.Bottom - overlay.Height - 16));
                page.Send("{\"type\":\"overlay-position\",\"corner\":\"top-left\"}");
                Page.Pump(() => overlay.Location == new Point(area.Left + 16, area.Top + 16));
            }
        }

        [Fact]
        public void OnlyA224PixelJpegFrameReplacesTheOpenMinimapFrameAndACountAloneClearsIt() {
            using (Page page = new Page()) {
                page.StartGame();
                page.Send(Capture);
                MinimapWindow overlay = Page.Field<MinimapWindow>(page.Dashboard, "overlay");
                page.Send(Frame(1, Jpeg(224)));
                // A frame sent while the overlay is off is ignored, so the count stays 0.
                Assert.Equal(0, Page.Field<int>(overlay, "count"));
                page.Send(Toggle);
                page.Send(Frame(2, Jpeg(224)));
                Bitmap frame = Page.Field<Bitmap>(overlay, "frame");
                Assert.Equal(new Size(224, 224), frame.Size);
                Assert.Equal(2, Page.Field<int>(overlay, "count"));
                // A 100 pixel JPEG and a 224 pixel one relabelled as PNG must both be ignored,
                // leaving the same Bitmap object and count 2.
                page.Send(Frame(3, Jpeg(100)));
                page.Send(Frame(4, Jpeg(224).Replace("image/jpeg", "image/png")));
                Assert.Same(frame, Page.Field<Bitmap>(overlay, "frame"));
                Assert.Equal(2, Page.Field<int>(overlay, "count"));
                // The page itself sends only the count, which drops the frame.
                page.Send("{\"type\":\"overlay-frame\",\"count\":5}");
                Assert.Null(Page.Field<Bitmap>(overlay, "frame"));
                Assert.Equal(5, Page.Field<int>(overlay, "count"));
            }
        }

        [Fact]
        public void FramesSlideOnlyBetweenCloseLocationsSampledUnder500MsApart() {
            using (MinimapWindow overlay = new MinimapWindow()) {
                System.Windows.Forms.Timer animation = Page.Field<System.Windows.Forms.Timer>(overlay, "animation");
                overlay.SetFrame(new Bitmap(224, 224), 0, true, new MapLocation(0, 0, 100));
                // A move of 15 from the previous location right away starts the slide timer; the
                // jump of 45 that follows stops it.
                overlay.SetFrame(new Bitmap(224, 224), 0, true, new MapLocation(15, 0, 100));
                Assert.True(animation.Enabled);
                overlay.SetFrame(new Bitmap(224, 224), 0, true, new MapLocation(60, 0, 100));
                Assert.False(animation.Enabled);
                // After a wait over 500 ms, even a move of 5 is expected not to slide.
                Thread.Sleep(520);
                overlay.SetFrame(new Bitmap(224, 224), 0, true, new MapLocation(65, 0, 100));
                Assert.False(animation.Enabled);
            }
        }

        /// <summary>
        /// Builds an overlay-frame line with a count and an image data URL.
        /// </summary>
        private static string Frame(int count, string image) {
            return "{\"type\":\"overlay-frame\",\"count\":" + count + ",\"image\":\"" + image + "\"}";
        }

        /// <summary>
        /// Encodes a blank size by size bitmap as a base64 JPEG data URL, the form the overlay is
        /// expected to accept.
        /// </summary>
        private static string Jpeg(int size) {
            using (Bitmap picture = new Bitmap(size, size))
            using (MemoryStream stream = new MemoryStream()) {
                picture.Save(stream, ImageFormat.Jpeg);
                return "data:image/jpeg;base64," + Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
