/*
 * A simulated kernel console runs inside a WinForms window, drawing everything into an 800x600
 * off-screen buffer held by MiOSGraphics and copying that buffer into a PictureBox. The
 * constructor plays a blocking boot animation and seeds the terminal history, then starts a 10 ms
 * timer. On each tick the timer redraws one of three views from the shared state fields: the text
 * terminal, the TED editor, or the GUI desktop with a draggable terminal window. Key handlers fill
 * an input buffer, and Enter passes it to ExecCommand, whose reply is split into history lines.
 * Mouse handlers move the cursor and drag, minimize, close or restore the terminal window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace MiOS_Subsystem5 {
    /// <summary>
    /// The form owns all state and does all rendering itself. Every visible change is made by
    /// mutating fields and letting the next timer tick, or an explicit draw call, repaint the whole
    /// frame.
    /// </summary>
    public class MiOSWindow : Form {
        /// <summary>
        /// These sizes match the PictureBox and the graphics buffer, and most layout arithmetic
        /// below assumes the 8x16 pixel text cell they imply.
        /// </summary>
        const int SCREEN_WIDTH = 800;
        const int SCREEN_HEIGHT = 600;
        /// <summary>
        /// This user is created in InitUsers and is the only id allowed to create a temporary user
        /// in the /acc command.
        /// </summary>
        const uint MAIN_USER_ID = 4456;

        /// <summary>
        /// This is the off-screen drawing surface. Every Draw method paints into it, and only
        /// UpdateScreen copies it onto _screen.
        /// </summary>
        MiOSGraphics _gfx;
        /// <summary>
        /// This is a WinForms timer, so Timer_Tick runs on the UI thread and never overlaps the key
        /// or mouse handlers.
        /// </summary>
        Timer _timer;
        PictureBox _screen;
        /// <summary>
        /// When set, Timer_Tick draws the desktop instead of the full-screen terminal, and the
        /// mouse handlers react to the window.
        /// </summary>
        bool _guiActive;

        // User system
        bool _needLogin;
        /// <summary>
        /// This flag is cleared by "/acc --logout". "/acc --new" and the "&lt;--" marker in "/acc
        /// --info" both require it.
        /// </summary>
        bool _isLoggedIn;
        uint _currentUserId;

        // Terminal/command history
        List<string> _termHistory;
        /// <summary>
        /// This holds the ASCII bytes of the line being typed. It has 256 slots, and KeyPress stops
        /// at 255 characters.
        /// </summary>
        byte[] _termInput;
        /// <summary>
        /// This counts the valid bytes in _termInput. Backspace only lowers it, and Enter resets it
        /// and zeroes the buffer.
        /// </summary>
        int _termLen;

        // Hostname
        string _hostname;

        // Directory
        string _currentDir;

        // Terminal window
        bool _terminalWindowOpen;
        /// <summary>
        /// This only matters while _terminalWindowOpen is true. When it is set, the window is
        /// replaced by a taskbar button.
        /// </summary>
        bool _terminalWindowMinimized;
        /// <summary>
        /// This is the terminal window rectangle in screen pixels. Dragging changes only the
        /// position, and the size stays at 500x350.
        /// </summary>
        int _winX, _winY, _winW, _winH;

        // Dragging state
        bool _dragging;
        /// <summary>
        /// This is the distance from the window's top-left corner to the pointer when a drag began,
        /// so the window keeps its grip point while moving.
        /// </summary>
        int _dragOffX, _dragOffY;
        /// <summary>
        /// The pointer position is clamped to the screen. The cursor is drawn here, and all hit
        /// tests use these values rather than the event coordinates.
        /// </summary>
        int _mouseX, _mouseY;

        // Config states
        int _configColor;
        /// <summary>
        /// _configColor selects one of four palettes in GetConfigColors, where 0 is the default.
        /// _configMouseVisible shows the cursor in text mode only.
        /// </summary>
        bool _configMouseVisible;

        // File system
        List<FileEntry> _fileList;

        // Users
        List<User> _users;

        // TED editor
        bool _tedActive;
        /// <summary>
        /// These are the editor lines, one string per row, up to 100 rows. A null entry is treated
        /// as an empty line.
        /// </summary>
        string[] _tedText;
        /// <summary>
        /// This is the cursor row in the editor, kept within 0..99 by the Enter handling.
        /// </summary>
        int _tedRow;
        /// <summary>
        /// This is the cursor column, which is an insert position into the current row's string.
        /// Typing stops at column 79.
        /// </summary>
        int _tedCol;
        /// <summary>
        /// This is the number of rows that exist in the editor. DrawTEDEditor renders rows
        /// 0.._tedLine-1, and typing or Enter past the end extends it.
        /// </summary>
        int _tedLine;

        // Panic
        bool _panicActive;
        /// <summary>
        /// These are the values shown on the panic screen. They are rebuilt with the same arguments
        /// when "sys /rf stop" triggers a panic.
        /// </summary>
        PanicInfo _panicData;

        // Environment.TickCount at boot
        int _bootTicks;

        // CD-ROM
        bool _cdPresent;

        /// <summary>
        /// Setup order matters here. State and the PictureBox are created first, and the form is
        /// shown before DrawBootLogo so the boot lines appear as they are drawn. The timer and
        /// input handlers are attached only after the blocking boot animation ends, so nothing
        /// repaints over it.
        /// </summary>
        public MiOSWindow() {
            _guiActive = false;
            _needLogin = false;
            _isLoggedIn = true;
            _currentUserId = MAIN_USER_ID;
            _termHistory = new List<string>();
            _termInput = new byte[256];
            _termLen = 0;
            _hostname = "mios-kernel";
            _currentDir = "/mios";
            _terminalWindowOpen = false;
            _terminalWindowMinimized = false;
            _winX = 100; _winY = 100; _winW = 500; _winH = 350;
            _dragging = false;
            _dragOffX = 0; _dragOffY = 0;
            _mouseX = 400; _mouseY = 300;
            _configColor = 0;
            _configMouseVisible = false;
            _fileList = new List<FileEntry>();
            _users = new List<User>();
            _tedActive = false;
            _tedText = new string[100];
            _tedRow = 0; _tedCol = 0; _tedLine = 0;
            _panicActive = false;
            _panicData = new PanicInfo(0x002C0000, "System Central kernel", "dos-shell-sys 1.0.0.0");
            _bootTicks = Environment.TickCount;
            _cdPresent = false;

            this.Text = "MiOS Kernel - Subsystem 5";
            // The client area is 30 pixels taller than the 600-pixel screen, which leaves a black
            // strip below the PictureBox.
            this.ClientSize = new Size(SCREEN_WIDTH, 630);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.BackColor = Color.Black;

            _screen = new PictureBox();
            _screen.Location = new Point(0, 0);
            _screen.Size = new Size(SCREEN_WIDTH, SCREEN_HEIGHT);
            _screen.BackColor = Color.Black;
            this.Controls.Add(_screen);

            // The buffer is created at the same size as the PictureBox, so each buffer pixel maps
            // one-to-one onto the display.
            _gfx = new MiOSGraphics(SCREEN_WIDTH, SCREEN_HEIGHT, 0);

            InitUsers();
            InitFilesystem();
            SetConfigDefaults();

            Show();
            // This call blocks the UI thread for about 1.7 s: 24 lines at 50 ms each plus a final
            // 500 ms.
            DrawBootLogo();

            // Login state is set again after boot, with the same values the field setup already
            // gave it.
            _isLoggedIn = true;
            _currentUserId = MAIN_USER_ID;
            _needLogin = false;

            // These are the startup lines of the terminal. The Escape handler pushes the same set
            // after a panic so a reboot looks identical.
            PushHistory("Dos-Shell-sys 1.0.0.0");
            PushHistory("Welcome to KRNL 6.0.0");
            PushHistory("");
            PushHistory("# Official Site: https://site.example");
            PushHistory("# Support: https://site.example/faq_main");
            PushHistory("# Update center: https://site.example/dowl_mgr");
            PushHistory("");
            PushHistory("0 configurations, bootloader GNU GRUB");
            PushHistory("Type 'help' to get a list of all available commands.");
            PushHistory("");

            _timer = new Timer();
            // At a 10 ms interval the whole frame is redrawn and copied about a hundred times a
            // second, whether or not anything changed.
            _timer.Interval = 10;
            _timer.Tick += new EventHandler(Timer_Tick);
            _timer.Start();

            _screen.MouseMove += new MouseEventHandler(Screen_MouseMove);
            _screen.MouseDown += new MouseEventHandler(Screen_MouseDown);
            _screen.MouseUp += new MouseEventHandler(Screen_MouseUp);
            _screen.MouseClick += new MouseEventHandler(Screen_MouseClick);
            _screen.KeyDown += new KeyEventHandler(Screen_KeyDown);
            _screen.KeyPress += new KeyPressEventHandler(Screen_KeyPress);

            // Without this, Return, Backspace and Escape could be handled by the form as dialog
            // keys and never reach Screen_KeyDown.
            _screen.PreviewKeyDown += new PreviewKeyDownEventHandler(Screen_PreviewKeyDown);

            _screen.Focus();
            // A PictureBox does not take focus by default. Focusing it here, on Load, and after
            // every click keeps keystrokes routed to its handlers.
            _screen.TabStop = true;

            this.Load += (s, e) => { _screen.Focus(); };
        }

        /// <summary>
        /// This registers the single permanent account and makes it current. The temporary account
        /// from "/acc --new" is added later to the same list.
        /// </summary>
        void InitUsers() {
            User mainUser = new User();
            mainUser.Id = MAIN_USER_ID;
            mainUser.Name = "Main User";
            mainUser.IsTemp = false;
            mainUser.IsActive = true;
            _users.Add(mainUser);
            _currentUserId = MAIN_USER_ID;
        }

        /// <summary>
        /// The file system is a flat list with no nesting: three directory entries whose names keep
        /// the leading slash, and five files. The file sizes grow by 512 from 1024, so kernel.bin
        /// is 1024 and grub.cfg is 3072.
        /// </summary>
        void InitFilesystem() {
            string[] dirs = { "/mios", "/boot", "/system" };
            string[] files = { "kernel.bin", "initrd.img", "boot.cfg", "config.cfg", "grub.cfg" };

            foreach (string dir in dirs) {
                FileEntry fe = new FileEntry();
                fe.Name = dir;
                fe.IsDir = true;
                fe.Size = 0;
                _fileList.Add(fe);
            }

            uint fileSize = 1024;
            foreach (string f in files) {
                FileEntry fe = new FileEntry();
                fe.Name = f;
                fe.IsDir = false;
                fe.Size = fileSize;
                _fileList.Add(fe);
                fileSize += 512;
            }
        }

        /// <summary>
        /// This resets color, cursor visibility and cursor position only. It leaves the hostname,
        /// history and window state untouched, so "/config --cfg/def" does not undo a hostname
        /// change.
        /// </summary>
        void SetConfigDefaults() {
            _configColor = 0;
            _configMouseVisible = false;
            _mouseX = 400;
            _mouseY = 300;
        }

        /// <summary>
        /// Any _configColor value outside 1..3 falls through to white on black. Both text-mode
        /// views read their colors here on every frame.
        /// </summary>
        void GetConfigColors(out uint fg, out uint bg) {
            switch (_configColor) {
                case 1: fg = MiOSColor.White.ToUint(); bg = MiOSColor.Red.ToUint(); break;
                case 2: fg = MiOSColor.White.ToUint(); bg = MiOSColor.Blue.ToUint(); break;
                case 3: fg = MiOSColor.Green.ToUint(); bg = MiOSColor.Black.ToUint(); break;
                default: fg = MiOSColor.White.ToUint(); bg = MiOSColor.Black.ToUint(); break;
            }
        }

        /// <summary>
        /// The logo is centered with an 8-pixel glyph width. For example, "MiOS Kernel" has 11
        /// characters, which is 88 px, so x = (800 - 88) / 2 = 356.
        /// </summary>
        void DrawBootLogo() {
            _gfx.Clear(MiOSColor.Black.ToUint());

            string title = "MiOS Kernel";
            int titleWidth = title.Length * 8;
            int titleX = (SCREEN_WIDTH - titleWidth) / 2;
            _gfx.DrawText(titleX, 20, title, MiOSColor.FromRgb(102, 102, 102).ToUint());

            string[] messages = {
                "[SYSTEM BOOT MGR] Initializing VESA framebuffer...",
                "[SYSTEM BOOT MGR] Loading kernel modules...",
                "[SYSTEM BOOT MGR] Initializing IDE controller...",
                "[SYSTEM BOOT MGR] Scanning for ATAPI devices...",
                "[SYSTEM BOOT MGR] Mounting ISO 9660 filesystem...",
                "[SYSTEM BOOT MGR] Starting system services...",
                "[SYSTEM BOOT MGR] Loading terminal interface...",
                "[SYSTEM BOOT MGR] Initializing PS/2 mouse...",
                "[SYSTEM BOOT MGR] Setting up interrupt handlers...",
                "[SYSTEM BOOT MGR] Loading user database...",
                "[SYSTEM BOOT MGR] Starting shell...",
                "[SYSTEM BOOT MGR] config load...",
                "[SYSTEM BOOT MGR] load lib",
                "[SYSTEM BOOT MGR] /mios/usr",
                "[SYSTEM BOOT MGR] load RECOV",
                "[SYSTEM BOOT MGR] load sys backup [/mios : SYS1.000000001]",
                "[SYSTEM BOOT MGR] load sys backup [/mios : SYS1.000000002]",
                "[SYSTEM BOOT MGR] i386 cheking...",
                "[SYSTEM BOOT MGR] ATAPI...",
                "[SYSTEM BOOT MGR] hostname check",
                "[SYSTEM BOOT MGR] sh...",
                "[SYSTEM BOOT MGR] secure load",
                "[SYSTEM BOOT MGR] System ready.",
                "[SYSTEM BOOT MGR] Welcome to system!"
            };

            // Each boot line is drawn and pushed to the shown form with a 50 ms pause.
            int y = 80;
            // Lines advance 20 px from y = 80, so the 24th message lands at y = 540 and the list
            // fits the 600-pixel screen.
            foreach (string msg in messages) {
                _gfx.DrawText(20, y, msg, MiOSColor.FromRgb(200, 200, 200).ToUint());
                y += 20;
                UpdateScreen();
                System.Threading.Thread.Sleep(50);
            }
            // The final pause keeps the finished log visible before the constructor continues to
            // start the timer.
            System.Threading.Thread.Sleep(500);
            UpdateScreen();
        }

        /// <summary>
        /// This is the full-screen text view and is called every tick when the GUI is off. It
        /// clears to the configured background, then either delegates to the editor or draws the
        /// last history lines followed by the prompt and the current input.
        /// </summary>
        void DrawDosTerminal() {
            uint fg, bg;
            GetConfigColors(out fg, out bg);
            _gfx.Clear(bg);

            if (_tedActive) {
                DrawTEDEditor();
            } else {
                // 36 rows of 16 px fill 576 px, leaving exactly one 16 px row for the prompt. For
                // example, with 40 history lines startIdx is 4 and the prompt lands at y = (40 -
                // 4) * 16 = 576.
                int maxLines = 36;
                int startIdx = _termHistory.Count > maxLines ? _termHistory.Count - maxLines : 0;

                for (int i = startIdx; i < _termHistory.Count; i++) {
                    string line = _termHistory[i];
                    int yPos = (i - startIdx) * 16;
                    // 98 characters of 8 px is 784 px, which keeps text inside the 800-pixel
                    // width. Longer lines are cut off, not wrapped.
                    string displayLine = line.Length > 98 ? line.Substring(0, 98) : line;

                    // Line colors are chosen by text prefix. Echoed prompts match only while the
                    // hostname is "mios-kernel", so after a hostname change they use the normal
                    // color.
                    if (line.StartsWith("mios-kernel:~#"))
                        _gfx.DrawText(0, yPos, displayLine, MiOSColor.FromRgb(148, 148, 148).ToUint(), bg);
                    else if (line.StartsWith("Error") || line.StartsWith("Unknown"))
                        _gfx.DrawText(0, yPos, displayLine, MiOSColor.FromRgb(129, 129, 129).ToUint(), bg);
                    else
                        _gfx.DrawText(0, yPos, displayLine, fg, bg);
                }

                int promptY = (_termHistory.Count - startIdx) * 16;
                string prompt = FormatPrompt();
                _gfx.DrawText(0, promptY, prompt, MiOSColor.FromRgb(104, 104, 104).ToUint(), bg);

                if (_termLen > 0) {
                    string input = Encoding.ASCII.GetString(_termInput, 0, _termLen);
                    // The typed text starts right after the prompt, at 8 px per prompt character.
                    _gfx.DrawText(prompt.Length * 8, promptY, input, fg, bg);
                }

                if (_configMouseVisible)
                    DrawMouseCursor();

                // This update sits inside the else branch because DrawTEDEditor performs its own
                // UpdateScreen.
                UpdateScreen();
            }
        }

        /// <summary>
        /// This draws the editor over the whole screen: a title bar, the used rows, a status line
        /// and a 1-pixel text cursor. It reads the _ted fields and never changes them.
        /// </summary>
        void DrawTEDEditor() {
            uint fg, bg;
            GetConfigColors(out fg, out bg);

            int offset = 4;
            int x = offset;
            int y = offset;
            // w and h are the right and bottom limits, not sizes. With offset 4 they are 796 and
            // 596, and the widths below subtract x from them.
            int w = SCREEN_WIDTH - offset;
            int h = SCREEN_HEIGHT - offset;

            _gfx.Clear(bg);

            uint barColor = MiOSColor.FromRgb(0, 150, 255).ToUint();
            _gfx.FillRect(x, y, w - x - offset, 16, barColor);
            _gfx.DrawRectBorder(x, y, w - x, 16, MiOSColor.Black.ToUint());

            int textX = x + 12;
            int textY = y + 16;
            // This gives (596 - 20 - 30) / 16 = 34 visible rows. Rows beyond 34 are kept in
            // _tedText but are not drawn, and the view does not scroll.
            int maxRows = (h - textY - 30) / 16;
            int rows = _tedLine;

            for (int i = 0; i < maxRows && i < rows; i++) {
                string line = i < _tedText.Length && _tedText[i] != null ? _tedText[i] : "";
                // This is (796 - 16 - 16) / 8 = 95 characters, more than the 79-column typing
                // limit, so stored text is never cut off here.
                int maxChars = (w - textX - 16) / 8;
                string displayLine = line.Length > maxChars ? line.Substring(0, maxChars) : line;
                _gfx.DrawText(textX, textY + i * 16, displayLine, fg, bg);
            }

            string status = "ted (text editor) version 1.0.0.0 By Torbenia";
            _gfx.DrawText(textX, h - 24, status, MiOSColor.FromRgb(100, 200, 100).ToUint(), bg);

            // The cursor is placed from the row and column alone, assuming 8x16 cells, whether or
            // not the row is drawn.
            int cursorX = textX + _tedCol * 8;
            int cursorY = textY + _tedRow * 16;
            _gfx.FillRect(cursorX, cursorY, 1, 16, MiOSColor.White.ToUint());

            UpdateScreen();
        }

        /// <summary>
        /// This draws the GUI terminal window at _winX/_winY. The steps run in order: the shadow,
        /// the frame, the title bar with its minimize and close buttons, then the history and
        /// prompt clipped to the inner area. The button rectangles here must match the hit tests in
        /// Screen_MouseDown.
        /// </summary>
        void DrawWindow() {
            int winX = _winX;
            int winY = _winY;
            int winW = _winW;
            int winH = _winH;

            // The pixels with i + j < 5 form a 15-pixel staircase just outside the right and
            // bottom edges, giving a small drop shadow.
            for (int i = 0; i < 5; i++) {
                for (int j = 0; j < 5; j++) {
                    if (j + i < 5) {
                        _gfx.PutPixel(winX + winW + j, winY + 5 + i, MiOSColor.Black.ToUint());
                        _gfx.PutPixel(winX + 5 + j, winY + winH + i, MiOSColor.Black.ToUint());
                    }
                }
            }

            _gfx.FillRect(winX, winY, winW, winH, MiOSColor.FromRgb(235, 235, 235).ToUint());
            _gfx.DrawRectBorder(winX, winY, winW, winH, MiOSColor.FromRgb(87, 87, 87).ToUint());
            _gfx.DrawRectBorder(winX + 1, winY + 1, winW - 2, winH - 2, MiOSColor.White.ToUint());

            // This 30 px height is also the drag band tested in Screen_MouseDown and the offset of
            // the text area below.
            int titleBarH = 30;
            _gfx.FillRect(winX + 2, winY + 2, winW - 4, titleBarH, MiOSColor.FromRgb(56, 56, 56).ToUint());
            _gfx.DrawText(winX + 10, winY + 8, "Terminal", MiOSColor.White.ToUint(), MiOSColor.FromRgb(90, 90, 90).ToUint());

            // The minimize button is 20x20, 55 px in from the right edge, and the close button is
            // 30 px in. Screen_MouseDown repeats these offsets.
            int minBtnX = winX + winW - 55;
            int minBtnY = winY + 5;
            _gfx.FillRect(minBtnX, minBtnY, 20, 20, MiOSColor.FromRgb(180, 180, 180).ToUint());
            _gfx.DrawRectBorder(minBtnX, minBtnY, 20, 20, MiOSColor.FromRgb(100, 100, 100).ToUint());
            _gfx.FillRect(minBtnX + 4, minBtnY + 10, 12, 2, MiOSColor.Black.ToUint());

            int closeBtnX = winX + winW - 30;
            int closeBtnY = winY + 5;
            _gfx.FillRect(closeBtnX, closeBtnY, 20, 20, MiOSColor.FromRgb(200, 80, 80).ToUint());
            _gfx.DrawRectBorder(closeBtnX, closeBtnY, 20, 20, MiOSColor.FromRgb(100, 100, 100).ToUint());
            _gfx.DrawText(closeBtnX + 6, closeBtnY + 4, "X", MiOSColor.White.ToUint(), MiOSColor.FromRgb(200, 80, 80).ToUint());

            int termX = winX + 2;
            int termY = winY + titleBarH + 2;
            int termW = winW - 4;
            int termH = winH - titleBarH - 4;

            _gfx.FillRect(termX, termY, termW, termH, MiOSColor.Black.ToUint());
            _gfx.DrawRectBorder(termX, termY, termW, termH, MiOSColor.FromRgb(128, 128, 128).ToUint());

            // For the default 500x350 window, termH = 316 and termW = 496. That gives (316 - 20) /
            // 16 = 18 history rows and (496 - 20) / 8 = 59 characters per row.
            int maxLines = (termH - 20) / 16;
            int startIdx = _termHistory.Count > maxLines ? _termHistory.Count - maxLines : 0;

            for (int i = startIdx; i < _termHistory.Count; i++) {
                string line = _termHistory[i];
                int maxChars = (termW - 20) / 8;
                string displayLine = line.Length > maxChars ? line.Substring(0, maxChars) : line;
                int y = termY + 10 + (i - startIdx) * 16;

                if (line.StartsWith("mios-kernel:~#"))
                    _gfx.DrawText(termX + 10, y, displayLine, MiOSColor.FromRgb(148, 148, 148).ToUint(), MiOSColor.Black.ToUint());
                else if (line.StartsWith("Error") || line.StartsWith("Unknown"))
                    _gfx.DrawText(termX + 10, y, displayLine, MiOSColor.FromRgb(110, 109, 109).ToUint(), MiOSColor.Black.ToUint());
                else
                    _gfx.DrawText(termX + 10, y, displayLine, MiOSColor.White.ToUint(), MiOSColor.Black.ToUint());
            }

            // The prompt follows the last shown history line. When all maxLines rows are used, it
            // sits just below them inside the 20 px allowance.
            int promptY = termY + 10 + (_termHistory.Count - startIdx) * 16;
            string prompt = FormatPrompt();
            _gfx.DrawText(termX + 10, promptY, prompt, MiOSColor.FromRgb(133, 133, 133).ToUint(), MiOSColor.Black.ToUint());

            if (_termLen > 0) {
                string input = Encoding.ASCII.GetString(_termInput, 0, _termLen);
                _gfx.DrawText(termX + 10 + prompt.Length * 8, promptY, input, MiOSColor.White.ToUint(), MiOSColor.Black.ToUint());
            }

            // The cursor is always drawn in GUI mode, unlike text mode, where _configMouseVisible
            // decides.
            DrawMouseCursor();
            UpdateScreen();
        }

        /// <summary>
        /// This is the desktop view, drawn every tick while _guiActive is set. It shows the window
        /// when it is open and not minimized, or a taskbar button when it is minimized, then the
        /// cursor.
        /// </summary>
        void DrawGUIMode() {
            _gfx.Clear(MiOSColor.FromRgb(0, 100, 200).ToUint());

            if (_terminalWindowOpen && !_terminalWindowMinimized)
                DrawWindow();

            if (_terminalWindowOpen && _terminalWindowMinimized) {
                // The taskbar occupies the bottom 30 px. The button rectangle at x 10..110, y
                // taskY+2..taskY+28 is the same one Screen_MouseClick tests to restore the window.
                int taskY = SCREEN_HEIGHT - 30;
                _gfx.FillRect(0, taskY, SCREEN_WIDTH, 30, MiOSColor.FromRgb(0, 100, 200).ToUint());

                int btnX = 10;
                int btnY = taskY + 2;
                _gfx.FillRect(btnX, btnY, 100, 26, MiOSColor.FromRgb(104, 104, 104).ToUint());
                _gfx.DrawRectBorder(btnX, btnY, 100, 26, MiOSColor.FromRgb(120, 120, 120).ToUint());
                _gfx.DrawText(btnX + 10, btnY + 6, "Terminal",
                    MiOSColor.White.ToUint(), MiOSColor.FromRgb(19, 19, 19).ToUint());
            }

            DrawMouseCursor();
            UpdateScreen();
        }

        /// <summary>
        /// This draws an 8x8 box with a dark center, with its top-left corner at the pointer. The
        /// 8-pixel size is why Screen_MouseMove clamps the pointer to 792 and 592.
        /// </summary>
        void DrawMouseCursor() {
            int size = 8;
            _gfx.FillRect(_mouseX, _mouseY, size, size, MiOSColor.White.ToUint());
            _gfx.DrawRectBorder(_mouseX, _mouseY, size, size, MiOSColor.Black.ToUint());
            _gfx.FillRect(_mouseX + 2, _mouseY + 2, 4, 4, MiOSColor.Black.ToUint());
        }

        /// <summary>
        /// Every line of the panic screen is centered by character count. For example, the
        /// 30-character title is 240 px wide, so it starts at x = 280. The screen is drawn once
        /// when triggered and stays up because Timer_Tick skips redraws while _panicActive is set.
        /// </summary>
        void DrawPanicScreen() {
            uint panicBg = MiOSColor.FromRgb(0, 0, 170).ToUint();
            _gfx.Clear(panicBg);

            string title = "! Central Kernel FATAL ERROR !";
            int titleWidth = title.Length * 8;
            int titleX = (SCREEN_WIDTH - titleWidth) / 2;
            _gfx.FillRect(20, 60, 760, 4, MiOSColor.Red.ToUint());
            _gfx.DrawText(titleX, 40, title, MiOSColor.White.ToUint(), panicBg);

            string panicCode = "[kernel panic]     [mi-kernel]";
            int codeWidth = panicCode.Length * 8;
            int codeX = (SCREEN_WIDTH - codeWidth) / 2;
            _gfx.DrawText(codeX, 70, panicCode, MiOSColor.White.ToUint(), panicBg);

            string msgText = "Please reboot your PC!";
            int msgWidth = msgText.Length * 8;
            int msgX = (SCREEN_WIDTH - msgWidth) / 2;
            _gfx.DrawText(msgX, 110, msgText, MiOSColor.White.ToUint(), panicBg);

            _gfx.FillRect(40, 140, 720, 2, MiOSColor.White.ToUint());
            _gfx.DrawText(40, 170, "tech info:", MiOSColor.White.ToUint(), panicBg);

            int errCodeY = 200;
            // The "X8" format pads the code to eight uppercase hex digits after the literal "0x".
            _gfx.DrawText(40, errCodeY, "[Error code:] 0x" + _panicData.ErrorCode.ToString("X8"), MiOSColor.White.ToUint(), panicBg);
            _gfx.DrawText(40, errCodeY + 30, "[res:] " + _panicData.Res, MiOSColor.White.ToUint(), panicBg);
            _gfx.DrawText(40, errCodeY + 60, "[shell:] " + _panicData.Shell, MiOSColor.White.ToUint(), panicBg);

            string footer = "System halted - Press any key to reboot";
            int footerWidth = footer.Length * 8;
            int footerX = (SCREEN_WIDTH - footerWidth) / 2;
            _gfx.DrawText(footerX, 560, footer, MiOSColor.FromRgb(150, 150, 150).ToUint(), panicBg);

            UpdateScreen();
        }

        /// <summary>
        /// The PictureBox is given its own clone of the buffer so drawing can continue on _gfx. The
        /// previous clone is disposed first, so only one copy is kept per screen.
        /// </summary>
        void UpdateScreen() {
            if (_screen.Image != null)
                _screen.Image.Dispose();
            _screen.Image = (Bitmap)_gfx.GetBitmap().Clone();
            _screen.Refresh();
        }

        string FormatPrompt() {
            return _hostname + ":~# ";
        }

        /// <summary>
        /// History is capped at 1000 lines by dropping the oldest, so the draw methods only ever
        /// see the most recent lines.
        /// </summary>
        void PushHistory(string line) {
            if (_termHistory.Count >= 1000)
                _termHistory.RemoveAt(0);
            _termHistory.Add(line);
        }

        void ClearHistory() {
            _termHistory.Clear();
        }

        /// <summary>
        /// Every entry in _fileList is listed whatever path is given. The path appears only in the
        /// header. Directories have no size, and files show their size in bytes.
        /// </summary>
        string ListDirectory(string path) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Directory: " + path);
            sb.AppendLine("====================");
            sb.AppendLine(_cdPresent ? "[CD-ROM] ISO 9660 filesystem detected" : "From memory (GRUB)");
            sb.AppendLine("====================");

            foreach (var entry in _fileList) {
                string dirTag = entry.IsDir ? "[D] " : "[F] ";
                string sizeStr = entry.IsDir ? "" : " (" + entry.Size + "b)";
                sb.AppendLine(dirTag + entry.Name + sizeStr);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Names are compared exactly against entries, and directory names include the leading
        /// slash, so "cd /boot" succeeds while "cd boot" does not. ".." never changes _currentDir.
        /// </summary>
        string ChangeDirectory(string path) {
            if (path == "/" || string.IsNullOrEmpty(path)) {
                _currentDir = "/mios";
                return "Changed to /mios";
            } else if (path == "..") {
                return "Already at root";
            } else {
                bool found = false;
                foreach (var entry in _fileList) {
                    if (entry.Name == path && entry.IsDir) {
                        found = true;
                        break;
                    }
                }
                if (found) {
                    _currentDir = path;
                    return "Changed to: " + path;
                } else {
                    return "Directory not found!";
                }
            }
        }

        string ExecCommand(string input) {
            string cmd = input.Trim();
            // Splitting with RemoveEmptyEntries folds repeated spaces together, so a blank or
            // space-only line yields no parts and an empty reply.
            string[] parts = cmd.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "";

            string action = parts[0].ToLower();

            switch (action) {
                case "help":
                    return "MiOS Kernel Commands:\n" +
                           "  tech          - System info\n" +
                           "  ver           - Kernel version\n" +
                           "  mem           - Memory info\n" +
                           "  uptime        - System uptime\n" +
                           "  about         - About MiOS\n" +
                           "  kernel        - Kernel details\n" +
                           "  devs          - Developers\n" +
                           "  dir, ls       - List directory\n" +
                           "  cd <dir>      - Change directory\n" +
                           "  pwd           - Show current dir\n" +
                           "  cd-inf        - Directory info\n" +
                           "  gui /start    - Start GUI\n" +
                           "  gui /stop     - Stop GUI\n" +
                           "  hostname      - Show hostname\n" +
                           "  hostname edit - Change hostname\n" +
                           "  cls, clear    - Clear terminal\n" +
                           "  reboot        - Reboot system\n" +
                           "  shutdown      - Shutdown system\n" +
                           "  task          - View task keys\n" +
                           "  /ted          - Start TED editor\n" +
                           "  /ted --stop   - Stop TED editor\n" +
                           "  /acc --info   - Show all users\n" +
                           "  /acc --new    - Create temp user\n" +
                           "  /acc --logout - Logout current user\n" +
                           "  /config --color 'def/red/blue/green'\n" +
                           "  /config --mouse/on\n" +
                           "  /config --mouse/off\n" +
                           "  /config --hostname 'new name'\n" +
                           "  /config --cfg/def\n" +
                           "  sys /rf stop  - Kernel panic\n" +
                           "  dice          - Roll a dice";

                case "tech":
                    return "MiOS Kernel\n" +
                           "Architecture: x64\n" +
                           "VESA Mode: 800x600\n" +
                           "Terminal: VESA-based\n" +
                           "Build Date: 2026";

                case "ver":
                    return "MiOS Kernel";

                case "mem":
                    return "Memory: 4096 MB (detected)";

                case "task":
                    return "task keys:\n" +
                           "===============================\n" +
                           "set keys:             settings:\n" +
                           "lib.rs                kernel\n" +
                           "mouse.rs              mouse\n" +
                           "keyboard.rs           keyboard";

                case "uptime":
                    // Example: 3720000 ms since boot is 3720 seconds, 62 minutes, 1 hour, giving
                    // "0d 1h 2m".
                    int seconds = (Environment.TickCount - _bootTicks) / 1000;
                    // Each unit is derived from the total seconds, so the hour and minute parts
                    // are reduced with % before printing.
                    int minutes = seconds / 60;
                    int hours = minutes / 60;
                    int days = hours / 24;
                    return days + "d " + (hours % 24) + "h " + (minutes % 60) + "m";

                case "about":
                    return "MiOS - Free Kernel\n" +
                           "Created in 2026\n" +
                           "By SYLATIA";

                case "devs":
                    return "MiOS Developers: SYLATIA Team";

                case "pwd":
                    return _currentDir;

                case "cd":
                    if (parts.Length >= 2)
                        return ChangeDirectory(parts[1]);
                    else {
                        _currentDir = "/mios";
                        return "Changed to /mios";
                    }

                case "cd-inf":
                case "cdinfo":
                    return "Current directory: " + _currentDir + "\nCD-ROM: " +
                           (_cdPresent ? "ISO 9660" : "None (using memory image)") +
                           "\nFiles: " + _fileList.Count;

                case "dir":
                case "ls":
                    return ListDirectory(_currentDir);

                case "cls":
                case "clear":
                    ClearHistory();
                    // Screen_KeyDown checks for this control-character marker and skips echoing
                    // the command, so the cleared screen starts empty apart from the prompt.
                    return "\u0004";

                case "hostname":
                    if (parts.Length >= 3 && parts[1].ToLower() == "edit") {
                        // The new hostname is a single word, since the input is split on spaces.
                        // It changes the prompt immediately through FormatPrompt.
                        _hostname = parts[2];
                        return "Hostname changed to: " + _hostname;
                    }
                    return _hostname;

                case "kernel":
                    return "MiOS Kernel \n" +
                           "Filesystem: ISO 9660\n" +
                           "CD-ROM: ATAPI/IDE (Real hardware access)\n" +
                           "Bootloader: Multiboot GNU/GRUB";

                case "reboot":
                    // The restart is requested here, but the reply string is still returned and
                    // pushed to history.
                    System.Windows.Forms.Application.Restart();
                    return "Rebooting...";

                case "shutdown":
                    System.Windows.Forms.Application.Exit();
                    return "System halted.";

                case "dice":
                    // A new Random is created per roll. Next(1, 7) has an exclusive upper bound,
                    // so the result is 1 through 6.
                    Random rand = new Random();
                    return "Roll: " + rand.Next(1, 7);

                case "gui":
                    if (parts.Length >= 2) {
                        if (parts[1] == "/start") {
                            // Starting the GUI opens an unminimized window and stopping it closes
                            // the window, so each mode switch starts from a known window state.
                            _guiActive = true;
                            _terminalWindowOpen = true;
                            _terminalWindowMinimized = false;
                            return "[KERNEL] starting gui...";
                        } else if (parts[1] == "/stop") {
                            _guiActive = false;
                            _terminalWindowOpen = false;
                            _terminalWindowMinimized = false;
                            return "[KERNEL] gui stop...";
                        }
                    }
                    return "Usage: gui /start  or  gui /stop";

                case "/ted":
                    if (parts.Length >= 2 && parts[1] == "--stop") {
                        _tedActive = false;
                        return "TED closed.";
                    }
                    // Starting TED discards any previous text and seeds row 0 with a welcome line.
                    // The cursor sits at column 0 of that line, so typing inserts before it.
                    _tedActive = true;
                    _tedRow = 0;
                    _tedCol = 0;
                    _tedLine = 0;
                    _tedText = new string[100];
                    _tedText[0] = "Welcome to TED text editor!";
                    _tedLine = 1;
                    return "TED started. Type text to edit.";

                case "/acc":
                    if (parts.Length >= 2) {
                        if (parts[1] == "--info") {
                            StringBuilder sbUsers = new StringBuilder();
                            foreach (var u in _users) {
                                // Inactive accounts are skipped. The arrow marks the current
                                // account only while someone is logged in.
                                if (!u.IsActive) continue;
                                sbUsers.AppendLine(u.Id + ": - " + u.Name + (u.IsTemp ? " [TEMP]" : " [MAIN]") +
                                                   (u.Id == _currentUserId && _isLoggedIn ? " <--" : ""));
                            }
                            return sbUsers.ToString();
                        } else if (parts[1] == "--new") {
                            // After "--logout" the current id is 0, so creation is refused until
                            // the main account is current again.
                            if (_currentUserId == MAIN_USER_ID && _isLoggedIn) {
                                bool tempExists = false;
                                foreach (var u in _users) {
                                    if (u.IsTemp && u.IsActive) { tempExists = true; break; }
                                }
                                if (tempExists) return "Temporary user already exists!";
                                // The single-temporary-account check above runs before the
                                // 10-entry cap. That check stops a second active one, so the cap
                                // matters only if other accounts exist in _users.
                                if (_users.Count >= 10) return "Maximum users reached!";

                                User newUser = new User();
                                newUser.Id = 4356;
                                newUser.Name = "Temp User";
                                newUser.IsTemp = true;
                                newUser.IsActive = true;
                                _users.Add(newUser);
                                return "Temporary user created! ID: 4356";
                            } else {
                                return "Permission denied! Only Main User can create temporary users.";
                            }
                        } else if (parts[1] == "--logout") {
                            if (_isLoggedIn) {
                                _isLoggedIn = false;
                                // This also sets _needLogin, and it leaves the user list
                                // unchanged.
                                _currentUserId = 0;
                                _needLogin = true;
                                return "Logged out successfully!";
                            } else {
                                return "No user logged in!";
                            }
                        }
                    }
                    return "Usage: /acc --info | --new | --logout";

                case "/config":
                    if (parts.Length >= 2) {
                        if (parts[1] == "--color" && parts.Length >= 3) {
                            string colorName = parts[2].ToLower();
                            switch (colorName) {
                                case "def": _configColor = 0; return "Color set to default (white on black)";
                                case "red": _configColor = 1; return "Color set to red (white on red)";
                                case "blue": _configColor = 2; return "Color set to blue (white on blue)";
                                case "green": _configColor = 3; return "Color set to green (green on black)";
                                default: return "Invalid color! Use: def, red, blue, green";
                            }
                        } else if (parts[1] == "--mouse/on") {
                            _configMouseVisible = true;
                            return "Mouse cursor enabled in DOS mode!";
                        } else if (parts[1] == "--mouse/off") {
                            _configMouseVisible = false;
                            return "Mouse cursor disabled in DOS mode!";
                        } else if (parts[1] == "--hostname" && parts.Length >= 3) {
                            _hostname = parts[2];
                            return "Hostname changed successfully!";
                        } else if (parts[1] == "--cfg/def") {
                            // This is the same reset used at startup.
                            SetConfigDefaults();
                            return "All settings reset to default!";
                        }
                    }
                    return "Usage: /config --color --mouse/on --mouse/off --hostname --cfg/def";

                case "cfg":
                    if (parts.Length >= 2 && parts[1] == "/hlp")
                        return "Config keys:\n" +
                               " --color 'def/red/blue/green'\n" +
                               " --mouse/on\n" +
                               " --mouse/off\n" +
                               " --hostname 'new name'\n" +
                               " --cfg/def";
                    return "Unknown config command";

                case "sys":
                    if (parts.Length >= 3 && parts[1] == "/rf" && parts[2] == "stop") {
                        // The flag is set before drawing, so the next timer tick already skips
                        // redrawing and the panic screen stays visible. The reply is still pushed
                        // to history by Screen_KeyDown.
                        _panicActive = true;
                        _panicData = new PanicInfo(0x002C0000, "System Central kernel", "dos-shell-sys 1.0.0.0");
                        DrawPanicScreen();
                        return "KERNEL PANIC!";
                    }
                    return "Usage: sys /rf stop";

                case "rus":
                    return "Привет! Иди на х^й";

                default:
                    return "Unknown command. Type 'help' for available commands.";
            }
        }

        /// <summary>
        /// While a panic is showing, nothing is redrawn. Otherwise the mode flag picks the desktop
        /// or the full-screen terminal, which also covers the editor.
        /// </summary>
        void Timer_Tick(object sender, EventArgs e) {
            if (_panicActive) {
                return;
            }

            if (_guiActive) {
                DrawGUIMode();
            } else {
                DrawDosTerminal();
            }
        }

        void Screen_MouseMove(object sender, MouseEventArgs e) {
            // The pointer is clamped to 0..792 and 0..592, so the 8x8 cursor always lies fully
            // inside the buffer.
            _mouseX = Math.Min(Math.Max(e.X, 0), 792);
            _mouseY = Math.Min(Math.Max(e.Y, 0), 592);

            if (_dragging && _terminalWindowOpen && !_terminalWindowMinimized) {
                int newX = _mouseX - _dragOffX;
                int newY = _mouseY - _dragOffY;
                // Dragging keeps the window inside the screen and above the taskbar strip. For a
                // 500x350 window, x stays within 0..300 and y within 0..220.
                _winX = Math.Max(0, Math.Min(newX, SCREEN_WIDTH - _winW));
                _winY = Math.Max(0, Math.Min(newY, SCREEN_HEIGHT - _winH - 30));
            }
        }

        /// <summary>
        /// The three tests run in sequence on the same press. The close and minimize buttons lie
        /// inside the 30 px title band, so the press first starts a drag and then the button branch
        /// cancels it. Closing also prevents minimizing, since the minimize test still runs but the
        /// window is no longer drawn open.
        /// </summary>
        void Screen_MouseDown(object sender, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                if (_guiActive && _terminalWindowOpen && !_terminalWindowMinimized) {
                    int winX = _winX;
                    int winY = _winY;
                    int winW = _winW;

                    if (_mouseX >= winX && _mouseX <= winX + winW &&
                        _mouseY >= winY && _mouseY <= winY + 30) {
                        _dragging = true;
                        _dragOffX = _mouseX - winX;
                        _dragOffY = _mouseY - winY;
                    }

                    int closeX = winX + winW - 30;
                    int closeY = winY + 5;
                    if (_mouseX >= closeX && _mouseX <= closeX + 20 &&
                        _mouseY >= closeY && _mouseY <= closeY + 20) {
                        _terminalWindowOpen = false;
                        _terminalWindowMinimized = false;
                        _dragging = false;
                    }

                    int minX = winX + winW - 55;
                    int minY = winY + 5;
                    if (_mouseX >= minX && _mouseX <= minX + 20 &&
                        _mouseY >= minY && _mouseY <= minY + 20) {
                        _terminalWindowMinimized = true;
                        _dragging = false;
                    }
                }
            }
        }

        /// <summary>
        /// Releasing the left button always ends a drag, even one that never began.
        /// </summary>
        void Screen_MouseUp(object sender, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                _dragging = false;
            }
        }

        /// <summary>
        /// A click on the taskbar button restores the window. Focus is taken back after every click
        /// so typing keeps reaching the key handlers.
        /// </summary>
        void Screen_MouseClick(object sender, MouseEventArgs e) {
            if (_guiActive && _terminalWindowOpen && _terminalWindowMinimized) {
                int taskY = SCREEN_HEIGHT - 30;
                if (_mouseY >= taskY + 2 && _mouseY <= taskY + 28 &&
                    _mouseX >= 10 && _mouseX <= 110) {
                    _terminalWindowMinimized = false;
                }
            }
            _screen.Focus();
        }

        /// <summary>
        /// Enter, Backspace and Escape are handled here. Printable characters are added in
        /// Screen_KeyPress, which therefore ignores codes 13 and 8.
        /// </summary>
        void Screen_KeyDown(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Return) {
                if (_tedActive) {
                    // Enter in the editor only moves the cursor to column 0 of the next row and
                    // does not split the line. Row 99 is the last row, and _tedLine grows to
                    // include the row reached.
                    _tedRow++;
                    _tedCol = 0;
                    if (_tedRow >= 100) _tedRow = 99;
                    if (_tedRow >= _tedLine) _tedLine = _tedRow + 1;
                } else {
                    // The typed bytes are decoded as ASCII before being handed to ExecCommand.
                    string input = Encoding.ASCII.GetString(_termInput, 0, _termLen);
                    string result = ExecCommand(input);

                    if (result != "\u0004") {
                        // Each echo is a bare prompt line, then the input on its own line, then
                        // one history line per result line, then a blank separator.
                        PushHistory(FormatPrompt());
                        if (!string.IsNullOrEmpty(input)) PushHistory(input);
                        if (!string.IsNullOrEmpty(result) && result != "\u0004") {
                            string[] resultLines = result.Split('\n');
                            foreach (string line in resultLines) PushHistory(line);
                        }
                        PushHistory("");
                    }
                    _termLen = 0;
                    // The buffer is zeroed as well as _termLen reset, so stale bytes from longer
                    // earlier input are gone.
                    Array.Clear(_termInput, 0, _termInput.Length);
                }
            } else if (e.KeyCode == Keys.Back) {
                // Backspace in the editor deletes the character before the cursor, and does
                // nothing at column 0. In the terminal it only shortens _termLen.
                if (_tedActive && _tedCol > 0) {
                    _tedCol--;
                    if (_tedRow < _tedText.Length && _tedText[_tedRow] != null) {
                        string line = _tedText[_tedRow];
                        if (_tedCol < line.Length) {
                            _tedText[_tedRow] = line.Remove(_tedCol, 1);
                        }
                    }
                } else if (!_tedActive && _termLen > 0) {
                    _termLen--;
                }
            } else if (e.KeyCode == Keys.Escape) {
                // Leaving a panic acts as a reboot. The uptime base is reset and the history is
                // replaced with the startup banner, and the next timer tick resumes drawing.
                if (_panicActive) {
                    _panicActive = false;
                    _bootTicks = Environment.TickCount;
                    ClearHistory();
                    PushHistory("Dos-Shell-sys 1.0.0.0");
                    PushHistory("Welcome to KRNL 6.0.0");
                    PushHistory("");
                    PushHistory("# Official Site: https://site.example");
                    PushHistory("# Support: https://site.example/faq_main");
                    PushHistory("# Update center: https://site.example/dowl_mgr");
                    PushHistory("");
                    PushHistory("0 configurations, bootloader GNU GRUB");
                    PushHistory("Type 'help' to get a list of all available commands.");
                    PushHistory("");
                } else if (_tedActive) {
                    // Escape leaves TED the way "/ted --stop" does, before its KeyPress arrives.
                    PushHistory(ExecCommand("/ted --stop"));
                }
            }
        }

        /// <summary>
        /// This handles printable input. In the editor it inserts the character at the cursor
        /// column. In the terminal it appends the byte to _termInput. Enter and Backspace are
        /// skipped here because Screen_KeyDown handles them.
        /// </summary>
        void Screen_KeyPress(object sender, KeyPressEventArgs e) {
            if (_tedActive) {
                if (e.KeyChar == 8) return;
                if (e.KeyChar == 13) return;
                // Typing is limited to 79 characters per row. The column check before Insert keeps
                // the insert position inside the current row's string.
                if (_tedCol < 79 && _tedRow < 100) {
                    string line = _tedText[_tedRow] ?? "";
                    if (_tedCol > line.Length) return;
                    line = line.Insert(_tedCol, e.KeyChar.ToString());
                    _tedText[_tedRow] = line;
                    _tedCol++;
                    if (_tedRow >= _tedLine) _tedLine = _tedRow + 1;
                }
            } else {
                if (e.KeyChar == 13 || e.KeyChar == 8) return;
                // Control characters below 32 are ignored, and the 255 limit leaves the last slot
                // of the 256-byte buffer unused. The character is cast straight to a byte.
                if (_termLen < 255 && e.KeyChar >= 32) {
                    _termInput[_termLen++] = (byte)e.KeyChar;
                }
            }
        }

        /// <summary>
        /// Marking these three keys as input keys lets the PictureBox raise KeyDown for them
        /// instead of the form treating them as navigation or dialog keys.
        /// </summary>
        void Screen_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e) {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Back || e.KeyCode == Keys.Escape) {
                e.IsInputKey = true;
            }
        }
    }
}
