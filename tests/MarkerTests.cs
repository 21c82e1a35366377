/*
 * Checks the chest markers: the two marker windows the dashboard holds in a private array, read by
 * reflection, are expected to follow marker-frame points by id. Points carry id, x, distance and
 * opacity; frames add, reorder, clear or overflow them.
 */
using System.Linq;
using Xunit;

namespace RotaDoTesouro.Tests {
    public class MarkerTests {
        private const string Seven = "{\"id\":7,\"x\":100,\"distance\":30,\"opacity\":200}";
        private const string Nine = "{\"id\":9,\"x\":900,\"distance\":60,\"opacity\":200}";

        private static Page MarkersOn() {
            Page page = new Page();
            page.StartGame();
            page.Send("{\"type\":\"capture-state\",\"active\":true}");
            page.Send("{\"type\":\"set-marker\",\"enabled\":true}");
            return page;
        }

        private static string Frame(params string[] points) {
            return "{\"type\":\"marker-frame\",\"points\":[" + string.Join(",", points) + "]}";
        }

        [Fact]
        public void SetMarkerAttachesTheMarkersToTheGameInFront() {
            using (Page page = new Page()) {
                page.StartGame();
                page.Send("{\"type\":\"capture-state\",\"active\":true}");
                Assert.Contains("{\"type\":\"marker-state\",\"active\":true,\"attached\":true}",
                    page.Send("{\"type\":\"set-marker\",\"enabled\":true}"));
            }
        }

        [Fact]
        public void EachPointKeepsItsMarkerWindowAndAPointMissingAFieldIsSkipped() {
            using (Page page = MarkersOn()) {
                ChestMarkerWindow[] markers = Page.Field<ChestMarkerWindow[]>(page.Dashboard, "chestMarkers");
                page.Send(Frame(Seven, Nine));
                Assert.Equal(new[] { 7, 9 }, markers.Select(marker => marker.TargetId));
                // Reversing the points must not swap windows: each id stays in the window it first
                // got.
                page.Send(Frame(Nine, Seven));
                Assert.Equal(new[] { 7, 9 }, markers.Select(marker => marker.TargetId));
                // Point 11 has no distance, so it is skipped; window 9 keeps its id even though 9
                // is absent from this frame.
                page.Send(Frame("{\"id\":11,\"x\":500,\"opacity\":200}", Seven));
                Assert.Equal(new[] { 7, 9 }, markers.Select(marker => marker.TargetId));
            }
        }

        [Fact]
        public void MarkersFadeOnTooManyPointsClearOnRequestAndEndAfterTheirFade() {
            using (Page page = MarkersOn()) {
                ChestMarkerWindow[] markers = Page.Field<ChestMarkerWindow[]>(page.Dashboard, "chestMarkers");
                page.Send(Frame(Seven, Nine));
                // Three points for two windows is too many, so every window is expected to start
                // fading, leaving fadeAt finite.
                page.Send(Frame(Seven, Nine, "{\"id\":11,\"x\":500,\"distance\":10,\"opacity\":200}"));
                Assert.All(markers, marker => Assert.NotEqual(double.PositiveInfinity, Page.Field<double>(marker, "fadeAt")));
                page.Send(Frame(Seven, Nine));
                page.Send("{\"type\":\"marker-frame\",\"clear\":true}");
                Assert.Equal(new[] { -1, -1 }, markers.Select(marker => marker.TargetId));
                page.Send(Frame(Seven));
                Assert.Equal(7, markers[0].TargetId);
                // With no further frames, the first window is expected to give up its target
                // within 2000 ms.
                Page.Pump(() => markers[0].TargetId == -1, 2000);
            }
        }
    }
}
