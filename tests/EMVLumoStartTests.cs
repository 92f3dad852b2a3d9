using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

/// <summary>
/// The jobs of the start program on the EMVLumo protocol: request files dropped into the watched
/// folder and typed commands, against the agent stand-in. One program run serves the class; it is
/// started with a request already in the folder.
/// </summary>
public class EMVLumoStartTests : IClassFixture<EMVLumoStartTests.Started>
{
    public sealed class Started : IDisposable
    {
        public readonly EMVLumoRun Run = new EMVLumoRun();
        public readonly XElement FirstResponse;

        public Started()
        {
            // The agent starts first and the request is dropped before the program starts, so the
            // first response shows that a request already waiting at start is taken.
            Run.StartAgent();
            Run.Drop("1", 4200);
            Run.StartPoller();
            FirstResponse = Run.TakeResponse();
        }

        public void Dispose() => Run.Dispose();
    }

    readonly EMVLumoRun run;
    readonly XElement first;

    public EMVLumoStartTests(Started started)
    {
        run = started.Run;
        first = started.FirstResponse;
    }

    /// <summary>
    /// Throws a NullReferenceException when the element is missing, which fails the test.
    /// </summary>
    static string Value(XElement response, string name) => response.Element(name).Value;

    [Fact]
    public void RequestInTheFolderAtStartIsPaid()
    {
        Assert.Equal("Success", Value(first, "Result"));
        Assert.Equal("4200", Value(first, "Amount"));
        // The program removes the request file once it has taken it.
        Assert.False(File.Exists(run.RequestFile));
    }

    [Fact]
    public void PurchaseAnswersWithTheFieldsOfTheMerchantReceipt()
    {
        // Amounts are in cents: 1250 here, and 777 in the receipt test shows as 7,77 EUR.
        XElement response = run.Request("1", 1250);
        Assert.Equal("Success", Value(response, "Result"));
        Assert.Equal("1250", Value(response, "Amount"));
        Assert.Equal("VISA", Value(response, "CardName"));
        Assert.Matches("^[0-9]{6}$", Value(response, "ConfirmationId"));
        Assert.Equal("2", Value(response, "PaymentMethod"));
        Assert.Equal("Visa Electron", Value(response, "Definition"));
        Assert.Equal("70001234", Value(response, "TerminalId"));
        Assert.NotEmpty(Value(response, "FilingCode"));
        Assert.Contains("|KÄYTTÖTAPA: PANKKIKORTTI|", Value(response, "PayeesReceipt"));
        Assert.Contains("ASIAKKAAN KUITTI", Value(response, "PayersReceipt"));
    }

    [Fact]
    public void CashWithdrawalRunsAsAPurchase()
    {
        // The agent log is marked first, so only this request's MakeTransaction line is searched;
        // type 2 must reach the agent as TransactionType=0.
        int mark = run.Mark(run.AgentOutput);
        XElement response = run.Request("2", 2000);
        Assert.Equal("Success", Value(response, "Result"));
        Assert.Equal("2000", Value(response, "Amount"));
        EMVLumoRun.Wait(run.AgentOutput, mark, "<- MakeTransaction TransactionType=0", 1);
    }

    [Fact]
    public void RefundOfAPurchaseTakesItsFilingCode()
    {
        // A fresh purchase supplies a filing code the program knows, so the refund needs no
        // operator answer; the mark lets the last assertion check that no '(yes/no)' prompt
        // appeared.
        string filingCode = Value(run.Request("1", 3000), "FilingCode");
        int mark = run.Mark(run.PollerOutput);
        XElement response = run.Request("3", 3000, filingCode);
        Assert.Equal("Success", Value(response, "Result"));
        Assert.Equal("3000", Value(response, "Amount"));
        Assert.NotEqual(filingCode, Value(response, "FilingCode"));
        Assert.Contains("HYVITYS", Value(response, "PayeesReceipt"));
        Assert.DoesNotContain("(yes/no)", run.PollerOutput.ToString(mark, run.PollerOutput.Length - mark));
    }

