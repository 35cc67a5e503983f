namespace ALBELOR.Sys;

/// <summary>
/// A file and a line in it, written as "file:line".
/// </summary>
public class FileLocation
{
    public string File;
    public int Line;

    public FileLocation(string file, int line)
    {
        File = file;
        Line = line;
    }

    public override string ToString()
    {
        return File + ":" + Line;
    }
}
