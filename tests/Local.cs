using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The local test servers (started by tests/servers.sh) and the test user.
/// </summary>
static class Local
{
    public const string Host = "127.0.0.1";
    public const string User = "tester";
    public const string Password = "tester-pass";
    public const string KeyPassphrase = "key-pass";

    public static readonly string Dir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../"));
    public static readonly string KeyPath = Path.Combine(Dir, "run/id_rsa");

    // The window tests' work, run in turn by the one UI thread of the whole test run.
    private static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();

    static Local()
    {
        new Thread(() => { foreach (Action work in UiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Runs a window test on the UI thread and waits for it; what it throws is thrown here. Under Mono the
    /// async completions of every form and control reach only the thread that made the first control, and
    /// xUnit may go on with the next test class on another thread: so each test that makes a form or a
    /// control does so here.
    /// </summary>
    public static void OnUiThread(Action test)
    {
        ExceptionDispatchInfo error = null;
        using (ManualResetEventSlim done = new ManualResetEventSlim())
        {
            UiWork.Add(delegate
            {
                try
                {
                    test();
                }
                catch (Exception e)
                {
                    error = ExceptionDispatchInfo.Capture(e);
                }
                done.Set();
            });
            done.Wait();
        }
        if (error != null)
            error.Throw();
    }

    /// <summary>
    /// Runs a program's Main with the console redirected: input typed in, everything it prints returned.
    /// </summary>
    public static string Run(Action main, string input)
    {
        TextReader oldIn = Console.In;
        TextWriter oldOut = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        try
        {
            main();
        }
        finally
        {
            Console.SetIn(oldIn);
            Console.SetOut(oldOut);
        }
        return output.ToString();
    }

    /// <summary>Pumps the UI thread's messages until done, or fails after 20 s.</summary>
    internal static void Pump(Func<bool> done)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.ElapsedMilliseconds < 20000, "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
