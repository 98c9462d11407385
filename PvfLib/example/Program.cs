/*
 * Opens the archive named by the first argument. With a second argument, it prints that inner
 * file's text; otherwise it lists every file sorted by path. Exit codes are 2 for a wrong argument
 * count, 1 for I/O or data errors and 0 otherwise.
 */
using PvfLib;

// Lists a PVF archive's files, or prints one file's decoded text.
if (args.Length is not (1 or 2))
{
    Console.Error.WriteLine("用法: PvfLib.Example <archive.pvf> [path inside the archive]");
    return 2;
}
try
{
    using var archive = PvfArchive.Open(args[0]);
    if (args.Length == 2)
    {
        Console.WriteLine(archive.ReadText(args[1]));
        return 0;
    }
    Console.WriteLine($"{archive.Format}, {archive.FileCount} files");
    // Ordinal comparison keeps the listing order independent of the current culture.
    foreach (var file in archive.Files.OrderBy(file => file.Path, StringComparer.Ordinal))
        Console.WriteLine($"{file.Path}\ttype {file.DataType}\t{file.Size} bytes");
    return 0;
}
catch (Exception error) when (error is IOException or InvalidDataException)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}
