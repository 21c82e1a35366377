/*
 * Runs the Dashboard form once per user session, passing it a web folder beside the executable and
 * a per-user WebView2 profile folder; a named mutex turns away second launches.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace RotaDoTesouro
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool created;
            // The mutex stays owned until Application.Run returns, since the using block disposes
            // it only then; the Local\ prefix limits the check to the current session.
            using (var mutex = new Mutex(true, @"Local\RotaDoTesouro", out created))
            {
                if (!created)
                {
                    MessageBox.Show("A Rota do Tesouro já está aberta.", "Rota do Tesouro");
                    return;
                }

                string webDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web");
                string profileDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RotaDoTesouro",
                    "WebView2");

                Application.Run(new Dashboard(webDir, profileDir));
            }
        }
    }
}
