// STAND-IN for a game (stubs/): the launcher's games here are this tiny program, run by Mono.
// It writes down the arguments and working folder it was started with, and the data folder
// that the launcher's marker (BrileVelData.txt) names, into standin-game.log in that folder.
using System;
using System.IO;

static class StandinGame {
    static void Main(string[] args) {
        string cwd = Environment.CurrentDirectory;
        string marker = Path.Combine(cwd, "BrileVelData.txt");
        string data = File.Exists(marker) ? File.ReadAllText(marker).Trim() : "(no marker: LocalLow)";
        string line = DateTime.Now.ToString("s") + " args=[" + string.Join("] [", args) + "] cwd=" + cwd + " data=" + data + Environment.NewLine;
        File.AppendAllText(Path.Combine(cwd, "standin-game.log"), line);
        if (File.Exists(marker)) File.AppendAllText(Path.Combine(data, "standin-game.log"), line);
    }
}
