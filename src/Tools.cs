using System.Diagnostics;

namespace ALBELOR.Sys;

/// <summary>
/// Small helpers shared by the data classes: value text for traces, background threads and
/// null-safe strings.
/// </summary>
public static class Tools
{
    /// <summary>
    /// Text of a value for traces; null and DBNull are named, strings are quoted.
    /// </summary>
    public static string ObjString(object obj)
    {
        if (obj == null)
            return "null";
        if (obj == DBNull.Value)
            return "DBNull";
        if (obj is string s)
            return "\"" + s + "\"";
        return obj.ToString();
    }

    /// <summary>
    /// Starts a named background thread. An exception ends the thread and is traced, so it does
    /// not end the process.
    /// </summary>
    public static Thread StartBackgroundThread(string name, Action action)
    {
        var thread = new Thread(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("thread " + name + " ended by " + ex);
            }
        });
        thread.Name = name;
        thread.IsBackground = true;
        thread.Start();
        return thread;
    }

    public static string NullEmpty(string s)
    {
        return s ?? string.Empty;
    }
}
