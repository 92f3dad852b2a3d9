using System;
using System.Collections;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using fi.zenleren.EMVLumoCore;
using fi.zenleren.EMVLumoDevice;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.Storage;
using Xunit;

/// <summary>002's EMV kernel: its messages, card rules and store, and a purchase over the Itos stand-in.</summary>
public class KernelTests
{
    static string NewFolder()
    {
        // Only a random path is made here; the DataStorage given it keeps DataStorage.sqlite
        // there, as the SQL checks below show.
        return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    }

    // The kernel (ApplicationSelector) keeps its rules in private methods and fields.
    static object NewKernel(out DataStorage storage)
    {
        storage = new DataStorage(NewFolder());
        TxtLogger logger = TxtLogger.Instance;
        // The class is looked up by its bare name in the assembly that holds IsoMessage, and its
        // first public constructor gets the storage and logger in that order; an unknown name
        // gives null and the next call throws.
        return typeof(IsoMessage).Assembly.GetType("ApplicationSelector").GetConstructors()[0].Invoke(new object[] { storage, logger });
    }

    static void Set(object kernel, string field, object value)
    {
        // Only non-public instance fields are found; a wrong name makes GetField return null, and
        // SetValue then throws a NullReferenceException.
        kernel.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(kernel, value);
    }

    static T Get<T>(object kernel, string field)
    {
        return (T)kernel.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(kernel);
    }

