using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Linq;

/// <summary>
/// A working folder with the C:\EMVPOLLER\... directories and MAESTRO, the EMVLumo agent stand-in
/// and the start program (Maestro.EMVPoller.exe under Mono) run in it. Every wait is bounded.
/// </summary>
public sealed class EMVLumoRun : IDisposable
{
    /// <summary>
    /// Written to cards.json, which the StartAgent command line passes to the agent with --cards;
    /// the staff test expects the bonus segment value back as its ConfirmationId.
    /// </summary>
    public const string Cards = "{\"card\": {\"name\": \"VISA\", \"pan\": \"4761739001010119\", \"usage\": \"PANKKIKORTTI\", \"description\": \"Visa Electron\"}, " +
        "\"bonus\": {\"pan\": \"6001234567890123\", \"type\": 1, \"settlement\": \"ASIAKAS1\", \"segment\": \"HENKILOKUNTA\", \"validity\": \"2512\"}}";

    /// <summary>
    /// Resolved once, when the type is first used; see FindRepo for how the folder is found.
    /// </summary>
    public static readonly string Repo = FindRepo();
    /// <summary>
    /// Each instance gets a new random folder name, so separate instances keep separate request,
    /// response and output files.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "emvlumo-" + Path.GetRandomFileName());
    /// <summary>
    /// Both builders are filled from process event threads; read them through Mark and Wait, which
    /// lock on the builder.
    /// </summary>
    public readonly StringBuilder AgentOutput = new StringBuilder();
    public readonly StringBuilder PollerOutput = new StringBuilder();
    Process agent, poller;

    public EMVLumoRun(string cards = Cards)
    {
        Directory.CreateDirectory(Path.Combine(Dir, "MAESTRO"));
        // Where backslash is not a directory separator, Path.Combine keeps this whole
        // Windows-style path as one folder name inside Dir; the batch test reads its log through
        // the same kind of combined path.
        Directory.CreateDirectory(Path.Combine(Dir, @"C:\EMVPOLLER\LOG\"));
        Directory.CreateDirectory(Path.Combine(Dir, @"C:\EMVPOLLER\BATCH\"));
        File.WriteAllText(Path.Combine(Dir, "cards.json"), cards);
    }

    public string Response => Path.Combine(Dir, "MAESTRO", "Response.xml");
    public string RequestFile => Path.Combine(Dir, "MAESTRO", "Transaction.xml");

    /// <summary>Starts the agent; options are added to (and so override) the tests' defaults.</summary>
    public void StartAgent(string options = "")
    {
        // The mark is taken before the start, so a restarted agent is waited for on its own new
        // 'listening' line rather than one left by an earlier start.
        int mark = Mark(AgentOutput);
        // The relative cards.json resolves against Dir, which Start sets as the working directory.
        agent = Start("python3", Path.Combine(Repo, "stubs", "emvlumo_agent.py") + " --cards cards.json --decline-amount 666 --card-time 0.1 --keepalive 0.5 --stdin-lifetime " + options, AgentOutput);
        Wait(AgentOutput, mark, "listening", 1, 5000);
    }

    public void StopAgent()
    {
        agent.Kill();
        agent.WaitForExit(5000);
    }

    public void StartPoller(bool waitForStart = true)
    {
        // Takes the build configuration from the test's own output folder: for
        // .../bin/Debug/net48/, trimming the separator and taking the parent gives Debug, and the
        // program is looked for under the same configuration.
        string config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
        poller = Start("mono", Path.Combine(Repo, "EMVPoller", "bin", config, "net48", "Maestro.EMVPoller.exe"), PollerOutput);
        // Mark 0 searches the whole output from the first line, for up to 15 seconds.
        if (waitForStart)
            Wait(PollerOutput, 0, "started", 1, 15000);
    }

    public void Drop(string type, ulong amount, string filingCode = "")
    {
        // The amount is written as plain digits, such as 1250 for the purchase test, and the
        // filing code goes in unescaped; an empty one gives an empty FilingCode element.
        File.WriteAllText(RequestFile, "<?xml version=\"1.0\" encoding=\"utf-8\"?><Transaction><TransactionType>" + type + "</TransactionType><Amount>" + amount +
            "</Amount><FilingCode>" + filingCode + "</FilingCode><CompanyId>Kauppa</CompanyId><CompanyCode>001</CompanyCode></Transaction>");
    }

    /// <summary>Waits for the response file, reads it and removes it.</summary>
    public XElement TakeResponse(int timeoutMs = 10000)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                // Load throws while the file is missing or only partly written; the exception
                // filter retries every 100 ms until timeoutMs, after which the last exception
                // reaches the test.
                XElement response = XDocument.Load(Response).Root;
                // Deleting after reading makes the next TakeResponse wait for a fresh file instead
                // of returning this one again.
                File.Delete(Response);
                return response;
            }
            catch (Exception) when (clock.ElapsedMilliseconds < timeoutMs)
            {
                Thread.Sleep(100);
            }
        }
    }

    public XElement Request(string type, ulong amount, string filingCode = "")
    {
        Drop(type, amount, filingCode);
        return TakeResponse();
    }

    public void Type(string line)
    {
        // Stdin is redirected in Start; Flush pushes the line out at once, so the program sees it
        // while the test waits.
        poller.StandardInput.WriteLine(line);
        poller.StandardInput.Flush();
    }

    public int Mark(StringBuilder output)
    {
        // Locked because the output handlers append on other threads; the length is the position
        // later passed to Wait.
        lock (output) return output.Length;
    }

    /// <summary>Waits until the output after mark holds text count times; returns that output.</summary>
    public static string Wait(StringBuilder output, int mark, string text, int count, int timeoutMs = 10000)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            string since;
            // Only text appended after mark is searched, so earlier lines of a shared run do not
            // count.
            lock (output) since = output.ToString(mark, output.Length - mark);
            int found = 0;
            // Each search restarts one character past the last hit, so overlapping hits count too.
            for (int i = since.IndexOf(text); i >= 0; i = since.IndexOf(text, i + 1))
                found++;
            if (found >= count)
                return since;
            // The count is checked before the clock, so output that arrives just before the
            // deadline still passes.
            if (clock.ElapsedMilliseconds > timeoutMs)
                throw new TimeoutException("'" + text + "' not seen " + count + " times in: " + since);
            Thread.Sleep(50);
        }
    }

    Process Start(string file, string arguments, StringBuilder output)
    {
        var start = new ProcessStartInfo(file, arguments)
        {
            WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8
        };
        var process = Process.Start(start);
        // A null Data marks the end of a stream and is skipped; stdout and stderr go into the same
        // builder, interleaved.
        DataReceivedEventHandler append = (sender, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.OutputDataReceived += append;
        process.ErrorDataReceived += append;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public void Dispose()
    {
        if (poller != null && !poller.HasExited)
        {
            // The program is asked to quit on stdin first and is killed only if it is still
            // running after 5 seconds; the agent is killed directly.
            Type("quit");
            if (!poller.WaitForExit(5000))
                poller.Kill();
        }
        if (agent != null && !agent.HasExited)
        {
            agent.Kill();
            agent.WaitForExit(5000);
        }
        // An IOException while deleting, such as one from a file still held open, is ignored so
        // that disposal does not fail the tests.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    static string FindRepo()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the test output folder to the first folder holding EMVPoller.sln; at the
        // file-system root GetDirectoryName returns null and the next Path.Combine throws.
        while (!File.Exists(Path.Combine(dir, "EMVPoller.sln")))
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        return dir;
    }
}
