/*
 * Drives a shown dashboard through the page channel and checks which hotkeys it holds as capture,
 * mapping and marker messages arrive. Each test sends JSON lines and compares the exact lines
 * posted back, so field order and spelling matter.
 */
using Xunit;

namespace RotaDoTesouro.Tests {
    public class CaptureTests {
        /// <summary>
        /// The posted line expected whenever all three hotkeys are held.
        /// </summary>
        private const string Held = "{\"type\":\"hotkeys\",\"map\":true,\"chest\":true,\"marker\":true}";

        [Fact]
        public void CaptureHoldsTheHotkeysAndAnythingButTrueReleasesThem() {
            using (Page page = new Page()) {
                Assert.Equal(new[] { Held }, page.Send("{\"type\":\"capture-state\",\"active\":true}"));
                // An active value given as the string "true" rather than the JSON boolean is
                // expected to release every key and also post the overlay and marker as off.
                Assert.Equal(new[] {
                    "{\"type\":\"hotkeys\",\"map\":false,\"chest\":false,\"marker\":false}",
                    "{\"type\":\"overlay-state\",\"active\":false,\"visible\":false}",
                    "{\"type\":\"marker-state\",\"active\":false,\"attached\":false}"
                }, page.Send("{\"type\":\"capture-state\",\"active\":\"true\"}"));
                // Only keys that were let go can be held again.
                Assert.Equal(new[] { Held }, page.Send("{\"type\":\"capture-state\",\"active\":true}"));
            }
        }

        [Fact]
        public void HeldHotkeysMarkAChestAndToggleTheMinimap() {
            using (Page page = new Page()) {
                page.StartGame();
                page.Send("{\"type\":\"capture-state\",\"active\":true}");
                Page.PressKeys("ctrl+alt+b");
                page.WaitFor("{\"type\":\"mark-chest\"}");
                Page.PressKeys("ctrl+alt+m");
                page.WaitFor("{\"type\":\"overlay-state\",\"active\":true,\"visible\":true}");
            }
        }

        [Fact]
        public void DisallowingMappingReleasesTheMapKeyAndTurnsOffOnlyTheMinimap() {
            using (Page page = new Page()) {
                page.StartGame();
                page.Send("{\"type\":\"capture-state\",\"active\":true}");
                page.Send("{\"type\":\"toggle-overlay\"}");
                page.Send("{\"type\":\"set-marker\",\"enabled\":true}");
                Assert.Equal(new[] {
                    "{\"type\":\"overlay-state\",\"active\":false,\"visible\":false}",
                    "{\"type\":\"marker-state\",\"active\":true,\"attached\":true}",
                    "{\"type\":\"hotkeys\",\"map\":false,\"chest\":true,\"marker\":true}"
                }, page.Send("{\"type\":\"mapping-enabled\",\"enabled\":false}"));
                // With mapping off, toggling the minimap is expected to post nothing at all.
                Assert.Empty(page.Send("{\"type\":\"toggle-overlay\"}"));
                Assert.Equal(new[] { Held }, page.Send("{\"type\":\"mapping-enabled\",\"enabled\":true}"));
            }
        }
    }
}
