using System;
using System.Windows.Forms;

namespace MeshAssistant
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new TechnicianViewerForm(args));
        }
    }
}
