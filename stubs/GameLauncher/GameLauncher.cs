// Stand-in for the downloaded game launcher 小阳的冒险岛2.exe: it writes a file "launched" beside itself, so that a run
// can see that the installer started it, and exits.
using System;
using System.IO;

static class GameLauncher
{
    static void Main() { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launched"), DateTime.Now.ToString("o")); }
}
