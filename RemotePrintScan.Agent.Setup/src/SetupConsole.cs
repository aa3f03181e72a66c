using System;

/// <summary>
/// Console calls can fail when no usable console is attached. These wrappers swallow those failures
/// so setup can continue without output.
/// </summary>
internal static class SetupConsole
{
    public static void Initialize(string title)
    {
        Try(() => Console.OutputEncoding = System.Text.Encoding.UTF8);
        Try(() => Console.Title = title);
    }

    public static void WriteLine(string message)
    {
        Try(() => Console.WriteLine(message));
    }

    private static void Try(Action action)
    {
        try { action(); }
        catch (System.IO.IOException) { }
        catch (InvalidOperationException) { }
    }

}
