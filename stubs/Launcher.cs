// Stand-in for the launcher that a release holds: a tiny window that shows its own version.
// FileVersionInfo reads that version as the file's ProductVersion, so the loader can say
// "На диске уже стоит …" once it has been downloaded. Built by stubs/start with mcs.
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

[assembly: AssemblyTitle("Digital Launcher")]
[assembly: AssemblyVersion("1.1.0")]
[assembly: AssemblyInformationalVersion("1.1.0")]

namespace DigitalLoader.Stubs
{
    internal static class Launcher
    {
        private static void Main()
        {
            var form = new Form { Text = "Digital Launcher", ClientSize = new Size(320, 120), StartPosition = FormStartPosition.CenterScreen };
            form.Controls.Add(new Label
            {
                Text = "Digital Launcher " + Application.ProductVersion,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            });
            Application.Run(form);
        }
    }
}
