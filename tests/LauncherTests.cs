using System.IO;
using Xunit;

namespace Tests
{
    public class LauncherTests
    {
        // --shot draws the launcher in files mode, a query typed in, into a PNG the window's size
        [Fact]
        public void ShotWritesTheLauncherWindow()
        {
            string home = Env.Temp();
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
            File.WriteAllText(Path.Combine(home, "Desktop", "notes.txt"), "x");
            string png = Path.Combine(home, "launcher.png");
            Assert.Equal(0, Env.Run(Env.AppExe, home, "--data \"" + Path.Combine(home, "data") + "\" --shot \"" + png + "\" --test note --files"));
            Assert.Equal(new System.Drawing.Size(440, 452), Pictures.Size(File.ReadAllBytes(png)));
        }
    }
}
