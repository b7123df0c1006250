/*
 * Creates the window, starts Program.Start on a pool thread once the form loads, and polls Program
 * every second to rebuild the status line.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObveTra
{
    // The main window: it starts the agent and shows its state on one status line.
    public class Form1 : Form
    {
        readonly Label status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = "Starting..." };
        readonly System.Windows.Forms.Timer stateTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        string state;

        public Form1()
        {
            Name = "Form1";
            Text = "ObveTra";
            ClientSize = new Size(420, 60);
            Controls.Add(status);
            // Running Start through Task.Run keeps the window responsive while the agent starts.
            Load += (s, e) => Task.Run(Program.Start);
            stateTimer.Tick += (s, e) => ShowState();
            stateTimer.Start();
        }

        void ShowState()
        {
            var now = $"Telegram: {(Program.IsConnected ? "signed in" : "not signed in")} | Chat server: {(Program.IsTelegramReady ? "linked" : "not linked")}";
            // The label and the console are written only when the text differs from the last one
            // shown.
            if (now != state) SmallLabel(state = now);
        }

        public void SmallLabel(string text)
        {
            // Calls from other threads are posted to the UI thread, because only that thread may
            // change the label.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SmallLabel(text)));
                return;
            }
            status.Text = text;
            Console.WriteLine($"[status] {text}");
        }
    }
}
