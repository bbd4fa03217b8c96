using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MiOS_Subsystem5.Tests {
    // Each test boots a real MiOSWindow and drives it through the events its constructor wires on _screen.
    public class MiOSWindowTests : IDisposable {
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        readonly MiOSWindow _win = new MiOSWindow();
        readonly PictureBox _screen;

        public MiOSWindowTests() {
            _screen = (PictureBox)Field("_screen");
        }

        public void Dispose() {
            ((System.Windows.Forms.Timer)Field("_timer")).Stop();
            _win.Dispose();
        }

        object Field(string name) => typeof(MiOSWindow).GetField(name, Hidden).GetValue(_win);

        List<string> History => (List<string>)Field("_termHistory");

        void Raise(string method, EventArgs e) => typeof(Control).GetMethod(method, Hidden).Invoke(_screen, new object[] { e });

        void Key(Keys key) => Raise("OnKeyDown", new KeyEventArgs(key));

        void Type(string text) {
            foreach (char c in text) Raise("OnKeyPress", new KeyPressEventArgs(c));
        }

        // Types a line, presses Enter and returns what it added to the terminal.
        List<string> Run(string line) {
            int before = History.Count;
            Type(line);
            Key(Keys.Return);
            return History.GetRange(before, History.Count - before);
        }

        [Fact]
        public void BootShowsLogBannerAndPrompt() {
            // The constructor shows the window itself, and its last picture is the boot log's 24th line at y=540.
            Assert.True(_win.Visible);
            Bitmap boot = (Bitmap)_screen.Image;
            bool lit = false;
            for (int x = 20; x < 300; x++) lit |= boot.GetPixel(x, 546).G > 100;
            Assert.True(lit);
            Assert.Equal("Dos-Shell-sys 1.0.0.0", History[0]);
            Assert.Equal("Welcome to KRNL 6.0.0", History[1]);
            Assert.Equal(new[] { "mios-kernel:~# ", "" }, Run(""));
        }
    }
}
