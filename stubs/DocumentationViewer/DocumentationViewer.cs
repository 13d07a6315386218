// Stand-in for the documentation viewer, a host program this machine lacks: it shows which
// document it was asked for ("doc=<name>") and does nothing more. The trend editor finds its
// folder in the registry (see the README's setup).
using System;
using System.Windows.Forms;

namespace DocumentationViewer
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string doc = "";
            foreach (string arg in args)
                if (arg.StartsWith("doc="))
                    doc = arg.Substring(4);
            Console.WriteLine("Documentation viewer: " + doc);
            MessageBox.Show("Document: " + doc, "Documentation viewer");
        }
    }
}
