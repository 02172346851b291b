using System.Runtime.CompilerServices;
using System.Text;
using OpenMcdf;

namespace Tests;

/// <summary>Writes automatic-destinations jumplists with OpenMcdf, into the folder the plug-in reads.</summary>
public static class JumpListFile
{
    public static readonly string Folder;

    static JumpListFile()
    {
        var config = Directory.CreateTempSubdirectory("xdg-config").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft\\Windows\\Recent\\AutomaticDestinations");
    }

    [ModuleInitializer]
    internal static void Init() => _ = Folder;

    public static void Clear()
    {
        if (Directory.Exists(Folder))
            Directory.Delete(Folder, true);
        Directory.CreateDirectory(Folder);
    }

    public static string Write(string path, int version, params (string file, DateTime modified)[] entries)
    {
        var data = new MemoryStream();
        var writer = new BinaryWriter(data);
        writer.Write(version);
        writer.Write(entries.Length);
        writer.Write(new byte[24]);
        foreach (var (file, modified) in entries)
        {
            writer.Write(new byte[100]);
            writer.Write(modified.ToFileTime());
            writer.Write(new byte[version > 1 ? 20 : 4]);
            writer.Write((ushort)file.Length);
            writer.Write(Encoding.Unicode.GetBytes(file));
            if (version > 1)
                writer.Write(0);
        }

        using (var root = RootStorage.Create(path))
        using (var stream = root.CreateStream("DestList"))
            stream.Write(data.ToArray());
        return path;
    }
}