    [Theory]
    [InlineData("yes", "Success", "300")]
    [InlineData("no", "Failed", "0")]
    public void BonusRefundOfAnUnknownFilingCodeGoesByTheOperatorsAnswer(string answer, string result, string amount)
    {
        // A filing code the program has not seen makes it ask the operator twice. Both Waits use
        // the same mark, so the second answer is typed only after the second prompt appears. The
        // Theory runs once for each answer against the same shared program.
        int mark = run.Mark(run.PollerOutput);
        run.Drop("4", 300, "9999999999");
        EMVLumoRun.Wait(run.PollerOutput, mark, "(yes/no)", 1);
        run.Type(answer);
        EMVLumoRun.Wait(run.PollerOutput, mark, "(yes/no)", 2);
        run.Type(answer);
        XElement response = run.TakeResponse();
        // With 'no' the refund is refused and 0 comes back as the amount.
        Assert.Equal(result, Value(response, "Result"));
        Assert.Equal(amount, Value(response, "Amount"));
        if (answer == "no")
            Assert.Equal("Hyvitystä ei hyväksytty", response.Element("Info").Element("FailureInfo").Element("Description").Value);
        else
            Assert.Contains("BONUSHYVITYS", Value(response, "PayeesReceipt"));
    }

    [Fact]
    public void BonusIsReadFromTheCardAndCharged()
    {
        // The mark lets the final Wait find the message printed after the bonus run in this test's
        // output only.
        int mark = run.Mark(run.PollerOutput);
        XElement response = run.Request("6", 500);
        Assert.Equal("Success", Value(response, "Result"));
        Assert.Equal("500", Value(response, "Amount"));
        Assert.Equal("YkkosBonus", Value(response, "CardName"));
        Assert.Contains("BONUSOSTO", Value(response, "PayeesReceipt"));
        EMVLumoRun.Wait(run.PollerOutput, mark, "Bonuskortin voi poistaa!", 1);
    }

    [Fact]
    public void StaffIdentificationOnlyReadsTheCard()
    {
        int mark = run.Mark(run.AgentOutput);
        // Type 7 with amount 0 only reads the card: the segment from the cards JSON comes back as
        // ConfirmationId, no filing code is given, and the agent log must show no
        // CreateBonusTransaction call.
        XElement response = run.Request("7", 0);
        Assert.Equal("Success", Value(response, "Result"));
        Assert.Equal("HENKILOKUNTA", Value(response, "ConfirmationId"));
        Assert.Equal("", Value(response, "FilingCode"));
        Assert.DoesNotContain("CreateBonusTransaction", run.AgentOutput.ToString(mark, run.AgentOutput.Length - mark));
    }

    [Fact]
    public void DeclinedPurchaseAnswersWithTheAgentsFailureInfo()
    {
        // 666 is the --decline-amount given to the agent in StartAgent, so the agent declines it;
        // its code 05 is passed on in FailureInfo and the merchant receipt stays empty.
        XElement response = run.Request("1", 666);
        Assert.Equal("Failed", Value(response, "Result"));
        Assert.Equal("0", Value(response, "Amount"));
        Assert.Equal("05", response.Element("Info").Element("FailureInfo").Element("Code").Value);
        Assert.Equal("", Value(response, "PayeesReceipt"));
    }

    [Fact]
    public void RequestWhileAnotherRunsIsRefusedWithAnErrorResponse()
    {
        int mark = run.Mark(run.PollerOutput);
        // A bonus refund with an unknown filing code stops at the operator prompt, which keeps the
        // program busy while the second request arrives.
        run.Drop("4", 700, "1111111111");
        EMVLumoRun.Wait(run.PollerOutput, mark, "(yes/no)", 1);
        XElement refused = null, response;
        try
        {
            // The busy program answers this second request with a failure response of its own
            // instead of running it.
            refused = run.Request("1", 100);
        }
        finally
        {
            // The running refund is answered whatever came of the second request.
            run.Type("yes");
            EMVLumoRun.Wait(run.PollerOutput, mark, "(yes/no)", 2);
            run.Type("yes");
            // Taking this response clears the response file, so later tests start with none
            // pending.
            response = run.TakeResponse();
        }
        Assert.Equal("Failed", Value(refused, "Result"));
        // Code 9999 and the exception name in the description show how a refusal is reported.
        Assert.Equal("9999", refused.Element("Info").Element("FailureInfo").Element("Code").Value);
        Assert.Contains("InvalidOperationException", refused.Element("Info").Element("FailureInfo").Element("Description").Value);
        Assert.Equal("Success", Value(response, "Result"));
        Assert.Equal("700", Value(response, "Amount"));
    }

