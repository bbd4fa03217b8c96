/*
 * Exercises MiOSWindow end to end without a real message loop. Each test builds a fresh window,
 * reads its private fields by reflection, and calls the protected Control event methods of its
 * _screen PictureBox directly to type keys and move the mouse. Results are checked in two ways: as
 * lines appended to _termHistory, and as pixel colours read back from the bitmap shown on _screen
 * after the window's timer has had time to redraw. Dispose stops that timer before disposing the
 * window.
 */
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
        /// <summary>
        /// These flags reach the window's private fields and Control's protected On methods, which
        /// a public binding would not find.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Built in the field initializer, so the window exists before the constructor body reads
        /// _screen from it.
        /// </summary>
        readonly MiOSWindow _win = new MiOSWindow();
        readonly PictureBox _screen;

        public MiOSWindowTests() {
            _screen = (PictureBox)Field("_screen");
        }

        public void Dispose() {
            ((System.Windows.Forms.Timer)Field("_timer")).Stop();
            // The timer is stopped first so it does not tick against a disposed window.
            _win.Dispose();
        }

        /// <summary>
        /// GetField returns null for an unknown name, so a renamed field makes the test throw a
        /// NullReferenceException.
        /// </summary>
        object Field(string name) => typeof(MiOSWindow).GetField(name, Hidden).GetValue(_win);

        /// <summary>
        /// Returns the live list held by the window rather than a copy, so its count grows as later
        /// commands run.
        /// </summary>
        List<string> History => (List<string>)Field("_termHistory");

        /// <summary>
        /// Calls the handler on _screen synchronously, skipping the Windows message queue, so its
        /// effect on History is there on return.
        /// </summary>
        void Raise(string method, EventArgs e) => typeof(Control).GetMethod(method, Hidden).Invoke(_screen, new object[] { e });

        void Key(Keys key) => Raise("OnKeyDown", new KeyEventArgs(key));

        void Type(string text) {
            // Sends one KeyPress per character with no KeyDown, so only the window's character
            // handling sees the typed text.
            foreach (char c in text) Raise("OnKeyPress", new KeyPressEventArgs(c));
        }

        /// <summary>
        /// Left button, one click, no wheel delta.
        /// </summary>
        void Mouse(string method, int x, int y) => Raise(method, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));

        void Click(int x, int y) {
            // Follows the order of a real click, so the window sees the pointer position before
            // the press, release and click.
            foreach (string method in new[] { "OnMouseMove", "OnMouseDown", "OnMouseUp", "OnMouseClick" }) Mouse(method, x, y);
        }

        /// <summary>
        /// Backdates _bootTicks by the given minutes plus 5000 ms, so the reading stays past the
        /// minute boundary. For example, 2 puts boot 125000 ms ago, which the test expects to show
        /// as 2m.
        /// </summary>
        void SetUptimeMinutes(int minutes) =>
            typeof(MiOSWindow).GetField("_bootTicks", Hidden).SetValue(_win, Environment.TickCount - minutes * 60000 - 5000);

        // Lets the window's timer redraw, then reads a pixel of what the screen shows.
        int Pixel(int x, int y) {
            // About 100 ms of message pumping in total.
            for (int i = 0; i < 10; i++) {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // ToArgb keeps the alpha byte, so the result compares equal to the opaque values Rgb
            // builds.
            return ((Bitmap)_screen.Image).GetPixel(x, y).ToArgb();
        }

        static int Rgb(int r, int g, int b) => Color.FromArgb(r, g, b).ToArgb();

        // Types a line, presses Enter and returns what it added to the terminal.
        List<string> Run(string line) {
            int before = History.Count;
            Type(line);
            Key(Keys.Return);
            // The lines come as prompt, echoed command, output, then a trailing blank, as in
            // "mios-kernel:~# ", "ver", "MiOS Kernel", "". So index 2 is the first output line.
            return History.GetRange(before, History.Count - before);
        }

        [Fact]
        public void BootShowsLogBannerAndPrompt() {
            // The constructor shows the window itself, and its last picture is the boot log's 24th line at y=540.
            Assert.True(_win.Visible);
            Bitmap boot = (Bitmap)_screen.Image;
            bool lit = false;
            // Any pixel in x 20 to 299 on that row with green above 100 counts as lit text.
            for (int x = 20; x < 300; x++) lit |= boot.GetPixel(x, 546).G > 100;
            Assert.True(lit);
            Assert.Equal("Dos-Shell-sys 1.0.0.0", History[0]);
            Assert.Equal("Welcome to KRNL 6.0.0", History[1]);
            Assert.Equal(new[] { "mios-kernel:~# ", "" }, Run(""));
        }

        [Fact]
        public void LineEditingRunsTheTypedLine() {
            Type("verx");
            // Back removes the x, so the empty Run below submits "ver". The next Run shows that
            // the buffer was cleared after Enter.
            Key(Keys.Back);
            Assert.Equal(new[] { "mios-kernel:~# ", "ver", "MiOS Kernel", "" }, Run(""));
            Assert.Equal(new[] { "mios-kernel:~# ", "" }, Run(""));
            Assert.Equal("Unknown command. Type 'help' for available commands.", Run("frob")[2]);
        }

        [Fact]
        public void InformationCommandsAnswer() {
            foreach (string command in new[] { "help", "tech", "ver", "mem", "kernel", "about", "devs", "task", "rus" })
                Assert.DoesNotMatch("^(Unknown|Usage)", Run(command)[2]);
            Assert.Contains("  dice          - Roll a dice", Run("help"));
            Assert.Matches("^Roll: [1-6]$", Run("dice")[2]);
            SetUptimeMinutes(2);
            Assert.Equal("0d 0h 2m", Run("uptime")[2]);
        }

        [Fact]
        public void FilesAndDirectories() {
            List<string> listing = Run("ls");
            Assert.Equal(3, listing.FindAll(line => line.StartsWith("[D] ")).Count);
            // The file sizes rise by 512 from 1024.
            Assert.Equal(new[] { "[F] kernel.bin (1024b)", "[F] initrd.img (1536b)", "[F] boot.cfg (2048b)", "[F] config.cfg (2560b)", "[F] grub.cfg (3072b)" },
                listing.FindAll(line => line.StartsWith("[F] ")));
            Run("cd /boot");
            Assert.Equal("/boot", Run("pwd")[2]);
            // A failed cd leaves the directory at /boot, and cd .. from /boot reports root, which
            // cdinfo then confirms.
            Assert.Equal("Directory not found!", Run("cd nowhere")[2]);
            Assert.Equal("Already at root", Run("cd ..")[2]);
            Assert.Equal("Current directory: /boot", Run("cdinfo")[2]);
            // cd with no argument returns to /mios.
            Run("cd");
            Assert.Equal("/mios", Run("pwd")[2]);
        }

        [Fact]
        public void HostnameEditChangesThePrompt() {
            Assert.Equal("Hostname changed to: box", Run("hostname edit box")[2]);
            Assert.Equal(new[] { "box:~# ", "hostname", "box", "" }, Run("hostname"));
        }

        [Fact]
        public void ConfigSetsColourMouseAndHostname() {
            Run("/config --color red");
            // Pixel 700,500 samples the background colour.
            Assert.Equal(Rgb(255, 0, 0), Pixel(700, 500));
            Assert.Equal("Invalid color! Use: def, red, blue, green", Run("/config --color pink")[2]);
            // An invalid colour leaves red in place.
            Assert.Equal(Rgb(255, 0, 0), Pixel(700, 500));
            Run("/config --mouse/on");
            Mouse("OnMouseMove", 600, 400);
            // With the cursor on, the pixel one right and one down from the pointer turns white.
            Assert.Equal(Rgb(255, 255, 255), Pixel(601, 401));
            Run("/config --hostname hal");
            // The prompt is echoed before the reset runs, so it still shows hal. cfg/def then
            // restores the black background and removes the cursor pixel.
            Assert.Equal("hal:~# ", Run("/config --cfg/def")[0]);
            Assert.Equal(Rgb(0, 0, 0), Pixel(700, 500));
            Assert.Equal(Rgb(0, 0, 0), Pixel(601, 401));
            Assert.Contains(" --cfg/def", Run("cfg /hlp"));
        }

        [Fact]
        public void AccountsAllowOneTempUserUntilLogout() {
            // The arrow marks the logged-in user. After logout it is gone, and creating a temp
            // user is refused.
            Assert.Equal("4456: - Main User [MAIN] <--", Run("/acc --info")[2]);
            Assert.Equal("Temporary user created! ID: 4356", Run("/acc --new")[2]);
            Assert.Equal("Temporary user already exists!", Run("/acc --new")[2]);
            Assert.Equal("4356: - Temp User [TEMP]", Run("/acc --info")[3]);
            Assert.Equal("Logged out successfully!", Run("/acc --logout")[2]);
            Assert.Equal("4456: - Main User [MAIN]", Run("/acc --info")[2]);
            Assert.StartsWith("Permission denied!", Run("/acc --new")[2]);
            Assert.Equal("No user logged in!", Run("/acc --logout")[2]);
        }

        [Fact]
        public void ClearEmptiesTheTerminal() {
            Run("ver");
            Type("cls");
            Key(Keys.Return);
            // cls also removes its own prompt and command lines.
            Assert.Empty(History);
        }

        [Fact]
        public void GuiWindowDragsMinimisesRestoresAndCloses() {
            Run("gui /start");
            // Pixel 10,10 shows the desktop colour while the GUI is up, and terminal commands
            // still run.
            Assert.Equal(Rgb(0, 100, 200), Pixel(10, 10));
            Assert.Equal("MiOS Kernel", Run("ver")[2]);
            // Drag the title bar 100 right and 90 down: the window moves from 100,100 to 200,190.
            Mouse("OnMouseMove", 200, 110);
            Mouse("OnMouseDown", 200, 110);
            Mouse("OnMouseMove", 300, 200);
            Mouse("OnMouseUp", 300, 200);
            // 205,195 now lies inside the moved window, while 150,150, part of its old area, shows
            // the desktop.
            Assert.Equal(Rgb(56, 56, 56), Pixel(205, 195));
            Assert.Equal(Rgb(0, 100, 200), Pixel(150, 150));
            // 655 and 680 are 455 and 480 right of the window's new left edge at 200. The first
            // click minimises it to the taskbar button at 15,575, the click at 50,585 restores it,
            // and the second closes it.
            Click(655, 205);
            Assert.Equal(Rgb(0, 100, 200), Pixel(205, 195));
            Assert.Equal(Rgb(104, 104, 104), Pixel(15, 575));
            Click(50, 585);
            Assert.Equal(Rgb(56, 56, 56), Pixel(205, 195));
            Click(680, 205);
            Assert.Equal(Rgb(0, 100, 200), Pixel(205, 195));
            Run("gui /stop");
            // Stopping restores the black terminal background.
            Assert.Equal(Rgb(0, 0, 0), Pixel(700, 500));
        }

        [Fact]
        public void TedEditsTextAndEscapeReturnsToTheTerminal() {
            Run("/ted");
            Assert.Equal(Rgb(0, 150, 255), Pixel(100, 10));
            Type("ab");
            Key(Keys.Return);
            Type("xyz");
            Key(Keys.Back);
            string[] text = (string[])Field("_tedText");
            Assert.Equal("abWelcome to TED text editor!", text[0]);
            Assert.Equal("xy", text[1]);
            Key(Keys.Escape);
            // Both the Escape KeyDown and the escape character are sent, and the assertions below
            // hold after both.
            Type("\u001b");
            Assert.Equal("TED closed.", History[History.Count - 1]);
            // The array read before closing still holds the edited text.
            Assert.Equal("xy", text[1]);
            Assert.Equal("/mios", Run("pwd")[2]);
        }

        [Fact]
        public void PanicShowsCodeAndEscapeRestoresTerminalAndUptime() {
            SetUptimeMinutes(2);
            Assert.Equal("KERNEL PANIC!", Run("sys /rf stop")[2]);
            Assert.Equal(Rgb(0, 0, 170), Pixel(10, 10));
            Assert.Equal(0x002C0000u, ((PanicInfo)Field("_panicData")).ErrorCode);
            // Escape reboots: the boot banner returns to History[0], and the backdated uptime
            // restarts from zero.
            Key(Keys.Escape);
            Assert.Equal("Dos-Shell-sys 1.0.0.0", History[0]);
            Assert.Equal("0d 0h 0m", Run("uptime")[2]);
            Assert.Equal(Rgb(0, 0, 0), Pixel(700, 500));
        }

        [Fact]
        public void ShutdownClosesTheWindow() {
            Run("shutdown");
            // After shutdown the window is no longer visible.
            Assert.False(_win.Visible);
        }

        [Fact]
        public void HistoryKeepsTheLast1000Lines() {
            // Each Run adds four lines, so 300 runs add 1200 on top of the boot log, which is more
            // than the cap.
            for (int i = 0; i < 300; i++) Run("ver");
            Assert.Equal(1000, History.Count);
            // Index 998 is the last output and 999 the trailing blank, so the oldest lines were
            // the ones dropped.
            Assert.Equal("MiOS Kernel", History[998]);
        }
    }
}
