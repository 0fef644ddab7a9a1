using System;
using System.IO;
using System.Windows.Forms;

namespace Editor
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            EditorForm form;
            // The constructor shows its own error and throws when the file can't be opened.
            try { form = new EditorForm(args.Length > 0 ? Path.GetFullPath(args[0]) : null); }
            catch (Exception) { return; }
            Application.Run(form);
        }
    }
}
