using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Torderio.App.Websites;

/// <summary>
/// Access to the data files the site classifier needs at runtime. The lists live as
/// embedded resources rather than as files on disk.
/// </summary>
internal static class EmbeddedData
{
    public static IEnumerable<string> ReadLines(string fileName)
    {
        var asm = Assembly.GetExecutingAssembly();
        var name = "Torderio.App.Websites.Data." + fileName;
        // A missing resource throws when enumeration starts, not when ReadLines is called.
        using var stream = asm.GetManifestResourceStream(name)
            ?? throw new System.InvalidOperationException($"Embedded resource {name} is missing");
        using var reader = new StreamReader(stream);

        // Lines are yielded lazily, so the stream stays open until the caller finishes or disposes
        // the enumerator.
        while (reader.ReadLine() is { } line)
        {
            line = line.Trim();
            // Blank lines are skipped; comment lines are not filtered and are returned as they
            // are.
            if (line.Length > 0)
                yield return line;
        }
    }
}
