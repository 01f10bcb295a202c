/*
 * An end-to-end test of the main form. It saves settings, starts a background child process that
 * Processes.GetPols can find, then shows the form. It checks that the saved position and opacity
 * were applied and that the child was auto-selected. It then moves and closes the form and checks
 * that the new position was saved. Every client found is killed in finally.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ProjectTako;
using Xunit;

namespace Tako.Tests
{
    public class MainWindowTests : TempFolder
    {
        [Fact]
        public void OpensWhereSavedChoosesTheClientAndSavesItsNewPlace()
        {
            new Settings { StartLocation = new Point(40, 50), AutoSelect = true, TransparencyLevel = 70 }.Save();
            // Mono names its own child processes after the program it started, so a shell starts the
            // stand-in client in the background, and it is found by name.
            string pol = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pol");
            // The trailing & lets the outer shell exit at once, so WaitForExit waits only for that
            // shell and not for the client.
            Process.Start(new ProcessStartInfo("sh", "-c \"sh '" + pol + "' 60 &\"") { UseShellExecute = false }).WaitForExit();
            Process[] clients = new Process[0];
            // Polls up to 50 times, 100 ms apart (about 5 s), until GetPols reports the client.
            for (int i = 0; i < 50 && clients.Length == 0; i++, Thread.Sleep(100))
                clients = new Processes().GetPols();
            try
            {
                ProjectTako.ProjectTako window = new ProjectTako.ProjectTako();
                window.Show();
                Application.DoEvents();
                Assert.Equal(new Point(40, 50), window.Location);
                Assert.Equal(0.7, window.Opacity, 2);
                // Single requires exactly one matching client, so a leftover from another run
                // fails here.
                Assert.Equal(clients.Single().Id, ((Process)window.Controls.OfType<ComboBox>().Single().SelectedItem).Id);

                window.Location = new Point(90, 80);
                window.Close();
                Settings saved = new Settings();
                saved.Load();
                Assert.Equal(new Point(90, 80), saved.StartLocation);
            }
            finally
            {
                foreach (Process client in clients)
                    client.Kill();
            }
        }
    }
}
