/*
 * Checks startup: the shown dashboard opening its app page, and the text built for a startup error
 * code.
 */
using System.IO;
using Xunit;

namespace RotaDoTesouro.Tests {
    public class StartTests {
        [Fact]
        public void ShownDashboardOpensTheAppPageAndCancelsAnyOtherAddress() {
            string web = Path.Combine(Path.GetTempPath(), "RotaDoTesouro.Web");
            Directory.CreateDirectory(web);
            File.WriteAllText(Path.Combine(web, "index.html"), "<p>Rota do Tesouro</p>");
            File.WriteAllText(Path.Combine(web, "other.html"), "<p>Outra</p>");
            using (Page page = new Page(web)) {
                Assert.Equal(Dashboard.Page, page.View.CoreWebView2.Source);
                page.View.CoreWebView2.Navigate("https://rota-do-tesouro.local/other.html");
                Assert.Equal(Dashboard.Page, page.View.CoreWebView2.Source);
            }
        }

        [Theory]
        [InlineData(0x80070020u, "O WebView2 encontrou dados em uso.")]
        [InlineData(0x80070005u, "O Windows negou acesso durante a abertura.")]
        [InlineData(0x80070050u, "Um arquivo está impedindo a criação da pasta de dados do app.")]
        [InlineData(0x80070002u, "O WebView2 falhou durante a abertura.")]
        [InlineData(0x00000005u, "O Windows interrompeu a abertura do app.")]
        public void StartupErrorGivesTheAdviceOfItsCodeWithStageAndCode(uint code, string advice) {
            // unchecked keeps codes with the top bit set, such as 0x80070020, as negative ints;
            // the expected suffix prints the unsigned value in eight hex digits, so 5 becomes
            // 0x00000005.
            string message = Dashboard.DescribeStartupError("Inicialização do WebView2", unchecked((int)code));
            Assert.StartsWith(advice, message);
            Assert.EndsWith("\n\nEtapa · Inicialização do WebView2\nCódigo do Windows · 0x" + code.ToString("X8"), message);
        }
    }
}
