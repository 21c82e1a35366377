/*
 * Two overlay windows: a fixed-size minimap that shows map images under a caption with a chest
 * count, and a small marker that floats over a view rectangle and points at one target.
 * MinimapWindow receives images through SetFrame. When a new image's location is close to what is
 * on screen, it keeps the old image and, for 170 ms, repaints both scaled to a field of view that
 * moves from the old centre to the new one. ChestMarkerWindow receives positions through SetTarget
 * and eases its window position and opacity toward them on a timer, fading and hiding itself when
 * updates stop. MinimapWindow disposes each bitmap it was given once that bitmap is replaced.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RotaDoTesouro {
    /// <summary>
    /// Span is the side of the square map area that an image covers, in the same units as X and Y,
    /// which is how DrawAt scales by it.
    /// </summary>
    internal struct MapLocation {
        internal readonly float X, Y, Span;
        internal MapLocation(float x, float y, float span) { X = x; Y = y; Span = span; }
    }

    internal sealed class MinimapWindow : GameOverlayWindow {
        internal const int MapSize = 224;
        private const int CaptionHeight = 26, Border = 2;
        /// <summary>
        /// TransitionMs is the length of a pan. FrameMs paces repaints during a pan at 30 per
        /// second.
        /// </summary>
        private const double TransitionMs = 170, FrameMs = 1000d / 30;
        /// <summary>
        /// The map sits below the caption and is inset by the border on the left.
        /// </summary>
        private static readonly Rectangle MapBounds = new Rectangle(Border, CaptionHeight, MapSize, MapSize);
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Timer animation = new Timer { Interval = 15 };
        /// <summary>
        /// previousFrame holds the outgoing image only while a pan runs. StopAnimation disposes it.
        /// </summary>
        private Bitmap frame, previousFrame;
        private MapLocation? location;
        private MapLocation previousLocation;
        /// <summary>
        /// from is the centre that was on screen when the current pan began. previousLocation is
        /// where previousFrame belongs.
        /// </summary>
        private MapLocation from;
        private double sampleTime, transitionStarted, nextPaintAt;
        private int count;
        private bool countVisible = true;

        internal MinimapWindow() {
            // The client area is 228 by 252: the map plus a border on each side, and the caption
            // plus a bottom border.
            ClientSize = new Size(MapSize + Border * 2, MapSize + CaptionHeight + Border);
            BackColor = Color.FromArgb(29, 23, 18);
            Text = "Minimapa da Rota do Tesouro";
            animation.Tick += AdvanceAnimation;
        }

        internal static bool ValidCorner(string corner) {
            return corner == "top-left" || corner == "top-right" || corner == "bottom-left" || corner == "bottom-right";
        }

        internal void ShowAt(Rectangle area, string corner) {
            // Any corner that does not end in "left" is placed on the right, and any that does not
            // start with "top" is placed at the bottom. For an area from 0 to 1920, a right corner
            // gives x = 1920 − 228 − 16 = 1676.
            int x = corner.EndsWith("left", StringComparison.Ordinal) ? area.Left + 16 : area.Right - Width - 16;
            int y = corner.StartsWith("top", StringComparison.Ordinal) ? area.Top + 16 : area.Bottom - Height - 16;
            PlaceOverlay(x, y);
        }

        internal void HideOverlay() {
            if (!IsOpen) return;
            HideOverlayWindow();
            // Dropping the frame and count makes the next showing display the waiting text until a
            // new image arrives.
            SetFrame(null, 0);
        }

        internal void SetFrame(Bitmap image, int total, bool showCount = true, MapLocation? nextLocation = null) {
            // With no image before or after and an unchanged caption, there is nothing to repaint.
            if (image == null && frame == null && count == total && countVisible == showCount) return;
            double now = clock.Elapsed.TotalMilliseconds;

            bool sameLocation = nextLocation.HasValue && location.HasValue &&
                nextLocation.Value.X == location.Value.X && nextLocation.Value.Y == location.Value.Y && nextLocation.Value.Span == location.Value.Span;
            // At an unchanged location, the image is swapped in place and any running pan keeps
            // its outgoing frame and starting centre.
            if (sameLocation) frame?.Dispose(); // Same player location may receive a sharper rerender later.
            else {
                MapLocation? displayed = DisplayedPosition(now);
                // A pan needs an old and a new image, known locations, a previous image less than
                // 500 ms old and a move shorter than 22% of the new span. Anything else jumps
                // straight to the new image.
                if (image != null && frame != null && nextLocation.HasValue && displayed.HasValue &&
                    now - sampleTime < 500 && CloseEnough(nextLocation.Value, displayed.Value)) {
                    // Preserve the outgoing frame so movement continues seamlessly, even
                    // while an in-progress transition is replaced by a newer one.
                    previousFrame?.Dispose();
                    previousFrame = frame;
                    previousLocation = location.Value;
                    // Starting from the displayed centre, which may be partway through a pan,
                    // avoids a visible jump.
                    from = displayed.Value;
                    transitionStarted = now;
                    // The timer is started only when idle, so a fast stream of frames does not
                    // reset the paint schedule.
                    if (!animation.Enabled) { nextPaintAt = now + FrameMs; animation.Start(); }
                } else {
                    StopAnimation();
                    frame?.Dispose();
                }
            }

            frame = image;
            // A frame without an image also drops its location, so a later frame is not compared
            // with a stale one.
            location = image == null ? null : nextLocation;
            sampleTime = now;
            bool countChanged = count != total || countVisible != showCount;
            count = total;
            countVisible = showCount;
            // While the timer runs it repaints the map itself, so only the caption is invalidated
            // here, and only when it changed.
            if (animation.Enabled) { if (countChanged) Invalidate(new Rectangle(0, 0, ClientSize.Width, CaptionHeight)); }
            else Invalidate();
        }

        private static bool CloseEnough(MapLocation next, MapLocation center) {
            float dx = next.X - center.X, dy = next.Y - center.Y;
            float threshold = next.Span * 0.22f;
            // Compares squared distances. For span 100 the threshold is 22, and dx = dy = 15 gives
            // 450 < 484, so a pan is used.
            return dx * dx + dy * dy < threshold * threshold;
        }

        private MapLocation? DisplayedPosition(double now) {
            if (!animation.Enabled || !location.HasValue) return location;
            MapLocation target = location.Value;
            // Progress is linear and capped at 1. At 85 ms the centre is halfway from `from` to
            // the target.
            float progress = (float)Math.Min(1, (now - transitionStarted) / TransitionMs);
            return new MapLocation(from.X + (target.X - from.X) * progress,
                from.Y + (target.Y - from.Y) * progress,
                from.Span + (target.Span - from.Span) * progress);
        }

        private void AdvanceAnimation(object sender, EventArgs args) {
            double now = clock.Elapsed.TotalMilliseconds;
            // When the pan ends, the timer stops but one final repaint still runs, which draws the
            // frame unscaled. Before then, ticks arriving more than 1 ms ahead of the schedule are
            // skipped.
            if (now - transitionStarted >= TransitionMs) StopAnimation(); else if (now + 1 < nextPaintAt) return;
            // Repaint only the video at its source rate. Labels and the
            // unchanged interior stay untouched, avoiding a 60 Hz flicker.
            nextPaintAt = Math.Max(nextPaintAt + FrameMs, now + 1000d / 60);
            Invalidate(MapBounds);
        }

        private void StopAnimation() {
            animation.Stop();
            previousFrame?.Dispose();
            previousFrame = null;
        }

        private static void DrawAt(Graphics graphics, Bitmap image, MapLocation source, MapLocation center) {
            // An image is scaled by its span relative to the view and shifted by its offset from
            // the view centre. If it matches the centre, it fills MapBounds exactly. An offset of
            // 0.1 spans draws it 22.4 px to the side.
            float span = source.Span / center.Span;
            float x = Border + MapSize * ((source.X - center.X) / center.Span + (1 - span) / 2);
            float y = CaptionHeight + MapSize * ((source.Y - center.Y) / center.Span + (1 - span) / 2);
            graphics.DrawImage(image, new RectangleF(x, y, MapSize * span, MapSize * span));
        }

        protected override void OnPaint(PaintEventArgs args) {
            Graphics graphics = args.Graphics;
            graphics.Clear(BackColor);
            TextRenderer.DrawText(graphics,
                countVisible ? "Baús nesta partida  " + count : "Minimapa", Font, new Rectangle(7, 0, ClientSize.Width - 14, CaptionHeight),
                Color.FromArgb(255, 221, 147), TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
            if (frame != null) {
                if (animation.Enabled) {
                    GraphicsState state = graphics.Save();
                    graphics.SetClip(MapBounds, CombineMode.Intersect);
                    // The outgoing frame remains visible while both frames
                    // follow the interpolated field of view.
                    graphics.InterpolationMode = InterpolationMode.Bilinear;
                    MapLocation center = DisplayedPosition(clock.Elapsed.TotalMilliseconds).Value;
                    // The new frame is drawn after the outgoing one, so it covers the older image
                    // wherever they overlap.
                    DrawAt(graphics, previousFrame, previousLocation, center);
                    DrawAt(graphics, frame, location.Value, center);
                    graphics.Restore(state);
                } else graphics.DrawImageUnscaled(frame, Border, CaptionHeight);
            } else TextRenderer.DrawText(graphics, "Aguardando minimapa…", Font, new Rectangle(0, CaptionHeight, ClientSize.Width, MapSize),
                Color.FromArgb(199, 181, 155), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                // This also disposes the outgoing frame of any pan still running.
                StopAnimation();
                animation.Dispose();
                frame?.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Marker drawn on a magenta key colour, which the layered window makes transparent: a round
    /// beacon above a small label.
    /// </summary>
    internal sealed class ChestMarkerWindow : GameOverlayWindow {
        private static readonly Color Key = Color.Magenta;
        private static readonly Color Gold = Color.FromArgb(255, 229, 170);
        private static readonly Color Blue = Color.FromArgb(149, 224, 255);
        private static readonly Color Shadow = Color.FromArgb(36, 24, 13);
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Timer animation = new Timer { Interval = 16 };
        private Rectangle viewport;
        /// <summary>
        /// The displayed values are the eased ones on screen, and the target values come from the
        /// latest SetTarget. drawnAt is the last easing step and sampleAt the last update.
        /// </summary>
        private double displayedX, displayedY, displayedAlpha, targetX, targetY, drawnAt, sampleAt;
        private double fadeAt = double.PositiveInfinity;
        /// <summary>
        /// targetId −1 means no target. side and level pick the arrow shown before the label.
        /// </summary>
        private int targetId = -1, distance, number, level, side;
        private bool fixedSpawn, visual;
        private const double FreshMs = 280, FadeMs = 175;
        /// <summary>
        /// lastAlpha starts at 255 to match the opacity set when the handle is created.
        /// </summary>
        private byte opacity, lastAlpha = 255;
        private Point lastPosition;

        internal ChestMarkerWindow() {
            BackColor = Key;
            ClientSize = new Size(86, 40);
            Text = "Ponto de baú · Rota do Tesouro";
            animation.Tick += (sender, args) => DrawAt(clock.Elapsed.TotalMilliseconds);
        }
        protected override Color? TransparentColor { get { return Key; } }
        internal int TargetId { get { return targetId; } }

        internal void SetTarget(Rectangle view, int id, double fraction, int meters, byte alpha, int verticalOffset = 0, double vertical = .43, bool isFixed = false, bool seen = false, int step = 0, int direction = 0, int edge = 0) {
            double now = clock.Elapsed.TotalMilliseconds;
            // Centres the marker at the fraction across the view, then keeps it inside. For a view
            // at 0, 1920 wide, fraction .5 gives 960 − 43 = 917.
            double x = view.Left + view.Width * fraction - ClientSize.Width / 2.0;
            x = Math.Max(view.Left, Math.Min(view.Right - ClientSize.Width, x));
            double y = view.Top + Math.Round(view.Height * vertical) - 10 + verticalOffset;
            y = Math.Max(view.Top, Math.Min(view.Bottom - ClientSize.Height, y));
            // A newly supplied target is the first sensed position for its
            // session. Never interpolate from an old camera/target pair.
            if (!IsOpen || targetId != id || viewport != view || side != 0 && edge != 0 && side != edge) {
                displayedX = x;
                displayedY = y;
                displayedAlpha = 0;
                drawnAt = now;
            }
            viewport = view;
            targetX = x;
            targetY = y;
            targetId = id;
            sampleAt = now;
            // A new update cancels any pending fade.
            fadeAt = double.PositiveInfinity;
            opacity = alpha;
            // Only a real change redraws pixels. Repeating an identical
            // arrow/text must not cause shimmering.
            if (distance != meters || fixedSpawn != isFixed || visual != seen || number != step || level != direction || side != edge) {
                distance = meters;
                fixedSpawn = isFixed;
                visual = seen;
                number = step;
                level = direction;
                side = edge;
                Invalidate();
            }
            // Applies the first easing step at once, then the timer keeps easing.
            DrawAt(now);
            animation.Start();
        }

        /// <summary>
        /// Math.Min keeps the earliest fade time, so repeated calls never push the fade later.
        /// </summary>
        internal void Fade() { if (animation.Enabled) fadeAt = Math.Min(fadeAt, clock.Elapsed.TotalMilliseconds); }

        internal void Clear() {
            animation.Stop();
            HideOverlayWindow();
            targetId = -1;
        }

        private static double Approach(double current, double target, double elapsed, double response) {
            // The exponential step does not depend on tick rate. A gap of 100 with 16 ms elapsed
            // and response 31 shrinks to about 59.7, and gaps under 0.5 snap to the target.
            double next = target + (current - target) * Math.Exp(-elapsed / response);
            return Math.Abs(next - target) < .5 ? target : next;
        }

        private void DrawAt(double now) {
            // age counts from the moment the marker went stale: 280 ms after the last update or at
            // fadeAt, whichever is earlier. An update at 1000 checked at 1350 gives age 70, which
            // is 40% through the fade, and at 175 the marker is cleared.
            double age = Math.Max(0, now - Math.Min(sampleAt + FreshMs, fadeAt));
            if (age >= FadeMs) { Clear(); return; }
            // Capping the step at 64 ms keeps a long gap between ticks from jumping the marker all
            // the way.
            double elapsed = Math.Min(64, now - drawnAt);
            drawnAt = now;
            double distanceRatio = Math.Abs(targetX - displayedX) / Math.Max(1, viewport.Width);
            // Large horizontal gaps ease faster: response drops from 31 ms to 24.5 ms at a tenth
            // of the view width, and to its floor of 16 ms from about 23%.
            double response = 31 - Math.Min(15, distanceRatio * 65);
            displayedX = Approach(displayedX, targetX, elapsed, response);
            displayedY = Approach(displayedY, targetY, elapsed, 31);
            displayedAlpha = Approach(displayedAlpha, opacity * (1 - age / FadeMs), elapsed, 28);
            byte desired = (byte)Math.Round(displayedAlpha);
            // The window's alpha is set only when its rounded value changes.
            if (lastAlpha != desired) { SetOverlayAlpha(desired); lastAlpha = desired; }
            Point point = new Point((int)Math.Round(displayedX), (int)Math.Round(displayedY));
            // PlaceOverlay also shows the window, so it runs while the window is hidden even if
            // the position is unchanged.
            if (!IsOpen || point != lastPosition) { PlaceOverlay(point.X, point.Y); lastPosition = point; }
        }

        protected override void OnPaint(PaintEventArgs args) {
            Graphics graphics = args.Graphics;
            // Any pixel left in the key colour stays transparent.
            graphics.Clear(Key);
            int cx = ClientSize.Width / 2;
            Color accent = fixedSpawn ? Gold : Blue;
            using (SolidBrush shadow = new SolidBrush(Shadow)) {
                graphics.FillEllipse(shadow, cx - 10, 0, 20, 20);
                graphics.FillEllipse(shadow, cx - 32, 22, 16, 16);
                graphics.FillEllipse(shadow, cx + 16, 22, 16, 16);
                graphics.FillRectangle(shadow, cx - 24, 22, 48, 16);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle beacon = new Rectangle(cx - 8, 2, 16, 16);
                Color color = fixedSpawn ? Color.FromArgb(202, 126, 37) : Color.FromArgb(43, 137, 188);
                using (LinearGradientBrush fill = new LinearGradientBrush(beacon, accent, color, LinearGradientMode.Vertical)) {
                    graphics.FillEllipse(fill, beacon);
                    // Without a step number, the beacon shows a dark ring, with an inner dot when
                    // the target has been seen.
                    if (number == 0) {
                        graphics.FillEllipse(shadow, cx - 5, 5, 10, 10);
                        if (visual) graphics.FillEllipse(fill, cx - 3, 7, 6, 6);
                    }
                }
            }
            if (number > 0) TextRenderer.DrawText(graphics, number.ToString(), Font,
                new Rectangle(cx - 10, 1, 20, 18), Shadow, TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // An edge arrow takes precedence over an up or down arrow.
            string directional = side < 0 ? "‹ " : side > 0 ? "› " : level > 0 ? "↑ " : level < 0 ? "↓ " : "";
            // A positive distance is shown in metres. Otherwise the label reads "Visível" when the
            // target has been seen and "Perto" when it has not.
            string label = directional + (distance > 0 ? "≈" + distance + " m" : visual ? "Visível" : "Perto");
            TextRenderer.DrawText(graphics, label, Font, new Rectangle(cx - 31, 22, 62, 16),
                accent, TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) animation.Dispose();
            base.Dispose(disposing);
        }
    }
}
