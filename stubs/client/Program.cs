// Stand-in for the game client (elementclient.exe), so that Play and Unfreeze can be tried
// without the game: one window whose text box shows the arguments it was started with and
// takes whatever is typed into it (the console key, the unfreeze command and Enter).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElementClientStub
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            var box = new TextBox
            {
                Multiline = true,
                Dock = DockStyle.Fill,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font(FontFamily.GenericMonospace, 10),
                Text = "args: " + string.Join(" ", args) + Environment.NewLine
                    + "dir: " + Environment.CurrentDirectory + Environment.NewLine
            };
            box.SelectionStart = box.TextLength;
            var form = new Form { Text = "elementclient (stand-in)", Width = 640, Height = 360 };
            form.Controls.Add(box);
            Application.Run(form);
        }
    }
}