    [Fact]
    public void MalformedRequestIsAnsweredWithAFailure()
    {
        // The XML is cut off inside the Amount element and cannot be parsed; the program must
        // still answer and remove the file.
        File.WriteAllText(run.RequestFile, "<Transaction><TransactionType>1</TransactionType><Amount>12");
        XElement response = run.TakeResponse();
        Assert.Equal("Failed", Value(response, "Result"));
        Assert.Contains("tiedoston lukeminen", response.Element("Info").Element("FailureInfo").Element("Description").Value);
        Assert.False(File.Exists(run.RequestFile));
    }

    [Fact]
    public void UnknownTypeIsTakenWithoutAResponse()
    {
        run.Drop("9", 100);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Type 9 is taken without an answer, so the test waits up to 5 seconds for the request
        // file to go.
        while (File.Exists(run.RequestFile) && clock.ElapsedMilliseconds < 5000)
            System.Threading.Thread.Sleep(50);
        Assert.False(File.Exists(run.RequestFile));
        // One more second shows that no response was written; a stray one would be picked up by a
        // later test's TakeResponse.
        System.Threading.Thread.Sleep(1000);
        Assert.False(File.Exists(run.Response));
    }

    [Fact]
    public void PreviousReceiptIsShown()
    {
        run.Request("1", 777);
        int mark = run.Mark(run.PollerOutput);
        run.Type("receipt");
        // Wait returns once 'SELITE:' has appeared and hands back all output since the mark, which
        // holds the receipt printed before it.
        string shown = EMVLumoRun.Wait(run.PollerOutput, mark, "SELITE:", 1);
        Assert.Contains("KAUPPIAAN KUITTI", shown);
        // 777 cents prints as 7,77 EUR.
        Assert.Contains("7,77 EUR", shown);
    }

    [Fact]
    public void BatchCloseShowsAndLogsTheTotalsSinceTheLastClose()
    {
        int mark = run.Mark(run.PollerOutput);
        // The first close clears totals left by earlier tests; waiting for two 'YHTEENS' lines
        // lets it finish before the next request.
        run.Type("batch");
        EMVLumoRun.Wait(run.PollerOutput, mark, "YHTEENS", 2);
        run.Request("1", 1234);
        mark = run.Mark(run.PollerOutput);
        run.Type("batch");
        string shown = EMVLumoRun.Wait(run.PollerOutput, mark, "YHTEENS", 2);
        // With the totals cleared, the single purchase of 1234 cents shows as one purchase of
        // 12,34 EUR.
        Assert.Contains("OSTOT             1 KPL     12,34 EUR", shown);
        // The log is named by today's date and combined with Dir the same way the constructor made
        // the BATCH folder.
        string log = Path.Combine(run.Dir, @"C:\EMVPOLLER\BATCH\" + DateTime.Now.ToString("yyyy-MM-dd") + "_MaestroBatchLog.txt");
        Assert.Contains("OSTOT             1 KPL     12,34 EUR", File.ReadAllText(log));
    }

    [Fact]
    public void BatchReportIsShown()
    {
        int mark = run.Mark(run.PollerOutput);
        run.Type("report");
        // Here one 'YHTEENS' is waited for; the close test waits for two.
        string shown = EMVLumoRun.Wait(run.PollerOutput, mark, "YHTEENS", 1);
        Assert.Contains("raportti]", shown);
        Assert.Contains("PÄÄTE:      70001234", shown);
    }
}
