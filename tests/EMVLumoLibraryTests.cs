/*
 * Exercises the EMVLumo side at three levels: full runs through EMVLumoRun's agent and poller; the
 * protocol and Transaction objects made in-process as the start makes them; and LumoAPI.LumoAPI
 * called directly against the agent, a raw TcpListener peer, or a separate csharp script process.
 * OnProtocol switches the process-wide working directory and Configurate.Instance for its body and
 * restores both afterwards. Complete turns a Transaction's completion event into a blocking wait,
 * and KeepAlive reaches the protocol's private timer by reflection so a test can shorten its
 * interval. Blocking calls run under Task.Run with a Wait limit, so a hang fails the test instead
 * of stopping it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Maestro.CashRegister;
using Xunit;

/// <summary>
/// The library calls on the EMVLumo protocol that the poller does not make, the keep-alive, and the
/// start with an agent that differs from the start tests' one.
/// </summary>
public class EMVLumoLibraryTests
{
    [Fact]
    public void StartWaitsForAnAgentThatComesUpLater()
    {
        using (var run = new EMVLumoRun())
        {
            // The poller is started before any agent exists; the agent comes up a second later,
            // and the poller must then report "started" within 15 s and serve a request.
            run.StartPoller(false);
            Thread.Sleep(1000);
            run.StartAgent();
            EMVLumoRun.Wait(run.PollerOutput, 0, "started", 1, 15000);
            Assert.Equal("Success", run.Request("1", 990).Element("Result").Value);
        }
    }

    [Fact]
    public void CashbackTransactionPaysThePurchaseAndTheCash()
    {
        using (var run = new EMVLumoRun())
        {
            run.StartAgent();
            OnProtocol(run, () =>
            {
                // A cashback of 2000 must charge 2000, print "KÄTEISNOSTO" on the payee's receipt,
                // and reach the agent as MakeTransaction with TransactionType=3.
                TransactionCompletedEventArgs completed = Complete(t => t.CashbackTransactionAsync(2000));
                Assert.False(completed.Cancelled);
                Assert.Equal(2000, completed.Results.ChargedAmount);
                Assert.Contains("KÄTEISNOSTO", completed.Results.PayeesReceipt);
                Assert.Contains("<- MakeTransaction TransactionType=3", run.AgentOutput.ToString());
            });
        }
    }

    [Fact]
    public void PurchaseWithAnotherReceiptTimeIsPaid()
    {
        using (var run = new EMVLumoRun())
        {
            // The agent writes receipt times in a day.month.year hours:minutes format without
            // seconds; the purchase must still answer Success with amount 1250 and card name VISA.
            run.StartAgent("--receipt-time \"%d.%m.%Y %H:%M\"");
            run.StartPoller();
            XElement response = run.Request("1", 1250);
            Assert.Equal("Success", response.Element("Result").Value);
            Assert.Equal("1250", response.Element("Amount").Value);
            Assert.Equal("VISA", response.Element("CardName").Value);
        }
    }

    [Fact]
    public void CancelTransactionCancelsThePurchaseOnTheTerminal()
    {
        using (var run = new EMVLumoRun())
        {
            // The 2 s card time leaves a window to cancel while the purchase waits on the
            // terminal.
            run.StartAgent("--card-time 2");
            OnProtocol(run, () =>
            {
                // The cancel is sent only after the agent's output shows TerminalState 7, so it
                // reaches a purchase already running on the terminal.
                TransactionCompletedEventArgs completed = Complete(t => t.PurchaseTransactionAsync(1500), t =>
                {
                    EMVLumoRun.Wait(run.AgentOutput, 0, "<TerminalState>7<", 1);
                    t.CancelTransaction();
                });
                // A cancelled purchase must report Cancelled, charge 0, and carry "Tapahtuma
                // keskeytetty" in its error code.
                Assert.True(completed.Cancelled);
                Assert.Equal(0, completed.Results.ChargedAmount);
                Assert.Contains("Tapahtuma keskeytetty", completed.TransactionErrorCode);
            });
        }
    }

    [Fact]
    public void DebitOnlyAndTapEntryHoldForTheirPurchaseAlone()
    {
        using (var run = new EMVLumoRun())
        {
            run.StartAgent();
            OnProtocol(run, () =>
            {
                Complete(t => t.PurchaseTransactionAsync(1500, Transaction.TransactionOptions.ManualTransaction, Transaction.PaymentMethodRestrictions.Debit));
                // Mark returns a position in the agent output; ToString(mark, Length - mark) then
                // takes only what the second purchase produced.
                int mark = run.Mark(run.AgentOutput);
                Assert.False(Complete(t => t.PurchaseTransactionAsync(1600)).Cancelled);
                string second = run.AgentOutput.ToString(mark, run.AgentOutput.Length - mark);
                // The second, plain purchase must send debit-only off and entry mode 0, so the
                // first purchase's manual and debit-only options do not carry over.
                Assert.Contains("<- SetDebitPurchaseOnly Value=False", second);
                Assert.Contains("<- SetCardEntryMode Value=0", second);
            });
        }
    }

    [Fact]
    public void KeepAliveMissedDuringAPurchaseReconnectsAfterIt()
    {
        using (var run = new EMVLumoRun())
        {
            run.StartAgent("--keepalive 1000 --card-time 2");
            OnProtocol(run, () =>
            {
                // The timer is shortened to 500 ms against the agent's 1000 ms only after the
                // purchase reaches TerminalState 7, so the missed keep-alive falls during the
                // purchase. A new timer object afterwards is the sign that the protocol connected
                // again.
                System.Timers.Timer keepAlive = KeepAlive();
                TransactionCompletedEventArgs completed = Complete(t => t.PurchaseTransactionAsync(1500), t =>
                {
                    EMVLumoRun.Wait(run.AgentOutput, 0, "<TerminalState>7<", 1);
                    keepAlive.Interval = 500;
                });
                Assert.False(completed.Cancelled);
                Assert.Equal(1500, completed.Results.ChargedAmount);
                Assert.True(SpinWait.SpinUntil(() => KeepAlive() != keepAlive, 10000));
                Assert.False(Complete(t => t.PurchaseTransactionAsync(1600)).Cancelled);
            });
        }
    }

    [Fact]
    public void KeepAliveReconnectIsTriedAgainUntilTheAgentIsBack()
    {
        using (var run = new EMVLumoRun())
        {
            run.StartAgent("--keepalive 1000");
            OnProtocol(run, () =>
            {
                System.Timers.Timer keepAlive = KeepAlive();
                run.StopAgent();
                // Sleeping 32 s outlasts that waiting time by 2 s, so the agent returns only after
                // the first reconnect has given up and a later attempt must succeed.
                keepAlive.Interval = 500;
                // The first reconnect gives up after the configured waiting time, 30 s.
                Thread.Sleep(32000);
                run.StartAgent("--keepalive 1000");
                Assert.True(SpinWait.SpinUntil(() => KeepAlive() != keepAlive, 10000));
                Assert.False(Complete(t => t.PurchaseTransactionAsync(1600)).Cancelled);
            });
        }
    }

    [Fact]
    public void DisposedProtocolStaysDisconnected()
    {
        using (var run = new EMVLumoRun())
        {
            run.StartAgent("--keepalive 1000");
            // The timer is shortened inside OnProtocol, and the protocol is disposed as the body
            // ends. The following 1.5 s covers three 500 ms intervals with no SetTCPDisconnect
            // reaching the agent.
            OnProtocol(run, () => KeepAlive().Interval = 500);
            int mark = run.Mark(run.AgentOutput);
            Thread.Sleep(1500);
            Assert.DoesNotContain("<- SetTCPDisconnect", run.AgentOutput.ToString(mark, run.AgentOutput.Length - mark));
        }
    }

    /// <summary>
    /// Makes the protocol as the start does, in the run's folder (LumoAPI's log is written there), runs
    /// body and disposes the protocol. LumoAPI waits for the agent's answers without a timeout; the test does not.
    /// </summary>
    static void OnProtocol(EMVLumoRun run, Action body)
    {
        // CurrentDirectory is process-wide, so it is restored in finally along with
        // Configurate.Instance, leaving the next test a clean start even after a failure.
        string directory = Environment.CurrentDirectory;
        Environment.CurrentDirectory = run.Dir;
        try
        {
            // Wait returns false after 15 s and the assertion fails, while the task itself stays
            // running.
            Assert.True(Task.Run(() => Configurate.Instance = new Maestro.CashRegister.EMVLumoProtocol.ConfigurationEMVLumoImpl()).Wait(15000));
            body();
            Assert.True(Task.Run(() => Configurate.Instance.Protocol.Dispose()).Wait(5000));
        }
        finally
        {
            Configurate.Instance = null;
            Environment.CurrentDirectory = directory;
        }
    }

    /// <summary>Starts an operation on a new Transaction, runs meanwhile and waits for the completion.</summary>
    static TransactionCompletedEventArgs Complete(Action<Transaction> start, Action<Transaction> meanwhile = null)
    {
        TransactionCompletedEventArgs completed = null;
        var done = new ManualResetEvent(false);
        var transaction = new Transaction();
        // The handler is attached before start runs, so a completion raised at once is not missed.
        // meanwhile runs on the test thread while the operation is in progress.
        transaction.TransactionCompleted += (sender, e) => { completed = e; done.Set(); };
        start(transaction);
        meanwhile?.Invoke(transaction);
        // The 10 s limit turns a missing completion into a failure, so completed is never returned
        // as null.
        Assert.True(done.WaitOne(10000));
        return completed;
    }

    /// <summary>The protocol's keep-alive timer: a test shortens it instead of waiting 90 s for it.</summary>
    static System.Timers.Timer KeepAlive()
    {
        TransactionProtocol protocol = Configurate.Instance.Protocol;
        // The field is looked up by its name "isAliveTimer" among non-public instance fields; if
        // no such field exists, GetField returns null and the call throws.
        return (System.Timers.Timer)protocol.GetType().GetField("isAliveTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(protocol);
    }

    [Fact]
    public void LumoAPICallsAndEventsAgainstTheAgent()
    {
        // A long description puts multi-byte characters across LumoAPI's 1024-byte reads.
        string description = new string('Ä', 700);
        string directory = Environment.CurrentDirectory;
        // Replacing "Visa Electron" puts 700 'Ä' into the card data; at 2 UTF-8 bytes each, that
        // is 1400 bytes, more than one 1024-byte read.
        using (var run = new EMVLumoRun(EMVLumoRun.Cards.Replace("Visa Electron", description)))
        {
            run.StartAgent();
            Environment.CurrentDirectory = run.Dir;
            try
            {
                // LumoAPI waits for the agent's answers without a timeout; the test does not.
                Assert.True(Task.Run(() => CallTheAgent(description)).Wait(20000));
                // SendTransactionsBatch with ToBatch reaches the agent as BatchMethod=1.
                Assert.Contains("<- SendTransactionsBatch BatchMethod=1", run.AgentOutput.ToString());
            }
            finally
            {
                Environment.CurrentDirectory = directory;
            }
        }
    }

    [Fact]
    public void InitializeWhileAnEventIsHandledKeepsTheProgramAndTheConnection()
    {
        using (var run = new EMVLumoRun())
        {
            run.StartAgent();
            // Run in a Mono process of its own: there an exception on a thread-pool thread ends the
            // program, as in the start; the test host ignores it.
            File.WriteAllText(Path.Combine(run.Dir, "reinitialize.csx"), string.Join("\n",
                "var api = new LumoAPI.LumoAPI();",
                "var handling = new System.Threading.ManualResetEvent(false);",
                "var release = new System.Threading.ManualResetEvent(false);",
                "api.OnStatusUpdateReceived += (code, info) => { handling.Set(); release.WaitOne(); };",
                "// The agent's keep-alive is being handled while the connection is replaced.",
                "if (api.Initialize(\"127.0.0.1\", 1234, false) && api.Connect() && handling.WaitOne(5000) && api.Initialize(\"127.0.0.1\", 1234, false)) {",
                "    release.Set(); System.Threading.Thread.Sleep(500);",
                "    if (api.Connect() && api.DeviceInfo.Contains(\"123456789\")) Console.WriteLine(\"still connected\"); }",
                "api.Disconnect();"));
            // The script references the LumoAPI assembly and prints "still connected" only if a
            // second Initialize, made while a status handler is blocked, leaves Connect working
            // and DeviceInfo still showing the merchant number.
            var start = new ProcessStartInfo("csharp", "-r:" + typeof(LumoAPI.LumoAPI).Assembly.Location + " reinitialize.csx")
            {
                WorkingDirectory = run.Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process script = Process.Start(start))
            {
                // Both output streams are read asynchronously so that a full pipe cannot block the
                // script; standard error is read and discarded.
                Task<string> output = script.StandardOutput.ReadToEndAsync();
                script.StandardError.ReadToEndAsync();
                // A script still running after 20 s is killed, and the exit code must be 0.
                if (!script.WaitForExit(20000))
                    script.Kill();
                Assert.Contains("still connected", output.Result);
                Assert.Equal(0, script.ExitCode);
            }
        }
    }

    [Fact]
    public void RepliesAfterJunkOrAnEmptyMessageReachTheCaller()
    {
        // Each reply ends with a NUL byte, and the peer's Read likewise treats a 0 byte as the end
        // of a message.
        const string reply = "<EMVLumo xmlns=\"http://www.cardservices.example/EMVLumo\"><GetDeviceInfo><Result>{0}</Result></GetDeviceInfo></EMVLumo>\0";
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // A peer that takes Initialize's connection, then answers two GetDeviceInfo: after two junk
        // characters, and after an empty message with the reply's end in a later read.
        Task peer = Task.Run(() =>
        {
            using (TcpClient first = listener.AcceptTcpClient())
            {
                Read(first.GetStream());
                Read(first.GetStream());
            }
            using (TcpClient second = listener.AcceptTcpClient())
            {
                NetworkStream stream = second.GetStream();
                Read(stream);
                // Two junk characters come before the first reply, and DeviceInfo must still
                // return "one".
                Write(stream, "xx" + string.Format(reply, "one"));
                Read(stream);
                // "\0<EMVLumo" sends an empty message followed by the first 8 characters of the
                // next reply. Substring(8) then sends the rest after 300 ms, so the reply is split
                // across reads.
                Write(stream, "\0<EMVLumo");
                Thread.Sleep(300);
                Write(stream, string.Format(reply, "two").Substring(8));
                Read(stream);
            }
        });
        string directory = Environment.CurrentDirectory;
        using (var run = new EMVLumoRun())
        {
            Environment.CurrentDirectory = run.Dir;
            try
            {
                var api = new LumoAPI.LumoAPI();
                // The whole client sequence runs under Task.Run with a 10 s limit, and the peer
                // must finish within 5 s after it.
                Assert.True(Task.Run(() =>
                {
                    Assert.True(api.Initialize("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, false));
                    Assert.True(api.Connect());
                    Assert.Equal("one", api.DeviceInfo);
                    Assert.Equal("two", api.DeviceInfo);
                    api.Disconnect();
                }).Wait(10000));
                Assert.True(peer.Wait(5000));
            }
            finally
            {
                listener.Stop();
                Environment.CurrentDirectory = directory;
            }
        }
    }

    static void Read(NetworkStream stream)
    {
        // Bytes are consumed and discarded until a 0 byte or the end of the stream (-1).
        for (int b = stream.ReadByte(); b > 0; b = stream.ReadByte())
        {
        }
    }

    static void Write(NetworkStream stream, string text)
    {
        // Text is sent as UTF-8, the encoding the 'Ä' test counts its bytes in.
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }

    static void CallTheAgent(string description)
    {
        var api = new LumoAPI.LumoAPI();
        // finished and idle are AutoResetEvents, so each wait consumes one signal and later steps
        // cannot pass on an earlier one. alive stays set once any status with code 1000 arrives.
        var finished = new AutoResetEvent(false);
        var idle = new AutoResetEvent(false);
        var alive = new ManualResetEvent(false);
        string merchantReceipt = null, bonusPan = null, report = null;
        api.OnTransactionFinished += (status, result, receiver) => finished.Set();
        api.OnTerminalStateChanged += state => { if (state == 4) idle.Set(); };
        api.OnStatusUpdateReceived += (code, info) => { if (code == 1000) alive.Set(); };
        api.OnPrintTransactionReceipt += (type, data) => { if (type == 0) merchantReceipt = data; };
        api.OnBonusInformationReaden += (pan, type, settlement, segment, validity) => bonusPan = pan;
        api.OnPrintTransmissionReceipt += data => report = data;
        Assert.True(api.Initialize("127.0.0.1", 1234, false));
        Assert.True(api.Connect());
        Assert.Contains("<Merchant>123456789</Merchant>", api.DeviceInfo);

        api.Amount = 1500;
        api.TransactionType = LumoAPI.TransactionTypes.Purchase;
        Assert.True(api.MakeTransaction(LumoAPI.TransactionTypes.Purchase));
        // A step counts as done only after the transaction has finished and the terminal has
        // reported state 4.
        Assert.True(finished.WaitOne(5000) && idle.WaitOne(5000));
        Assert.Equal(0, api.TransactionResult);
        Assert.Equal(1500, api.Amount);
        // The whole 1400-byte description must appear after "SELITE:" and end with CRLF, which
        // shows the multi-byte text survived the split reads.
        Assert.Contains("SELITE:     " + description + "\r\n", merchantReceipt);
        Assert.Equal(merchantReceipt, api.ReceiptMerchant);
        // The archive ID is kept both to fetch the purchase's earlier receipts and to check that
        // the bonus purchase gets a new one.
        string archiveId = api.ArchiveID;
        Assert.Contains(description, api.GetPreviousReceipts(archiveId, true));

        Assert.True(api.ReadBonusInformation());
        Assert.True(idle.WaitOne(5000));
        // The PAN is taken from the bonus information event and reused for the bonus transaction.
        Assert.Equal("6001234567890123", bonusPan);
        api.BonusTransactionType = LumoAPI.TransactionTypes.Purchase;
        Assert.True(api.CreateBonusTransaction(bonusPan, 1, 250, "2512"));
        Assert.True(finished.WaitOne(5000) && idle.WaitOne(5000));
        Assert.NotEqual(archiveId, api.ArchiveID);

        Assert.True(api.GetTransactionReceipt());
        Assert.True(idle.WaitOne(5000));
        // The receipt fetched after the bonus purchase is the bonus one, so the merchant receipt
        // now contains "BONUSOSTO".
        Assert.Contains("BONUSOSTO", api.ReceiptMerchant);

        Assert.True(api.SendTransactionsBatch(LumoAPI.TransactionBatchMethods.ToBatch));
        Assert.True(idle.WaitOne(5000));
        // The bonus amount 250 shows on the report as "2,50 EUR", in a row for 1 transaction, and
        // the same text is in ReceiptTransmission.
        Assert.Contains("BONUSOSTOT        1 KPL      2,50 EUR", report);
        Assert.Equal(report, api.ReceiptTransmission);
        // By this point at least one keep-alive status must have arrived.
        Assert.True(alive.WaitOne(5000));
        api.Disconnect();
    }
}
