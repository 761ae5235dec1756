// Stand-in for the app's real installer, which can't be had here: when started it appends
// one line holding its own full path to installer-started.log in the temp folder, then exits.
using System;
using System.IO;

static class Installer
{
    static void Main()
    {
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "installer-started.log"), typeof(Installer).Assembly.Location + Environment.NewLine);
    }
}
