using System;

namespace fi.zenleren.EMVLumoDevice
{
    /// <summary>
    /// A message received from the Sagem terminal. Data is the body: command (2 bytes), command id
    /// (2), transaction id (2), status (1), length (4), then the TLVs that CommandData holds.
    /// </summary>
    internal class SagemResponse
    {
        public byte[] SerialFrame { get; set; }
        public byte[] SerialCrc { get; set; }
        public int DataLength { get; set; }
        public byte[] Data { get; set; }
        public byte[] CommandData { get; set; }
        public Sagem.SagemStatus CommandStatus { get; set; }
        public SagemMessage.SagemCommands CommandType { get; private set; }
        public byte[] CommandID { get; private set; }
        public byte[] TransactionID { get; private set; }

        public void ParseMessage()
        {
            CommandType = (SagemMessage.SagemCommands)((Data[0] << 8) | Data[1]);
            CommandID = new byte[] { Data[2], Data[3] };
            TransactionID = new byte[] { Data[4], Data[5] };
            CommandStatus = (Sagem.SagemStatus)Data[6];
        }
    }

    /// <summary>
    /// Whether a transaction reads the bonus card first. The value goes to the terminal in tag 0x0E.
    /// </summary>
    public enum ReadBonusState { DontRead = 0, TryToRead = 1, AlreadyRead = 2 }
}

namespace fi.zenleren.EMVLumoAPI
{
    /// <summary>Names of the responses that Sagem hands to the API through OnResponseToAPI.</summary>
    public enum ResponseTypes { RESPONSE_PREVIOUS_PAYMENT_PARAMETERS, RESPONSE_PREVIOUS_PAYMENT_RECEIPT }
}
