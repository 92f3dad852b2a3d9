/*
 * Tests the Sagem and Itos device classes against Python scripts from the stubs folder. StandIn
 * starts a script and reads its first output line; the Sagem tests open that line as a serial port
 * name, and the Itos tests parse it as a TCP port. SagemOnStandIn builds a Sagem on that port the
 * way a caller does. SagemTests.Run records the Sagem's events under one lock and polls for the
 * states a test waits on. Fixtures are disposed in reverse order of creation, and one Itos test
 * uses a plain TcpListener to send a reply that is cut short.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using fi.zenleren.EMVLumoDevice;
using fi.zenleren.EMVLumoUtil;
using Xunit;

/// <summary>Starts a stand-in from stubs/ and stops it when disposed.</summary>
public sealed class StandIn : IDisposable
{
    public readonly Process Process;
    /// <summary>
    /// The script's first output line: a serial port name for sagem_terminal.py, a TCP port number
    /// for itos_pinpad.py.
    /// </summary>
    public readonly string FirstLine;

    public StandIn(string script, string arguments)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the base directory until a parent holds stubs. TrimEnd('/') keeps
        // GetDirectoryName from returning the same directory for a path with a trailing slash. If
        // no ancestor has the folder, dir eventually becomes null and Path.Combine throws.
        while (!Directory.Exists(Path.Combine(dir, "stubs")))
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        // python3 is started directly, without a shell, with the arguments appended after the
        // script path.
        ProcessStartInfo psi = new ProcessStartInfo("python3", Path.Combine(dir, "stubs", script) + " " + arguments);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        Process = Process.Start(psi);
        // ReadLine blocks until the script prints its first line, so the constructor returns only
        // after the script has reported its port.
        FirstLine = Process.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        // The script is killed only if it is still running, and the wait for its exit is capped at
        // 2 s.
        if (!Process.HasExited)
            Process.Kill();
        Process.WaitForExit(2000);
    }
}

/// <summary>A Sagem, as a caller creates it, on the Sagem stand-in's port; all closed when disposed.</summary>
public class SagemOnStandIn : IDisposable
{
    public readonly StandIn Device;
    public readonly SerialPort Port;
    public readonly Sagem Sagem;

    public SagemOnStandIn(string arguments)
    {
        Device = new StandIn("sagem_terminal.py", arguments);
        // The port named by the script is opened at 115200 baud before the Sagem is built on it.
        Port = new SerialPort(Device.FirstLine, 115200);
        Port.Open();
        EldLogger logger = new EldLogger();
        Sagem = new Sagem(ref Port, ref logger);
        // Online is set unavailable before any transaction, so the --limit test's decline comes
        // from the offline limit.
        Sagem.OnlineAvailable = false;
    }

    public void Dispose()
    {
        // Disposal runs in reverse order: the Sagem first, then the port it uses, then the script.
        Sagem.Dispose();
        Port.Close();
        Device.Dispose();
    }
}

public class SagemTests
{
    class Run : SagemOnStandIn
    {
        /// <summary>
        /// All recording fields are written and read under the lock on States, because the Sagem's
        /// events arrive on other threads.
        /// </summary>
        public readonly List<byte> States = new List<byte>();
        public readonly Dictionary<int, string> Receipts = new Dictionary<int, string>();
        public readonly List<Hashtable> Responses = new List<Hashtable>();
        /// <summary>
        /// Result starts at -1, so a test can tell that no state callback has arrived yet.
        /// </summary>
        public int Sum, Result = -1, Country;
        public string ArchiveID;

        public Run(string arguments) : base(arguments)
        {
            // Every state is appended in arrival order, while sum, archive ID, result and country
            // keep only the latest callback's values; the other arguments are ignored.
            Sagem.OnTransactionStateChanged += (type, sum, archiveID, result, inputType, tvr, tsi, state, an, checkIdentity, country, syncID) =>
            {
                lock (States) { States.Add(state); Sum = sum; ArchiveID = archiveID; Result = result; Country = country; }
            };
            Sagem.OnPrintTransactionReceipt += (receiptType, data) => { lock (States) Receipts[receiptType] = data; };
            Sagem.OnResponseToAPI += data => { lock (States) Responses.Add(data); };
        }

        public void Purchase(int amount, string archiveID)
        {
            ChangeableTexts texts = new ChangeableTexts();
            Hashtable transaction = new Hashtable();
            // Only the start call's return value is checked here; the outcome arrives later
            // through the events that Run records.
            Assert.True(Sagem.StartTransaction(0, amount, archiveID, 0, false, false, ReadBonusState.DontRead, false, false, false, ref texts, ref transaction));
        }

        /// <summary>
        /// Polls at most 100 times, 100 ms apart, so it gives up after about 10 s. It returns true
        /// once the state has been recorded at any point, not only as the last one.
        /// </summary>
        public bool WaitFor(byte state)
        {
            for (int i = 0; i < 100; i++)
            {
                lock (States) if (States.Contains(state)) return true;
                Thread.Sleep(100);
            }
            return false;
        }
    }

    [Fact]
    public void AnAcceptedPurchaseReportsItsStatesReceiptsAndResult()
    {
        using (Run run = new Run("--card-delay 0.2"))
        {
            run.Purchase(1250, "A123");
            Assert.True(run.WaitFor(0x80));
            // The exact sequence is compared, so any extra or missing state fails the test.
            Assert.Equal(new byte[] { 0x00, 0x40, 0x60, 0x80 }, run.States.ToArray());
            Assert.Equal(0, run.Result);
            Assert.Equal(0, run.Sagem.TransactionResult);
            Assert.Equal(1250, run.Sum);
            Assert.Equal("A123", run.ArchiveID);
            Assert.Equal(246, run.Country);
            // Receipts are keyed by receipt type. Type 0 shows the amount 1250 as "12,50 EUR";
            // type 1 carries the archive ID and is the same text that ReceiptDataCustomer holds.
            Assert.Contains("12,50 EUR", run.Receipts[0]);
            Assert.Contains("ARKISTO:A123", run.Receipts[1]);
            Assert.Equal(run.Receipts[1], run.Sagem.ReceiptDataCustomer);
        }
    }

    [Fact]
    public void APurchaseAboveTheOfflineLimitIsDeclined()
    {
        // 60000 is above the script's limit of 50000, so the purchase ends with TransactionResult
        // 1 and a receipt of type 0 containing "HYLÄTTY".
        using (Run run = new Run("--card-delay 0.2 --limit 50000"))
        {
            run.Purchase(60000, "B7");
            Assert.True(run.WaitFor(0x80));
            Assert.Equal(1, run.Sagem.TransactionResult);
            Assert.Contains("HYLÄTTY", run.Receipts[0]);
        }
    }

    [Fact]
    public void ACancelledPurchaseEndsCancelled()
    {
        // The 5 s card delay leaves time to cancel after state 0x00 is seen.
        using (Run run = new Run("--card-delay 5"))
        {
            run.Purchase(990, "C1");
            Assert.True(run.WaitFor(0x00));
            Assert.True(run.Sagem.CancelTransaction());
            Assert.True(run.WaitFor(0xF0));
            // A cancelled purchase records only two states. The callback reports Result 1,
            // TransactionResult stays at -1, and no receipt is printed.
            Assert.Equal(new byte[] { 0x00, 0xF0 }, run.States.ToArray());
            Assert.Equal(1, run.Result);
            Assert.Equal(-1, run.Sagem.TransactionResult);
            Assert.Empty(run.Receipts);
        }
    }

    [Fact]
    public void AReceiptCutShortLosesOnlyThatReceipt()
    {
        // With --short-receipt, only the receipt of type 0 is lost; the receipt of type 1 and the
        // result 0 still arrive.
        using (Run run = new Run("--card-delay 0.2 --short-receipt"))
        {
            run.Purchase(1250, "D4");
            Assert.True(run.WaitFor(0x80));
            Assert.False(run.Receipts.ContainsKey(0));
            Assert.Contains("ARKISTO:D4", run.Receipts[1]);
            Assert.Equal(0, run.Sagem.TransactionResult);
        }
    }

    [Fact]
    public void ThePreviousReceiptIsAnsweredEvenWhenTheTerminalHasNone()
    {
        using (Run run = new Run(""))
        {
            Assert.True(run.Sagem.GetTransactionReceipt());
            // Polls up to 50 times, 100 ms apart, for the first response to arrive.
            for (int i = 0; i < 50 && run.Responses.Count == 0; i++)
                Thread.Sleep(100);
            // Exactly one response is expected, with its type and the text for no receipts.
            Assert.Single(run.Responses);
            Assert.Equal("RESPONSE_PREVIOUS_PAYMENT_RECEIPT", run.Responses[0]["ResponseType"]);
            Assert.Equal("No Receipts Available!", run.Responses[0]["ReceiptData"]);
        }
    }

    [Fact]
    public void ABonusTransactionIsMadeWithoutAKnownPan()
    {
        using (Run run = new Run(""))
        {
            // Two CreateBonusTransaction overloads are called: the first is followed to state
            // 0x80, and for the second, which takes a Hashtable, only its return value is checked.
            Assert.True(run.Sagem.CreateBonusTransaction(6, 0, "E5", null, 1, 250, "2512"));
            Assert.True(run.WaitFor(0x80));
            Assert.True(run.Sagem.CreateBonusTransaction(6, null, 1, new Hashtable { { 1, 250 } }, "2512"));
        }
    }

    [Fact]
    public void ASagemWithoutAPortIsDisposed()
    {
        // Both constructors that take no port must be disposable without throwing; the test has no
        // assertion besides that.
        new Sagem().Dispose();
        string port;
        new Sagem(out port).Dispose();
    }

    [Fact]
    public void GetTerminalStateReadsTheTerminalsState()
    {
        using (Run run = new Run(""))
        {
            Assert.True(run.Sagem.GetTerminalState());
            // TerminalState stays -1 until the answer arrives, so it is polled for up to 5 s
            // before the value 4 is expected.
            for (int i = 0; i < 50 && run.Sagem.TerminalState == -1; i++)
                Thread.Sleep(100);
            Assert.Equal(4, run.Sagem.TerminalState);
        }
    }
}

public class ItosTests
{
    [Fact]
    public void SystemInfoGivesTheModelVersionAndSerialNumber()
    {
        // The argument "0" is passed to itos_pinpad.py, and its first output line is parsed as the
        // TCP port to connect to.
        using (StandIn pad = new StandIn("itos_pinpad.py", "0"))
        using (TcpClient client = new TcpClient("127.0.0.1", int.Parse(pad.FirstLine)))
        {
            // The Itos talks over whatever stream CommStream holds; here that is the socket's
            // NetworkStream.
            Itos itos = new Itos(true) { CommStream = client.GetStream() };
            Assert.Equal(Itos.ItosStatus.SUCCESS, itos.GetDeviceVersionInfo());
            Assert.Equal("MPED-400", itos.DeviceModel);
            Assert.Equal("1.2.3.4", itos.DeviceVersion);
            Assert.Equal("40001234", itos.DeviceSerialNumber);
        }
    }

    [Fact]
    public void AReplyCutShortAfterItsHeaderIsNoSuccess()
    {
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
        TcpListener listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        using (TcpClient client = new TcpClient("127.0.0.1", ((System.Net.IPEndPoint)listener.LocalEndpoint).Port))
        using (TcpClient pad = listener.AcceptTcpClient())
        {
            // The device thread reads one request of up to 64 bytes and answers with a reply
            // shorter than its header states.
            Thread device = new Thread(() =>
            {
                pad.GetStream().Read(new byte[64], 0, 64);
                pad.GetStream().Write(new byte[] { 0x3E, 0x01, 0x00, 0x00, 0x2D, 0x01, 0x04 }, 0, 7);   // 45 bytes announced, 2 sent
            });
            device.Start();
            Itos itos = new Itos(true) { CommStream = client.GetStream() };
            // The pad socket stays open until after Join, so the short reply ends without an end
            // of stream, and GetDeviceVersionInfo must still return DATA_NOT_READ.
            Assert.Equal(Itos.ItosStatus.DATA_NOT_READ, itos.GetDeviceVersionInfo());
            device.Join();
        }
        listener.Stop();
    }

    [Fact]
    public void ATextIsShownOnThePad()
    {
        using (StandIn pad = new StandIn("itos_pinpad.py", "0"))
        using (TcpClient client = new TcpClient("127.0.0.1", int.Parse(pad.FirstLine)))
        {
            Itos itos = new Itos(true) { CommStream = client.GetStream() };
            Assert.Equal(Itos.ItosStatus.SUCCESS, itos.DisplayMessage("Tervetuloa"));
            // The script prints a "DISPLAY" line with the shown text after its port line, so the
            // test reads it from the same output.
            Assert.Equal("DISPLAY Tervetuloa", pad.Process.StandardOutput.ReadLine());
        }
    }

    [Fact]
    public void ACardIsReadFromTheChipAndTheStripe()
    {
        using (StandIn pad = new StandIn("itos_pinpad.py", "0"))
        using (TcpClient client = new TcpClient("127.0.0.1", int.Parse(pad.FirstLine)))
        {
            Itos itos = new Itos(true) { CommStream = client.GetStream() };
            // The card check, chip power-on with its ATR bytes, and the stripe read are run in
            // that order on one connection.
            Assert.Equal(Itos.ItosStatus.SUCCESS, itos.SCRCheckForCard());
            Assert.Equal(Itos.ItosStatus.SUCCESS, itos.SCR_ICCPower(true));
            Assert.Equal(new byte[] { 0x3B, 0x60, 0x00, 0x00 }, itos.ATR);
            Assert.Equal(Itos.ItosStatus.SUCCESS, itos.MSRGetCardData(2));
            Assert.EndsWith(";4761739001010119=25122011143804400000?", itos.MSRCardData);
        }
    }
}
