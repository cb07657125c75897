/*
 * Writes G-code lines to a file as UTF-8 without a byte-order mark, overwriting any existing file,
 * after a few semicolon comment lines that carry the tool name, an optional header and the local
 * generation time.
 */
using System.Text;

namespace RhinoLaserGRBL.GCode;

internal static class GCodeFileService
{
    public static void Export(string path, IEnumerable<string> lines, string header)
    {
        using var stream = new StreamWriter(path, false, new UTF8Encoding(false));
        stream.WriteLine("; RhinoLaserGRBL");
        // Line breaks in the header are turned into spaces so the whole header stays on one
        // comment line.
        if (!string.IsNullOrWhiteSpace(header))
            stream.WriteLine("; " + header.Replace("\n", " ").Replace("\r", " "));
        stream.WriteLine("; Generated " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

        // A null line sequence still produces a file that holds only the header comments.
        foreach (string line in lines ?? Array.Empty<string>())
            stream.WriteLine(line);
    }
}