    static bool Call(object kernel, string method, params object[] args)
    {
        // Takes the first non-public instance method with that name and parameter count, so
        // overloads are told apart only by the number of arguments. The result is cast to bool, so
        // Call fits only bool methods. Exceptions thrown inside the method arrive wrapped in a
        // TargetInvocationException.
        MethodInfo m = Array.Find(kernel.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic), x => x.Name == method && x.GetParameters().Length == args.Length);
        return (bool)m.Invoke(kernel, args);
    }

    [Fact]
    public void IsoMessageKeepsItsFieldsAndEmvTagsThroughPackAndUnpack()
    {
        IsoMessage request = new IsoMessage(IsoMessage.MessageFormat.AuthorizationRequest);
        request.SetField("2", "4761739001010119");
        // Numeric fields are given as ints and come back zero-padded: 1250 in field 4 reads as
        // 000000001250, and 12007 in field 11 reads as 012007.
        request.SetField("4", 1250);
        request.SetField("11", 12007);
        request.SetField("35", "4761739001010119=2512201");
        request.SetField("41", "T1");
        // Tags are given as decimal numbers: 130 is 0x82, 40706 is 0x9F02 and 40734 is 0x9F1E, the
        // keys read back below.
        request.AddTag("55", 130, "1980");
        request.AddTag("55", 40706, "1250");
        request.AddTag("55", 40734, "SN1");
        // Field 55 is set empty after the tags are added; the unpacked message still carries all
        // three tags in its ICC data.
        request.SetField("55", string.Empty);
        request.Pack();
        string hex = request.ToHexString();
        Assert.StartsWith("0100", hex);

        // As the kernel reads a host message: its type from the first four digits.
        IsoMessage received = new IsoMessage((IsoMessage.MessageFormat)Convert.ToInt32(hex.Substring(0, 4)));
        received.LoadHex(hex);
        received.Unpack();
        Assert.Equal("4761739001010119", received.GetField(2));
        Assert.Equal("000000001250", received.GetField("4"));
        Assert.Equal("012007", received.GetField("11"));
        Assert.Equal("4761739001010119=2512201", received.GetField(35));
        Assert.Equal("T1", received.GetField(41));
        // Field 38 was never set and reads as an empty string.
        Assert.Equal(string.Empty, received.GetField(38));
        SortedList tags = CommonFunctions.BerTLVTags(received.GetField(IsoMessage.MessageField.IccData));
        Assert.Equal("1980", tags["82"]);
        // The amount tag is padded to twelve digits, and the text SN1 comes back as its ASCII hex,
        // 534E31.
        Assert.Equal("000000001250", tags["9F02"]);
        Assert.Equal("534E31", tags["9F1E"]);
        // Packing the unpacked message gives the same hex, so the round trip loses nothing.
        received.Pack();
        Assert.Equal(hex, received.ToHexString());
        // A field name that is not a number, such as PAN, is rejected with an ArgumentException.
        Assert.Throws<ArgumentException>(() => request.SetField("PAN", "1"));
    }

    [Fact]
    public void LuhnAndChecksumRulesJudgeTheCardNumber()
    {
        object kernel = NewKernel(out DataStorage storage);
        // Rule 1 weighs the digits 3, 2, 3, 1... and sums the digits of the products (it is not
        // the plain Luhn rule: 4761739001010119 fails it); rule 2 weighs digits 5 to 15 by 9, 8, 7...
        Assert.True(Call(kernel, "IsChecksumValid", 1, "4761739001010118"));
        Assert.False(Call(kernel, "IsChecksumValid", 1, "4761739001010119"));
        Assert.True(Call(kernel, "IsChecksumValid", 2, "1234567890123456"));
        Assert.False(Call(kernel, "IsChecksumValid", 2, "1234567890133456"));
        // Rule 0 accepts the number that rule 1 rejects.
        Assert.True(Call(kernel, "IsChecksumValid", 0, "4761739001010119"));
        // A number that is no number is reported and judged invalid, not thrown.
        Assert.False(Call(kernel, "IsChecksumValid", 1, "47617390010101X8"));

        TransactionData transaction = new TransactionData();
        transaction.SetPan("4761739001010118");
        // IsLuhnValid takes the number from the kernel's transaction field; SetPan below changes
        // the same object, so the second call sees the new PAN without setting the field again.
        Set(kernel, "transaction", transaction);
        Assert.True(Call(kernel, "IsLuhnValid", 1));
        // Swapping the last two digits makes the number fail rule 1.
        transaction.SetPan("4761739001010191");
        Assert.False(Call(kernel, "IsLuhnValid", 1));
    }

    [Fact]
    public void AidEntryRulesAllowOrRefuseATransaction()
    {
        object kernel = NewKernel(out DataStorage storage);
        // Cash and partial cancellations and refunds allowed, full ones and keying in not; limits 1.00 .. 1000.00.
        AidEntry aid = new AidEntry();
        aid.SetAIDDataString("A1;A0000000031010;VISA;V;008C;0001;YNYNYNYYNN;100000;5000;100;0;0;0;0;0;0;0000000000;0000000000;0000000000;9F3704;9F0802;00");
        Assert.True(aid.ParseAIDDataString());
        Agreement agreement = new Agreement();
        agreement.SetBINDataString("VISA;VISA;D;;;;;;;;;;;N;1;A;123;P;201;0978;01;S;A1;0001;;000;476173;0");
        Assert.True(agreement.ParseBINDataString());
        // The AID and agreement are set once; each rules call below reuses them with a fresh
        // transaction.
        Set(kernel, "currentAid", aid);
        Set(kernel, "currentApplication", agreement);

        // Each call sets the kernel's transaction, type and amount and clears failureCodes. It
        // returns ok or, when the transaction is marked online-forced, online; when the rules fail
        // it returns the failure code stored under key 0.
        Func<Terminal.TransactionTypes, int, TransactionData.DecisionCode, TransactionData.AgreementSelection, object> rules = (type, amount, decision, selection) =>
        {
            TransactionData transaction = new TransactionData();
            transaction.SetDecisionCode(decision);
            transaction.SetAgreementSelection(selection);
            Set(kernel, "transaction", transaction);
            Set(kernel, "transactionType", type);
            Set(kernel, "Amount", amount);
            // Clearing makes the key-0 entry this call's own failure rather than one left by an
            // earlier call.
            Get<Hashtable>(kernel, "failureCodes").Clear();
            if (Call(kernel, "AreTransactionRulesMet"))
                return transaction.IsOnlineForced() ? "online" : "ok";
            return Get<Hashtable>(kernel, "failureCodes")[0];
        };
        TransactionData.DecisionCode none = TransactionData.DecisionCode.None;
        TransactionData.AgreementSelection chip = TransactionData.AgreementSelection.Chip;
        // With limits of 1.00 to 1000.00, amounts are in cents: 1000 passes plainly, and 5000
        // passes but is forced online.
        Assert.Equal("ok", rules(Terminal.TransactionTypes.Purchase, 1000, none, chip));
        Assert.Equal("online", rules(Terminal.TransactionTypes.Purchase, 5000, none, chip));
        // 100001 is one cent over the 100000 maximum, and 99 on the next line is one under the 100
        // minimum.
        Assert.Equal(Terminal.FailureCodes.PURCHASE_MAX_LIMIT_EXCEEDED, rules(Terminal.TransactionTypes.Purchase, 100001, none, chip));
        Assert.Equal(Terminal.FailureCodes.PURCHASE_MIN_LIMIT_EXCEEDED, rules(Terminal.TransactionTypes.Purchase, 99, none, chip));
        // A keyed-in agreement selection is refused at an amount that otherwise passes.
        Assert.Equal(Terminal.FailureCodes.KEYING_IN_NOT_ALLOWED, rules(Terminal.TransactionTypes.Purchase, 1000, none, TransactionData.AgreementSelection.KeyedIn));
        Assert.Equal("ok", rules(Terminal.TransactionTypes.CashWithdrawal, 1000, none, chip));
        // The kernel writes a cancellation FullCancel or PartialCancel and a refund RefundAllowed or RefundDenied.
        Assert.Equal(Terminal.FailureCodes.CANCELLATION_NOT_ALLOWED, rules(Terminal.TransactionTypes.Refund_Cancel, 1000, TransactionData.DecisionCode.FullCancel, chip));
        Assert.Equal("ok", rules(Terminal.TransactionTypes.Refund_Cancel, 1000, TransactionData.DecisionCode.PartialCancel, chip));
        // With these AID rules, a RefundAllowed decision is refused and a RefundDenied one passes.
        Assert.Equal(Terminal.FailureCodes.REFUND_NOT_ALLOWED, rules(Terminal.TransactionTypes.Refund_Cancel, 1000, TransactionData.DecisionCode.RefundAllowed, chip));
        Assert.Equal("ok", rules(Terminal.TransactionTypes.Refund_Cancel, 1000, TransactionData.DecisionCode.RefundDenied, chip));
    }

    [Fact]
    public void DataStorageKeepsSettingsMessagesAndHotcards()
    {
        string folder = NewFolder();
        DataStorage storage = new DataStorage(folder);
        string value = null;
        // An absent setting gives false; a second DataStorage on the same folder reads the saved
        // value, so settings live in the folder rather than in the object.
        Assert.False(storage.GetSettingString("EMVLumoMerDevice_EmvTagHistoryEnabled", ref value));
        storage.SaveSettingString("EMVLumoMerDevice_EmvTagHistoryEnabled", "Y");
        Assert.True(new DataStorage(folder).GetSettingString("EMVLumoMerDevice_EmvTagHistoryEnabled", ref value));
        Assert.Equal("Y", value);

        // A batch message waits until its batch is delivered; the host's answer makes it cancellable.
        Assert.True(storage.SaveMessage("S1", "0200", "0200ABCD", 42, "P1"));
        // The four-argument overload records the host's answer under the same id, S1; with code
        // 000 the row reads as approved, Y, and keeps the first message as msgToHost.
        storage.SaveMessage("S1", "0210", "0210EF", "000");
        DataTable pending = storage.TransactionMessages();
        Assert.Single(pending.Rows);
        Assert.Equal("0200ABCD", pending.Rows[0]["data"]);
        DataTable cancellable = storage.TransactionMessageForCancellation("S1");
        Assert.Equal("Y", cancellable.Rows[0]["bApproved"]);
        Assert.Equal("0200ABCD", cancellable.Rows[0]["msgToHost"]);
        // Marking the row delivered removes it from the pending list.
        storage.SetSettlementRowStateDelivered(Convert.ToInt32(pending.Rows[0]["id"]));
        Assert.Empty(storage.TransactionMessages().Rows);
        // On a fresh store the counter starts at 1 and rises by one on each call.
        Assert.Equal(1, storage.NewCounterValue("xml_batch_sentence"));
        Assert.Equal(2, storage.NewCounterValue("xml_batch_sentence"));

        // The kernel looks a card up by its number padded to 19 digits: the card's own row first, then its range.
        storage.SaveHotcardRows(new[] { "4761739001010119000 13", "476173 02", "" });
        DataTable hotcards = storage.GetHotcards("4761739001010119000");
        // Both the exact row and the 476173 range match; the exact one, with code 13, comes first.
        Assert.Equal(2, hotcards.Rows.Count);
        Assert.Equal("13", hotcards.Rows[0]["code"]);
        // A number inside the range with no row of its own finds only the range row; a number
        // outside both finds none.
        Assert.Equal("476173", storage.GetHotcards("4761730000000000000").Rows[0]["pan"]);
        Assert.Empty(storage.GetHotcards("4111111111111111000").Rows);
    }

    // The kernel reading the card on the Itos stand-in: lacking tags, the PIN try counter, the AID's
    // amounts, and the wait for a key.
    static void RunOnKernel(object kernel, string method, params object[] args)
    {
        // Same lookup as Call, but the result is dropped, so it serves void methods; by-reference
        // arguments are written back into args.
        Array.Find(kernel.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic), x => x.Name == method && x.GetParameters().Length == args.Length).Invoke(kernel, args);
    }

    // The kernel on the Itos stand-in (its card's tags less those given), reading into a new transaction.
    static object KernelOnPad(StandIn pad, out TransactionData transaction)
    {
        object kernel = NewKernel(out DataStorage storage);
        Itos itos = new Itos(true);
        itos.CommStream = new TcpClient("127.0.0.1", int.Parse(pad.FirstLine)).GetStream();
        // This Itos replaces the kernel's device; the storage from NewKernel is not used further.
        Set(kernel, "device", itos);
        transaction = new TransactionData();
        Set(kernel, "transaction", transaction);
        return kernel;
    }

    [Fact]
    public void CardTagTheCardLacksLeavesTheTransactionsValue()
    {
        using (StandIn pad = new StandIn("itos_pinpad.py", "0 --without 9F27"))
        {
            object kernel = KernelOnPad(pad, out TransactionData transaction);
            RunOnKernel(kernel, "ReadCardholderData");
            Assert.Equal("A0000000031010", transaction.GetAid());
            Assert.Equal("1122334455667788", transaction.GetApplicationCryptogram());
            // With no 9F27 from the card, the transaction keeps its own empty cryptogram
            // information.
            Assert.Equal(string.Empty, transaction.GetCryptogramInformation());
            Assert.Equal("0001", transaction.GetAtc());

            // Without cryptogram information the card's answer is of no known type.
            object[] type = { Itos.EMVCertificateType.TC };
            // The argument is passed by reference, so the resolved type is read back from the
            // array.
            RunOnKernel(kernel, "ResolveCertificateType", type);
            Assert.Equal(Itos.EMVCertificateType.NONE, type[0]);
        }
    }

    [Fact]
    public void CardWithoutPinTryCounterIsNotTakenAsPinLocked()
    {
        using (StandIn pad = new StandIn("itos_pinpad.py", "0 --without 9F17"))
        {
            object kernel = KernelOnPad(pad, out TransactionData transaction);
            // The run stops at the kernel's first hidden text, after the PIN try counter is judged.
            Assert.Throws<TargetInvocationException>(() => RunOnKernel(kernel, "RunCardholderVerification"));
            // A card without 9F17 must not put the kernel into the PinLocked state.
            Assert.NotEqual(Terminal.TransactionState.PinLocked, Get<Terminal.TransactionState>(kernel, "transactionState"));
        }
    }

    [Fact]
    public void ThresholdGoesToTheKernelBigEndianAsTheFloorLimit()
    {
        using (StandIn pad = new StandIn("itos_pinpad.py", "0"))
        {
            object kernel = KernelOnPad(pad, out TransactionData transaction);
            // A separate store backs the configuration; its AID list is replaced with one entry
            // keyed A1, so ConfigureAid finds the AID without loading parameter files.
            DataStorage storage = new DataStorage(NewFolder());
            Configuration configuration = new Configuration(ref storage);
            AidEntry aid = new AidEntry();
            aid.SetAIDDataString("A1;A0000000031010;VISA;V;008C;0001;YNYNYNYYNN;100000;5000;100;0;2000;5000;10;50;0;0000000000;0000000000;0000000000;9F3704;9F0802;00");
            Assert.True(aid.ParseAIDDataString());
            configuration.GetType().GetField("m_AIDItems", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(configuration, new SortedList { { "A1", aid } });
            Set(kernel, "configuration", configuration);
            RunOnKernel(kernel, "ConfigureAid", "A0000000031010");
            Itos itos = Get<Itos>(kernel, "device");
            itos.EMVGetTagData(Itos.EMVTag.TagTerminalFloorLimit, false);
            Assert.Equal(new byte[] { 0, 0, 0x07, 0xD0 }, itos.TagValueBinary);
            itos.EMVGetTagData(Itos.EMVTag.TagThresholdValue, false);
            Assert.Equal(new byte[] { 0, 0, 0x13, 0x88 }, itos.TagValueBinary);
        }
    }

    [Fact]
    public void KeyWaitEndsWhenThePadIsDisconnected()
    {
        using (StandIn pad = new StandIn("itos_pinpad.py", "0"))
        {
            object kernel = KernelOnPad(pad, out TransactionData transaction);
            // The stream is closed before the wait starts, so ListenForKeys meets a dead
            // connection at once.
            Get<Itos>(kernel, "device").CommStream.Close();
            // A background thread lets the test go on if the wait hangs; Join allows 5 seconds,
            // after which the kernel must have marked the transaction aborted.
            Thread wait = new Thread(() => RunOnKernel(kernel, "ListenForKeys")) { IsBackground = true };
            wait.Start();
            Assert.True(wait.Join(5000));
            Assert.True(Get<bool>(kernel, "transactionAborted"));
        }
    }

    [Fact]
    public void PurchaseOverTheItosPinPadStopsAtTheHiddenTexts()
    {
        string folder = NewFolder();
        using (StandIn pad = new StandIn("itos_pinpad.py", "0"))
        {
            int port = int.Parse(pad.FirstLine);
            Itos itos = new Itos(true);
            itos.CommStream = new TcpClient("127.0.0.1", port).GetStream();
            // The version query checks the link before a Terminal is built on it.
            Assert.Equal(Itos.ItosStatus.SUCCESS, itos.GetDeviceVersionInfo());

            Terminal terminal = new Terminal(itos, new DataStorage(folder));
            ManualResetEvent finished = new ManualResetEvent(false);
            byte state = 0;
            int result = 0;
            // The handler stores the final state and result and then sets the event that the test
            // waits on for up to 5 seconds.
            terminal.OnTransactionFinished += (s, r, a) => { state = s; result = r; finished.Set(); };
            ChangeableTexts texts = new ChangeableTexts();
            Hashtable results = new Hashtable();
            // StartPayment returns true for a purchase of 1000 under A1, and the outcome is
            // reported through OnTransactionFinished.
            Assert.True(terminal.StartPayment(Terminal.TransactionTypes.Purchase, 1000, "A1", 0, false, false, false, false, false, false, ref texts, ref results));
            Assert.True(finished.WaitOne(5000));
            // The purchase ends interrupted, with a nonzero result.
            Assert.Equal((byte)Terminal.TransactionState.TransactionInterrupted, state);
            Assert.NotEqual(0, result);

            // The kernel's first text (RunTransaction's first status) has no text table to come from.
            using (SQLiteConnection db = new SQLiteConnection("Data Source=" + Path.Combine(folder, "DataStorage.sqlite")))
            {
                db.Open();
                // The error is read from the errors table in the store's own database file inside
                // the folder.
                string error = (string)new SQLiteCommand("SELECT message FROM errors WHERE source = 'Terminal.StartPayment'", db).ExecuteScalar();
                Assert.Equal("The text table is not available (id 1586956493).", error);
            }
        }
    }

    // The configuration as the terminal loads it: the parameter files kept in the storage, offline.
    static Configuration StoredConfiguration(DataStorage storage, string agreementsAndServers)
    {
        Configuration configuration = new Configuration(ref storage);
        configuration.OnlineAvailable = false;
        string name = configuration.GetConfigFilename();
        // Each entry is a tag, a two-digit length and a value: tag("T802", "aid.ldt") gives
        // T80207aid.ldt.
        Func<string, string, string> tag = (t, v) => t + v.Length.ToString("D2") + v;
        // The main file names the four parameter files, followed by whatever agreement and server
        // tags the caller adds.
        string config = tag("T802", "aid.ldt") + tag("T803", "bin.ldt") + tag("T804", "hot.ldt") + tag("T805", "keys.ldt") + agreementsAndServers;
        // The main file is stored under an empty name and the others under their own names beside
        // it.
        storage.UpdateParameterStore(name, string.Empty, System.Text.Encoding.ASCII.GetBytes(config));
        storage.UpdateParameterStore(name, "aid", System.Text.Encoding.ASCII.GetBytes("AQ030101AQ020101AQ0117" + new string('3', 46)));
        storage.UpdateParameterStore(name, "bin", System.Text.Encoding.ASCII.GetBytes("000000PRODCT"));
        storage.UpdateParameterStore(name, "hot", System.Text.Encoding.ASCII.GetBytes("476173 02\n"));
        storage.UpdateParameterStore(name, "keys", System.Text.Encoding.ASCII.GetBytes("PX0100011"));
        // The translation file holds SQL statements; after InitConfiguration its row is found in
        // the translation table.
        storage.UpdateParameterStore(name, "EMVLumo_Local_Translation.LDT", System.Text.Encoding.ASCII.GetBytes("DROP TABLE IF EXISTS translation\nCREATE TABLE translation (id TEXT, text TEXT)\nINSERT INTO translation VALUES ('APPROVED', 'HYVAKSYTTY')"));
        storage.UpdateParameterStore(name, "ip30_install.exe", new byte[] { 0x4D, 0x5A, 0x90 });
        return configuration;
    }

    static void Init(Configuration configuration)
    {
        // Runs on a task so that a hang fails the test after 10 seconds instead of blocking it;
        // the returned int is not checked.
        System.Threading.Tasks.Task<int> init = System.Threading.Tasks.Task.Run(() => configuration.InitConfiguration(false));
        Assert.True(init.Wait(10000), "InitConfiguration did not return");
    }

    [Fact]
    public void ConfigurationLoadsEachStoredFileUnderItsOwnName()
    {
        string folder = NewFolder();
        DataStorage storage = new DataStorage(folder);
        Configuration configuration = StoredConfiguration(storage, string.Empty);
        Init(configuration);
        Assert.True(configuration.Initialized);
        // The firmware bytes come back exactly as stored.
        Assert.Equal(new byte[] { 0x4D, 0x5A, 0x90 }, configuration.GetFirmwareFile());
        using (SQLiteConnection db = new SQLiteConnection("Data Source=" + Path.Combine(folder, "DataStorage.sqlite")))
        {
            db.Open();
            Assert.Equal("HYVAKSYTTY", new SQLiteCommand("SELECT text FROM translation WHERE id = 'APPROVED'", db).ExecuteScalar());
        }

        // A translation stored five days ago is out of date, whatever the age of the configuration.
        storage.SetParameterStoreParamDate(DateTime.Now.AddDays(-5), configuration.GetConfigFilename(), "EMVLumo_Local_Translation.LDT");
        Init(configuration);
        // Reloading after the date change records TRANSLATION_OUTDATED among the failure reasons.
        Assert.True(configuration.FailureReasonInfo.ContainsValue(Terminal.FailureCodes.TRANSLATION_OUTDATED));
    }

    [Fact]
    public void ConfigurationOfAnEarlierDayLoadsOfflineWithoutAFileNeverStored()
    {
        DataStorage storage = new DataStorage(NewFolder());
        Configuration configuration = StoredConfiguration(storage, string.Empty);
        // Storing null for the firmware leaves no such file, and the main configuration is dated
        // one day back.
        storage.UpdateParameterStore(configuration.GetConfigFilename(), "ip30_install.exe", null);
        storage.SetParameterStoreParamDate(DateTime.Now.AddDays(-1), configuration.GetConfigFilename(), string.Empty);
        Init(configuration);
        // The load still completes offline and reports no firmware.
        Assert.Null(configuration.GetFirmwareFile());
    }

    [Fact]
    public void ConfigurationTagListsEndAtATagThatDoesNotParse()
    {
        // An agreement without its terminal and AID keys, and an empty authorization server slot.
        DataStorage storage = new DataStorage(NewFolder());
        // Values follow StoredConfiguration's tag format: X780 with length 12 carries
        // 123456;T1;A1, and X781 with length 06 carries 123457.
        Configuration configuration = StoredConfiguration(storage, "X78012123456;T1;A1X78106123457X70024https://auth.example/emvX70100");
        Init(configuration);
        // Only agreement 123456 is kept, along with one authorization server.
        Assert.Single(configuration.AgreementInfoItems);
        Assert.Equal("123456", ((AgreementInfo)configuration.AgreementInfoItems[0]).GetAgreementNumber());
        Assert.Single(configuration.ServerInfoItemsAuthorization);
    }
}
