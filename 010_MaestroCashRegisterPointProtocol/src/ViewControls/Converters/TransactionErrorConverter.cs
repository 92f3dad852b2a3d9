/*
 * WPF converter that turns a TransactionStatusMessage into a localized error text for display.
 * Convert hands the message to ResultText, which uses the message flags to choose between
 * interrupted and authorisation-declined handling. Interrupted results look up their code in a
 * fixed code-to-key table, while declined results pick a key from the second character of the
 * code. Null input, input of another type, and messages with neither flag set all yield an empty
 * string. ConvertBack is unsupported.
 */
namespace Maestro.CashRegister.PointProtocol.ViewControls.Converters
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows.Data;

    using Maestro.CashRegister.PointProtocol.PointProtocol;
    using Maestro.CashRegister.PointProtocol.ViewControls.Resources;

    public sealed class TransactionErrorConverter : IValueConverter
    {
        /// <summary>
        /// Keys are compared as exact strings, so "1001" matches but " 1001" or "01001" does not;
        /// gaps in the list, such as 1011, 1023 and 1101, fall through to the unknown-code text.
        /// </summary>
        private static readonly Dictionary<string, string> errorCodeMapper = new Dictionary<string, string>
                                                    {
                                                        { "1001", "PointCashRegisterUnknownCard" },
                                                        { "1002", "PointCashRegisterUnableReadCard" },
                                                        { "1003", "PointCashRegisterCardRemoved" },
                                                        { "1004", "PointCashRegisterStopKeyPressed" },
                                                        { "1005", "PointCashRegisterCardIsNotValid" },
                                                        { "1006", "PointCashRegisterCardExpired" },
                                                        { "1007", "PointCashRegisterCardInBlacklist" },
                                                        { "1008", "PointCashRegisterTransactionMissing" },
                                                        { "1009", "PointCashRegisterReversalRefundNotAllowed" },
                                                        { "1010", "PointCashRegisterMessageSyntaxError" },
                                                        { "1012", "PointCashRegisterTerminalError" },
                                                        { "1013", "PointCashRegisterTimedOut" },
                                                        { "1014", "PointCashRegisterUsingMagStripe" },
                                                        { "1015", "PointCashRegisterIncorrectPIN" },
                                                        { "1016", "PointCashRegisterApplicationNotAllowed" },
                                                        { "1017", "PointCashRegisterPINBypassNotAllowed" },
                                                        { "1018", "PointCashRegisterCheckdigitError" },
                                                        { "1019", "PointCashRegisterAmountLessMin" },
                                                        { "1020", "PointCashRegisterAmountExceedsMax" },
                                                        { "1021", "PointCashRegisterServiceNotAllowed" },
                                                        { "1022", "PointCashRegisterTransactionAutomaticallyCancelled" },
                                                        { "1024", "PointCashRegisterCannotProcessCard" },
                                                        { "1100", "PointCashRegisterNetworkConnectionError" },
                                                        { "1102", "PointCashRegisterPreauthorizedTransactionNotFound" },
                                                        { "1103", "PointCashRegisterInvalidPreauthorizationDate" }
                                                    };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value or an object of another type makes this null, and Convert then returns
            // an empty string rather than throwing.
            var transactionStatus = value as TransactionStatusMessage;

            if (transactionStatus != null)
            {
                return this.ResultText(transactionStatus);
            }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private string ResultText(TransactionStatusMessage transactionStatus)
        {
            string result = string.Empty;
            // The interrupted flag is checked first, so a message flagged both ways is reported as
            // interrupted; with neither flag set, the result stays empty.
            if (transactionStatus.IsInterrupted)
            {
                // ResultCode is looked up in the interrupted table; declined codes follow a
                // separate scheme in AuthorisationDeclinedText.
                result = this.InterruptedText(transactionStatus.ResultCode);
            }
            else if (transactionStatus.IsAuthorisationDeclined)
            {
                result = this.AuthorisationDeclinedText(transactionStatus.ResultCode);
            }

            return result;
        }

        private string InterruptedText(string interruptedCode)
        {
            // A code that is not in the table, for example "1011", still produces the translated
            // generic unknown-code message rather than an empty string.
            if (errorCodeMapper.ContainsKey(interruptedCode))
            {
                return Localization.Translate(Resource.TranslationsBaseKey, errorCodeMapper[interruptedCode]);
            }

            return Localization.Translate(Resource.TranslationsBaseKey, "PointCashRegisterUnknownErrorCode");
        }

        private string AuthorisationDeclinedText(string authorisationDeclinedCode)
        {
            //// second digit: '1' level1, '2' level2, anything else generic
            char digit = authorisationDeclinedCode[1];
            // This default key is kept for any second character other than '1' or '2'.
            string errorDescriptor = "PointCashRegisterAuthorisationDeclined";
            // Example: in "9205", index 1 is '2', so the level-2 key is chosen; "9105" selects
            // level 1, and "9505" keeps the generic key. Codes shorter than two characters throw
            // IndexOutOfRangeException at the indexing above.
            switch (digit)
            {
                case '1':
                    errorDescriptor = "PointCashRegisterAuthorisationDeclinedLevel1";
                    break;
                case '2':
                    errorDescriptor = "PointCashRegisterAuthorisationDeclinedLevel2";
                    break;
            }

            // Every declined code yields translated text, because the key always falls back to the
            // generic one.
            return Localization.Translate(Resource.TranslationsBaseKey, errorDescriptor);
        }
    }
}
