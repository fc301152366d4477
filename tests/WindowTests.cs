using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MelvoTor;
using Xunit;

namespace MelvoTor.Tests
{
    public class WindowTests
    {
        public WindowTests() { Assert.NotNull(Sandbox.Root); }

        [Fact]
        public void APlacementSavedOnCloseIsAppliedAtTheNextStart()
        {
            File.Delete(Paths.WindowFile);
            var chosen = new Rectangle(40, 50, 700, 500);
            using (var instance = new SingleInstance())
            {
                using (var window = new MainForm(Paths.RelayPorts[0], Paths.DataDir, instance))
                {
                    window.Show();
                    window.Bounds = chosen;
                    Application.DoEvents();
                    window.Close();
                }
                using (var window = new MainForm(Paths.RelayPorts[0], Paths.DataDir, instance))
                    Assert.Equal(chosen, window.Bounds);
            }
        }
    }
}
