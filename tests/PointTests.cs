/*
 * Exercises the Point payment protocol end to end. Each transaction test launches a Python
 * terminal script on a freshly named pseudo-terminal path, builds a PointTransaction for that path
 * and waits on its TransactionCompleted event. Run turns the asynchronous API into a blocking
 * call: it captures the event args and signals a ManualResetEventSlim, and fails after 10 s.
 * Dispose stops whatever process sits in the terminal field and deletes the path, so every test
 * that starts a terminal must store it there. Other tests drive SerialPort directly, parse
 * hand-built frames, run the start program as a child mono process and round-trip the PointSection
 * settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Maestro.CashRegister;
using Maestro.CashRegister.PointProtocol;
using Maestro.CashRegister.PointProtocol.Communication;
using Maestro.CashRegister.PointProtocol.Configuration;
using Maestro.CashRegister.PointProtocol.PointProtocol;
using Maestro.CashRegister.PointProtocol.ViewModels;
using Xunit;
using static Maestro.CashRegister.PointProtocol.Communication.SerialPort;

// Runs the Point protocol (010) against stubs/point_terminal.py on a pseudo-terminal pair, through
// the kernel32 stand-in (stubs/kernel32.c) that Mono loads for Win32SerialPort.
public class PointTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own random path, so tests don't share the pseudo-terminal the
    /// script is told to use; Dispose removes whatever is left at this path.
    /// </summary>
    private readonly string port = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".tty");
    /// <summary>
    /// Set by Start or directly by a test; Dispose only stops a process stored here.
    /// </summary>
    private Process terminal;

    public static string Stub(string name)
    {
        // Climbs from the test assembly folder until a stubs folder holding the file appears. For
        // example, from /x/tests/bin/Debug/ it checks /x/tests/bin/Debug/stubs first, then
        // /x/tests/bin/stubs, then /x/tests/stubs, and so on upwards.
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", name)))
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return Path.Combine(dir, "stubs", name);
    }

    public static Process StartTerminal(string port, string options = "")
    {
        // The script and port paths are quoted so temp paths with spaces stay one argument;
        // options are appended unquoted so that "--card-delay 5" splits into two arguments.
        var info = new ProcessStartInfo("python3", "\"" + Stub("point_terminal.py") + "\" \"" + port + "\" " + options)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        Process process = Process.Start(info);
        // Blocks until the script prints its first line. Requiring exactly "ready" makes sure the
        // path exists before anything opens it, and fails the test if the script died or printed
        // something else.
        Assert.Equal("ready", process.StandardOutput.ReadLine());
        return process;
    }

    public void Dispose()
    {
        // HasExited guards Kill, which throws on a process that has already ended; the wait of up
        // to 2 s lets the process go before its path is deleted.
        if (terminal != null && !terminal.HasExited)
        {
            terminal.Kill();
            terminal.WaitForExit(2000);
        }
        // File.Delete does nothing when no file exists, so tests that never started a terminal
        // still dispose without error.
        File.Delete(port);
    }

    private PointTransaction Start(string options = "")
    {
        // The terminal must come first: its ready line guarantees the path exists before the
        // transaction opens it.
        terminal = StartTerminal(port, options);
        return new PointTransaction(new ConfigurationPointImpl
        {
            SerialPortName = port,
            SerialPortBaudRate = 19200,
            SerialPortParity = Parity.None,
            SerialPortDataBits = 8,
            SerialPortStopBits = StopBit.One,
            SerialPortReadTimeout = 300,
            SerialPortWriteTimeout = 300,
            CashRegisterNumber = 7
        });
    }

    private static PointTransactionCompletedEventArgs Run(PointTransaction transaction, Action start)
    {
        PointTransactionCompletedEventArgs result = null;
        var done = new ManualResetEventSlim();
        // The handler only stores the args and signals; the test thread reads result after Wait,
        // so the event may fire on any thread.
        PointTransactionCompletedEventHandler handler = (sender, e) => { result = e; done.Set(); };
        // Subscribing before start() ensures a completion raised quickly, even during start
        // itself, is not missed.
        transaction.TransactionCompleted += handler;
        start();
        bool completed = done.Wait(10000);
        // Unsubscribing keeps a later Run on the same transaction from writing into this call's
        // result.
        transaction.TransactionCompleted -= handler;
        Assert.True(completed, "no TransactionCompleted within 10 s");
        return result;
    }

    private static PointTransactionCompletedEventArgs Purchase(PointTransaction transaction, ulong amount, string code = null, bool firstSend = true)
    {
        // A first purchase passes no code and firstSend true; the suspended-purchase test
        // continues with code "1234" and firstSend false after receiving the suspended status.
        return Run(transaction, () => transaction.PurchaseTransactionAsync(amount, Transaction.TransactionOptions.None, Transaction.PaymentMethodRestrictions.None, code, 7, firstSend));
    }

    [Fact]
    public void PurchaseReturnsTheTerminalResultWithStatesAndReceipts()
    {
        PointTransaction transaction = Start();
        int states = 0;
        // Counts every state change; a plain purchase with this script yields exactly two.
        transaction.TransactionStateChanged += (sender, e) => states++;
        PointTransactionCompletedEventArgs e1 = Purchase(transaction, 1250);

        Assert.False(e1.Cancelled);
        TransactionResultExMessage result = e1.EndResults;
        Assert.Equal(TransactionMessage.TransactionType.NormalPurchase, result.Type);
        Assert.Equal(1250u, result.Amount);
        // ID 1 because this is the first transaction since the script started.
        Assert.Equal(1u, result.TransactionID);
        // The script prints 1250 as "12,50 EUR", and the payee's receipt must equal the payer's.
        Assert.StartsWith("Kortti: VISA\nOSTO 12,50 EUR", result.PayersReceiptText);
        Assert.Equal(result.PayersReceiptText, result.PayeesReceiptText);
        Assert.Equal(2, states);
        // The transaction is no longer active once its completion event has fired.
        Assert.False(transaction.IsActive());
    }

    [Fact]
    public void RefundSendsTheAmountAsARefund()
    {
        PointTransaction transaction = Start();
        PointTransactionCompletedEventArgs e = Run(transaction, () => transaction.RefundTransactionAsync(990, 7));
        Assert.Equal(TransactionMessage.TransactionType.Refund, e.EndResults.Type);
        Assert.Equal(990u, e.EndResults.Amount);
    }

    [Fact]
    public void ReversalOfAPurchaseAndOfAnUnknownIdEnds()
    {
        PointTransaction transaction = Start();
        TransactionResultExMessage purchase = Purchase(transaction, 500).EndResults;

        // The reversal is keyed by the purchase's timestamp and ID, and its result keeps the
        // purchase's filing code.
        PointTransactionCompletedEventArgs e = Run(transaction, () => transaction.ReversalTransactionAsync(purchase.TimeStamp.Value, purchase.TransactionID.ToString(), 7));
        Assert.Equal(TransactionMessage.TransactionType.Reversal, e.EndResults.Type);
        Assert.Equal(purchase.FilingCode, e.EndResults.FilingCode);

        // An id the terminal doesn't know ends with the interrupted status 1008.
        e = Run(transaction, () => transaction.ReversalTransactionAsync(DateTime.Now, "42", 7));
        Assert.Null(e.EndResults);
        Assert.True(e.EndStatus.IsInterrupted);
        Assert.Equal("1008", e.EndStatus.ResultCode);
    }

    [Fact]
    public void RetrieveWithIdZeroReturnsTheLastTransaction()
    {
        PointTransaction transaction = Start();
        Purchase(transaction, 100);
        TransactionResultExMessage last = Purchase(transaction, 200).EndResults;

        // ID "0" asks for the latest transaction, so it must return the second purchase (200), not
        // the first (100).
        PointTransactionCompletedEventArgs e = Run(transaction, () => transaction.RetrieveTransactionAsync(DateTime.Now, "0", 7));
        Assert.Equal(last.TransactionID, e.EndResults.TransactionID);
        Assert.Equal(200u, e.EndResults.Amount);
    }

    [Fact]
    public void CancelAbortsTheRunningTransaction()
    {
        // The card delay keeps the script waiting long enough that the purchase is still running
        // after the 500 ms sleep.
        PointTransaction transaction = Start("--card-delay 5");
        PointTransactionCompletedEventArgs e = Run(transaction, () => {
            transaction.PurchaseTransactionAsync(300, Transaction.TransactionOptions.None, Transaction.PaymentMethodRestrictions.None, null, 7, true);
            Thread.Sleep(500);
            Assert.True(transaction.IsActive());
            transaction.CancelTransaction();
        });
        Assert.True(e.Cancelled);
        Assert.Null(e.EndResults);
    }

    [Fact]
    public void SuspendedPurchaseGoesOnWithTheCodeOrIsCancelled()
    {
        PointTransaction transaction = Start("--manual-auth 0800123456");
        PointTransactionCompletedEventArgs e = Purchase(transaction, 4000);
        Assert.True(e.EndStatus.IsSuspended);
        Assert.Equal("2003", e.EndStatus.ResultCode);
        Assert.Equal("0800123456", e.EndStatus.ExtraInfo);

        // Sending again with the code and firstSend false continues the suspended purchase, which
        // then completes with the full amount.
        e = Purchase(transaction, 4000, "1234", false);
        Assert.Equal(4000u, e.EndResults.Amount);

        // Cancelled while the terminal waits: the abort runs on its own.
        Assert.True(Purchase(transaction, 4000).EndStatus.IsSuspended);
        e = Run(transaction, transaction.CancelTransaction);
        Assert.True(e.Cancelled);
    }

    [Fact]
    public void TerminalThatIsNotThereEndsTheTransactionWithoutResult()
    {
        // No terminal is started, so nothing answers on the path, and no timeouts are set in this
        // configuration.
        var transaction = new PointTransaction(new ConfigurationPointImpl { SerialPortName = port, SerialPortBaudRate = 19200, SerialPortDataBits = 8, SerialPortStopBits = StopBit.One });
        PointTransactionCompletedEventArgs e = Purchase(transaction, 100);
        Assert.False(e.Cancelled);
        Assert.Null(e.EndResults);
        // Neither cancelled nor given a status or result: an unreachable terminal ends the
        // transaction empty.
        Assert.Null(e.EndStatus);
    }

    // Runs a copy of the start program (EMVPoller) in Point mode with the serial port set to the
    // stand-in's path, types the given commands and returns what it printed.
    private string RunStart(string commands)
    {
        // Expects the start program's build output to mirror the test's bin folder, e.g.
        // .../tests/bin/Debug/ becomes .../EMVPoller/bin/Debug/.
        string build = AppDomain.CurrentDomain.BaseDirectory.Replace("/tests/bin/", "/EMVPoller/bin/");
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // Each run works on a private copy with an empty MAESTRO folder, so rewriting its config
        // leaves the build output untouched.
        Directory.CreateDirectory(Path.Combine(dir, "MAESTRO"));
        foreach (string file in Directory.GetFiles(build))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        string config = Path.Combine(dir, "Maestro.EMVPoller.exe.config");
        // Both patterns replace whatever value the attributes hold, forcing Point mode and this
        // test's port path.
        string text = Regex.Replace(File.ReadAllText(config), "protocol current=\"[^\"]*\"", "protocol current=\"Point\"");
        File.WriteAllText(config, Regex.Replace(text, "serialPortName=\"[^\"]*\"", "serialPortName=\"" + port + "\""));
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "Maestro.EMVPoller.exe") + "\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = dir
        };
        using (Process start = Process.Start(info))
        {
            start.StandardInput.Write(commands);
            // Closing stdin after the commands gives the program end of input once it has read
            // them.
            start.StandardInput.Close();
            // Both streams are drained asynchronously so a full pipe cannot stall the child before
            // WaitForExit returns.
            var output = start.StandardOutput.ReadToEndAsync();
            start.StandardError.ReadToEndAsync();
            if (!start.WaitForExit(15000))
                start.Kill();
            Directory.Delete(dir, true);
            // Allows the output read 2 s more after exit; an empty string otherwise makes the
            // caller's Contains assertion fail.
            return output.Wait(2000) ? output.Result : "";
        }
    }

    [Fact]
    public void ConnectionTestFromTheStartSeesTheTerminalUpAndDown()
    {
        // The first run has no terminal on the path and must report a failed connection; after
        // starting the script, the second run must report a working one.
        Assert.Contains("[Yhteystesti] Yhteys maksupäätteeseen ei onnistu!", RunStart("test\nquit\n"));
        terminal = StartTerminal(port);
        Assert.Contains("[Yhteystesti] Yhteys maksupäätteeseen on kunnossa", RunStart("test\nquit\n"));
    }

    [Fact]
    public void SerialPortOpensWithOnePointFiveStopBits()
    {
        terminal = StartTerminal(port);
        // Opened straight on the path at 1.5 stop bits; the ENQ answered with a single ACK byte
        // shows the port was set up and works.
        using (var serialPort = new SerialPort(port) { BaudRate = 19200, StopBits = StopBit.OnePointFive, ReadTimeout = 300, WriteTimeout = 300 })
        {
            serialPort.Open();
            serialPort.Write(PointMessages.ENQ, PointMessages.ENQ.Length);
            var answer = new byte[1];
            Assert.Equal(1, serialPort.Read(answer, answer.Length));
            Assert.Equal(PointMessages.ACK, answer);
        }
    }

    [Fact]
    public void SerialPortThatFailedToOpenStaysClosed()
    {
        using (var serialPort = new SerialPort(port) { BaudRate = 19200 })
        {
            // No terminal was started, so Open fails; changing ReadTimeout and opening again must
            // fail the same way, showing the failed Open left the port closed.
            Assert.Throws<SerialPortException>(() => serialPort.Open());
            serialPort.ReadTimeout = 300;
            Assert.Throws<SerialPortException>(() => serialPort.Open());
        }
    }

    [Fact]
    public void SerialPortWriteThatTimesOutThrows()
    {
        terminal = StartTerminal(port);
        using (var serialPort = new SerialPort(port) { BaudRate = 19200, ReadTimeout = 300, WriteTimeout = 300 })
        {
            serialPort.Open();
            // The stopped terminal reads nothing, so the write fills the line and times out.
            Process.Start("kill", "-STOP " + terminal.Id).WaitForExit();
            // A 1 MiB write is large enough that, with the reader stopped, it cannot finish within
            // the 300 ms write timeout.
            var data = new byte[1 << 20];
            Assert.Throws<SerialPortException>(() => serialPort.Write(data, data.Length));
        }
    }

    // A frame as the terminal sends it: STX, the data, ETX and the LRC of the data and ETX.
    private static byte[] Frame(string data)
    {
        byte[] frame = Encoding.GetEncoding("ISO-8859-1").GetBytes("\u0002" + data + "\u0003\u0000");
        for (int i = 1; i < frame.Length - 1; i++)
            frame[frame.Length - 1] ^= frame[i];
        return frame;
    }

    [Fact]
    public void StatusTextWithLatin1LettersIsReadAsSent()
    {
        // The text field is padded to 20 characters, followed by 6 more spaces; ExtraInfo must
        // come back trimmed with its Latin-1 letters intact.
        byte[] frame = Frame("2Q2003" + "Jääskeläinen".PadRight(20) + new string(' ', 6));
        Assert.Equal("Jääskeläinen", TransactionStatusMessage.CreateMessage(frame, frame.Length).ExtraInfo);
    }

    [Fact]
    public void ShortResultWithoutReceiptSeparatorGivesThePayerReceipt()
    {
        // 141 spaces fill the fields before the receipt; with no separator the whole remainder
        // becomes the payer's receipt and the payee's stays empty.
        byte[] frame = Frame("50" + new string(' ', 141) + "Kortti: VISA\nOSTO 12,50 EUR\n");
        var result = new TransactionResultExMessage();
        Assert.False(result.AddData(frame, frame.Length));
        Assert.Equal("Kortti: VISA\nOSTO 12,50 EUR\n", result.PayersReceiptText);
        Assert.Equal("", result.PayeesReceiptText);
    }

    [Fact]
    public void AuthorizationModelHasErrorsOnlyWhileTheCodeIsInvalid()
    {
        var model = new AuthorizationModel();
        // A new model reports errors before a valid code is set; a four-digit code clears them.
        Assert.True(model.HasErrors);
        model.AuthorizationCode = "1234";
        Assert.False(model.HasErrors);
    }

    [Fact]
    public void PointSectionMapsLabelsToValues()
    {
        // Values are written as the UI shows them: "19 200" with a space, "1.5" stop bits, "1 min
        // 30 s" read back as 90000 ms, and the log label mapping to 2.
        string path = SettingsTests.WriteConfig("<PointSection serialPortName=\"/dev/ttyS0\" serialPortBaudRate=\"19 200\" serialPortParity=\"Even\" serialPortDataBits=\"7\" serialPortStopBits=\"1.5\" waitingTime=\"1 min 30 s\" logLevel=\"Normaali loki\" />");
        PointSection section = PointSection.GetDefinedConfig(path);
        Assert.Equal("19200", section.GetSerialPortBaudRate());
        Assert.Equal(Parity.Even, section.GetSerialPortParity());
        Assert.Equal("7", section.GetSerialPortDataBits());
        Assert.Equal(StopBit.OnePointFive, section.GetSerialPortStopBits());
        Assert.Equal(90000, section.GetWaitingTime());
        Assert.Equal(2, section.GetLogLevel());

        // Saving also takes labels: "9 600" reads back as 9600, "3 min" as 180000 ms and the
        // errors-only log label as 0.
        PointSection.SaveDefinedConfigSection(path, "/data", "3", "123456", "/dev/ttyUSB0", "9 600", "8", "Odd", "2", "1000", "2000", "3 min", "Vain virhetilanteet");
        section = PointSection.GetDefinedConfig(path);
        Assert.Equal("/dev/ttyUSB0", section.SerialPortName);
        Assert.Equal("9600", section.GetSerialPortBaudRate());
        Assert.Equal(Parity.Odd, section.GetSerialPortParity());
        Assert.Equal("8", section.GetSerialPortDataBits());
        Assert.Equal(StopBit.Two, section.GetSerialPortStopBits());
        Assert.Equal(180000, section.GetWaitingTime());
        Assert.Equal(0, section.GetLogLevel());
    }
}
