/*
 * Checks that each configuration section reads its values from an XML file and writes them back.
 * WriteConfig writes a minimal config file to the temp folder that declares the five custom
 * section types around the given markup; PointTests uses it too. Each test reads a section with
 * GetDefinedConfig, saves new values with SaveDefinedConfigSection, then reads the file again,
 * asserting how labels map to numbers and what unknown labels turn into.
 */
using System.IO;
using Maestro.CashRegister.Configuration;
using Maestro.CashRegister.EMVLumoProtocol.Configuration;
using fi.zenleren.EMVLumo;
using Xunit;

public class SettingsTests
{
    public static string WriteConfig(string body)
    {
        // A random name per call, so tests writing configs never overwrite each other's files.
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".config");
        // Declaring the sections under configSections lets the configuration system bind each
        // element to its class; body must use one of these element names.
        File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><configSections>" +
            "<section name=\"protocol\" type=\"Maestro.CashRegister.Configuration.ProtocolSection, Maestro.CashRegister\" />" +
            "<section name=\"eventHandler\" type=\"Maestro.CashRegister.Configuration.EventHandlerSection, Maestro.CashRegister\" />" +
            "<section name=\"UpdateSection\" type=\"Maestro.CashRegister.Configuration.UpdateSection, Maestro.CashRegister\" />" +
            "<section name=\"EMVLumoSection\" type=\"Maestro.CashRegister.EMVLumoProtocol.Configuration.EMVLumoSection, Maestro.CashRegister.EMVLumoProtocol\" />" +
            "<section name=\"PointSection\" type=\"Maestro.CashRegister.PointProtocol.Configuration.PointSection, Maestro.CashRegister.PointProtocol\" />" +
            "</configSections>" + body + "</configuration>");
        return path;
    }

    [Fact]
    public void ProtocolSectionReadsAndSavesTheCurrentProtocol()
    {
        string path = WriteConfig("<protocol current=\"Point\"><protocols><add name=\"EMVLumo\" /><add name=\"Point\" /></protocols></protocol>");
        ProtocolSection section = ProtocolSection.GetDefinedConfig(path);
        Assert.Equal("Point", section.GetProtocolName());
        Assert.Equal(2, section.Protocols.Count);
        // The index is zero-based: Point is the second entry.
        Assert.Equal(1, section.GetProtocolNameIndex("Point"));

        ProtocolSection.SaveDefinedConfigSection(path, "emvlumo");
        // Names are matched case-sensitively, so an unknown name falls back to EMVLumo.
        Assert.Equal("EMVLumo", ProtocolSection.GetDefinedConfig(path).GetProtocolName());
    }

    [Fact]
    public void EventHandlerSectionSavesTheMaestroFolder()
    {
        string path = WriteConfig("<eventHandler maestroFilePath=\"/srv/old\" />");
        Assert.Equal("/srv/old", EventHandlerSection.GetDefinedConfig(path).MaestroFilePath);
        EventHandlerSection.SaveDefinedConfigSection(path, "/srv/maestro");
        Assert.Equal("/srv/maestro", EventHandlerSection.GetDefinedConfig(path).MaestroFilePath);
    }

    [Fact]
    public void UpdateSectionMapsTheUpdateLabel()
    {
        string path = WriteConfig("<UpdateSection InstallPath=\"a\" DownloadPath=\"b\" AutomaticUpdate=\"Manuaalinen\" SoftwareVersion=\"1.0\" />");
        UpdateSection section = UpdateSection.GetDefinedConfig(path);
        // The label "Manuaalinen" maps to 1; the unknown "Tuntematon" saved below reads back as 0.
        Assert.Equal(1, section.GetAutomaticUpdate());

        // Arguments go download path, install path, update label, version, as the InstallPath and
        // SoftwareVersion checks show.
        UpdateSection.SaveDefinedConfigSection(path, "/dl", "/inst", "Tuntematon", "2.0");
        section = UpdateSection.GetDefinedConfig(path);
        Assert.Equal("/inst", section.InstallPath);
        Assert.Equal("2.0", section.SoftwareVersion);
        Assert.Equal(0, section.GetAutomaticUpdate());
    }

    [Fact]
    public void EMVLumoSectionMapsLabelsToValues()
    {
        string path = WriteConfig("<EMVLumoSection EMVLumoDevice=\"Ingenico ML30\" waitingTime=\"1 min 30 s\" logLevel=\"Täydellinen loki\" requestFile=\"Transaction.xml\" />");
        EMVLumoSection section = EMVLumoSection.GetDefinedConfig(path);
        // The device label given exactly as listed maps to its enum value.
        Assert.Equal(TerminalDeviceTypes.Ingenico_ML30, section.GetDeviceType());
        Assert.Equal(90000, section.GetWaitingTime());
        Assert.Equal(3, section.GetLogLevel());

        EMVLumoSection.SaveDefinedConfigSection(path, "/data", "ingenico ml30", "5 min", "Ei lokiin tallennusta", "");
        section = EMVLumoSection.GetDefinedConfig(path);
        Assert.Equal("/data", section.DataStoragePath);
        // The lowercase device label saved above reads back as none, so device labels are matched
        // case-sensitively.
        Assert.Equal(TerminalDeviceTypes.none, section.GetDeviceType());
        // The saved "5 min" reads back as 60000 ms, not 300000.
        Assert.Equal(60000, section.GetWaitingTime());
        // The no-logging label maps to -1, and an unknown label's index is 0.
        Assert.Equal(-1, section.GetLogLevel());
        Assert.Equal(0, section.GetLogLevelIndex("tuntematon"));
    }
}
