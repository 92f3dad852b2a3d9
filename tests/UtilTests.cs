/*
 * Unit tests for the utility library: a BER-TLV parser, a text TLV parser, hash helpers, a
 * duration clock and a display-XML parser. Each test builds input by hand, runs it through the
 * public methods and checks the rendered or parsed result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using fi.zenleren;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.BerTlv;
using Xunit;

public class UtilTests
{
    [Fact]
    public void BerTlvParserParsesProprietaryTagsAndFindsAnItem()
    {
        // 70 (constructed) { 9F02 amount, 61 (constructed) { DFA349 "OK" } }, then 5A PAN
        byte[] buffer = { 0x70, 0x0E, 0x9F, 0x02, 0x03, 0x00, 0x12, 0x50, 0x61, 0x06, 0xDF, 0xA3, 0x49, 0x02, 0x4F, 0x4B,
                          0x5A, 0x02, 0x47, 0x61 };
        ber_tlv_parser parser = new ber_tlv_parser();
        ber_tlv_item chain = parser.ParseBerTlvBuffer(buffer);
        // The dump shows constructed items as tag{children} and primitive items as tag followed by
        // their data in hex.
        Assert.Equal("70{9F02001250" + "61{DFA3494F4B}}5A4761", parser.ReturnBerTlvItemsToBuffer(chain));
        ber_tlv_item template = parser.FindItemFromBerTlvChain(chain, 0x70);
        ber_tlv_item inner = parser.FindItemFromBerTlvChain(template.child, 0x61);
        Assert.Equal("OK", parser.FindBerTlvItemFromChainAndReturnData(inner.child, 0xDFA349));
        // 9F02 lies inside template 70, so a null result shows that the search covers only the
        // chain it is given and not its children.
        Assert.Null(parser.FindItemFromBerTlvChain(chain, 0x9F02));

        // 6F (FCI) { 84 DF name, A5 { 50 label "VISA", 5F2D language "fi" } }
        chain = parser.ParseBerTlvBuffer(new byte[] { 0x6F, 0x16, 0x84, 0x07, 0xA0, 0x00, 0x00, 0x00, 0x03, 0x10, 0x10,
            0xA5, 0x0B, 0x50, 0x04, 0x56, 0x49, 0x53, 0x41, 0x5F, 0x2D, 0x02, 0x66, 0x69 });
        Assert.Equal("6F{84A0000000031010A5{50564953415F2D6669}}", parser.ReturnBerTlvItemsToBuffer(chain));

        // Tag 5A declares 5 bytes but only one follows, so parsing must throw rather than read
        // past the end.
        Assert.Throws<ArgumentException>(() => parser.ParseBerTlvBuffer(new byte[] { 0x5A, 0x05, 0x47 }));
    }

    [Fact]
    public void TonyTlvBufferOpensTheContainerTag()
    {
        // Fields are ASCII: a 4-char tag, a 4-char length, then the value. Tag 003E carries 9
        // chars, which are parsed again as a child item 0062 with the value "1".
        byte[] buffer = Encoding.ASCII.GetBytes("0000" + "0002" + "AB" + "003E" + "0009" + "00620001" + "1");
        ber_tlv_parser parser = new ber_tlv_parser();
        ber_tlv_item chain = parser.ParseTonyTlvBuffer(buffer);
        // The chain starts at the first item, so this reads tag 0000's value.
        Assert.Equal("AB", parser.ReturnDataFromBerTlvItem(chain));
        ber_tlv_item container = parser.FindItemFromBerTlvChain(chain, 0x3E);
        Assert.Equal("1", parser.FindBerTlvItemFromChainAndReturnData(container.child, 0x62));

        chain = parser.ParseTonyTlvBuffer(Encoding.ASCII.GetBytes("0102" + "0001" + "A" + "0201" + "0001" + "B"));
        Assert.Equal("B", parser.FindBerTlvItemFromChainAndReturnData(chain, 0x0201));
    }

    [Fact]
    public void CryptoSecureGivesSha1AndMd5()
    {
        Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", CryptoSecure.GetSHA1Hash(Encoding.ASCII.GetBytes("abc")));
        // This overload takes hex text, and 616263 is the bytes of "abc", so both calls give the
        // same digest.
        Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", CryptoSecure.GetSHA1Hash("616263"));
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", CryptoSecure.GetMD5Hash("abc"));
    }

    [Fact]
    public void ClockingKeepsTheShortestAndLongestDuration()
    {
        Clocking clock = new Clocking();
        clock.Start();
        Thread.Sleep(50);
        int first = clock.End();
        clock.Start();
        int second = clock.End();
        // The 45 ms floor leaves some margin under the 50 ms sleep. The test treats End's return
        // value as milliseconds.
        Assert.True(first >= 45 && second < first);
        Assert.Equal(second, clock.MinDuration);
        Assert.Equal(first, clock.MaxDuration);
    }

    [Fact]
    public void DoDisplayParserReadsTheRows()
    {
        DoDisplayParser parser = new DoDisplayParser();
        Assert.True(parser.Validate("<DoDisplay><Clear>True</Clear><Active>False</Active>" +
            "<RowText><Row>2</Row><Inverse>True</Inverse><Alignment>Center</Alignment><Text>Syötä kortti</Text></RowText>" +
            "<RowText><Row>3</Row><Alignment>Right</Alignment></RowText></DoDisplay>"));
        DoDisplay display = parser.GetParameters();
        Assert.True(display.ClearScreen);
        Assert.False(display.Active);
        DisplayRow[] rows = display.GetRows();
        Assert.Equal(2, rows.Length);
        Assert.Equal(2, rows[0].RowNumber);
        Assert.True(rows[0].Inverse);
        // Center maps to 0x40 and Right to 0x20. A row without a Text element gets an empty
        // string.
        Assert.Equal(0x40, rows[0].Alignment);
        Assert.Equal("Syötä kortti", rows[0].Text);
        Assert.Equal(0x20, rows[1].Alignment);
        Assert.Equal("", rows[1].Text);
    }

    [Fact]
    public void DoDisplayParserReportsMalformedXml()
    {
        List<string> errors = new List<string>();
        DoDisplayParser parser = new DoDisplayParser();
        parser.HasErrorMessage += (className, functionName, message) => errors.Add(className + "." + functionName);
        Assert.False(parser.Validate("<DoDisplay><RowText></DoDisplay>"));
        // The handler records only className.functionName, so the message text is not checked
        // here.
        Assert.Equal(new[] { "DoDisplayParser.Validate(B)" }, errors);
        // A failed Validate does not stop the same parser from accepting the next valid document.
        Assert.True(parser.Validate("<DoDisplay><Clear>True</Clear></DoDisplay>"));

        parser = new DoDisplayParser();
        parser.HasErrorMessage += (className, functionName, message) => errors.Add(className + "." + functionName);
        // Row 300 passes Validate, but GetParameters rejects it and returns null. The error list
        // is shared with the first parser, so this error is entry 1.
        Assert.True(parser.Validate("<DoDisplay><RowText><Row>300</Row></RowText></DoDisplay>"));
        Assert.Null(parser.GetParameters());
        Assert.Equal("DoDisplayParser.GetParameters", errors[1]);
    }
}
