/*
 * Connects the till's generic transaction protocol to a Point payment terminal. The constructor
 * copies serial-port and till settings into the terminal configuration. Each start method then
 * queues a status view on one shared dialog and hands the request to PointTransaction. When the
 * terminal reports completion, PointTransactionCompleted chooses one of three paths: a suspended
 * prompt whose Continue button re-sends the last started request, an error view for declined or
 * interrupted transactions, or a mapped TransactionResult raised through TransactionCompleted. The
 * dialog, the last continue command and the status view's state handler live on the instance and
 * are overwritten by each new start, and all view work is marshalled through
 * Application.Current.Dispatcher.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using Maestro.CashRegister.Configuration;
using Maestro.CashRegister.PointProtocol.Commands;
using Maestro.CashRegister.PointProtocol.Configuration;
using Maestro.CashRegister.PointProtocol.PointProtocol;
using Maestro.CashRegister.PointProtocol.ViewControls.Converters;
using Maestro.CashRegister.PointProtocol.ViewControls.Resources;
using Maestro.CashRegister.PointProtocol.ViewControls.Views;
using Maestro.CashRegister.PointProtocol.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Input;

namespace Maestro.CashRegister.PointProtocol
{
  /// <summary>
  /// Adapts PointTransaction to the TransactionProtocol contract: requests go down to the terminal
  /// wrapper, and its single completion event comes back up as TransactionCompleted, after any
  /// operator prompts on the shared dialog.
  /// </summary>
  internal class TransactionProtocolPointImpl : TransactionProtocol
  {
    /// <summary>
    /// Translates the terminal's payee-receipt type into the till's type, for example Yes becomes
    /// YesSigning and YesCashback becomes YesCashbackSigningCheckIdentity; a key not listed here
    /// ends as -1 in HandleTransactionEnd.
    /// </summary>
    private static readonly Dictionary<TransactionResultExMessage.PrintPayeeReceiptType, TransactionResult.PrintPayeeReceiptType> printPayeeReceiptTypeMapper = new Dictionary<TransactionResultExMessage.PrintPayeeReceiptType, TransactionResult.PrintPayeeReceiptType>()
    {
      {
        TransactionResultExMessage.PrintPayeeReceiptType.No,
        TransactionResult.PrintPayeeReceiptType.No
      },
      {
        TransactionResultExMessage.PrintPayeeReceiptType.Yes,
        TransactionResult.PrintPayeeReceiptType.YesSigning
      },
      {
        TransactionResultExMessage.PrintPayeeReceiptType.YesAndCheckIdentity,
        TransactionResult.PrintPayeeReceiptType.YesSigningCheckIdentity
      },
      {
        TransactionResultExMessage.PrintPayeeReceiptType.YesCashback,
        TransactionResult.PrintPayeeReceiptType.YesCashbackSigningCheckIdentity
      }
    };
    /// <summary>
    /// Only bank cards, banks' credit cards and credit cards are mapped. Any other payment method
    /// reaches the till as -1.
    /// </summary>
    private static readonly Dictionary<TransactionResultExMessage.PaymentMethodType, TransactionResult.PaymentMethodType> paymentMethodMapper = new Dictionary<TransactionResultExMessage.PaymentMethodType, TransactionResult.PaymentMethodType>()
    {
      {
        TransactionResultExMessage.PaymentMethodType.BankCard,
        TransactionResult.PaymentMethodType.BankCard
      },
      {
        TransactionResultExMessage.PaymentMethodType.BanksCredit,
        TransactionResult.PaymentMethodType.CreditCard
      },
      {
        TransactionResultExMessage.PaymentMethodType.CreditCard,
        TransactionResult.PaymentMethodType.CreditCard
      }
    };
    /// <summary>
    /// Maps the six card-reading modes one to one by name; any other mode reaches the till as -1.
    /// </summary>
    private static readonly Dictionary<TransactionResultExMessage.TransactionUsageTypes, TransactionResult.TransactionUsageType> transactionUsageMapper = new Dictionary<TransactionResultExMessage.TransactionUsageTypes, TransactionResult.TransactionUsageType>()
    {
      {
        TransactionResultExMessage.TransactionUsageTypes.ChipAndPin,
        TransactionResult.TransactionUsageType.ChipAndPin
      },
      {
        TransactionResultExMessage.TransactionUsageTypes.MagneticStripe,
        TransactionResult.TransactionUsageType.MagneticStripe
      },
      {
        TransactionResultExMessage.TransactionUsageTypes.ManuallyKeyed,
        TransactionResult.TransactionUsageType.ManuallyKeyed
      },
      {
        TransactionResultExMessage.TransactionUsageTypes.ChipWithPINBypass,
        TransactionResult.TransactionUsageType.ChipWithPINBypass
      },
      {
        TransactionResultExMessage.TransactionUsageTypes.ChipNoCVM,
        TransactionResult.TransactionUsageType.ChipNoCVM
      },
      {
        TransactionResultExMessage.TransactionUsageTypes.NFC,
        TransactionResult.TransactionUsageType.NFC
      }
    };
    private PointTransaction pointTransaction;
    /// <summary>
    /// Copied into every result's MerchantId; it comes only from configuration, not from the
    /// terminal.
    /// </summary>
    private string merchantIdNumber = "";
    /// <summary>
    /// The one window used for every view: status, authorisation, confirmation and error views are
    /// swapped in by replacing its Content, and its Close only hides it, so the same instance is
    /// shown again later.
    /// </summary>
    private UserInteractionDialog messageBox = new UserInteractionDialog();
    /// <summary>
    /// Used only by ConfirmRequestView to turn the translation keys chosen in
    /// HandleSuspendedMessage into the prompt text.
    /// </summary>
    private Localization localizationHelper = new Localization(Resource.TranslationsBaseKey);
    /// <summary>
    /// Set by PurchaseTransactionAsync, RefundTransactionAsync and ReversalTransactionAsync. The
    /// authorisation and confirmation views bind their Continue button to it, so it sends the last
    /// of these again, or is null if none has been started yet.
    /// </summary>
    private ICommand continueTransaction;
    /// <summary>
    /// The state handler of the status view's model now shown.
    /// </summary>
    private PointTransactionStateEventHandler statusViewStateHandler;

    /// <summary>
    /// Settings from PointSection are written into the caller's config before PointTransaction is
    /// built from it, so the terminal connection uses the configured port values. int.Parse and
    /// uint.Parse throw on an empty or non-numeric setting, which fails construction.
    /// </summary>
    public TransactionProtocolPointImpl(IPointConfiguration config)
    {
      // Borderless, topmost and centred, and sized to whichever view is set as its content.
      messageBox.Title = "Maestro - Point maksupääte rajapinta";
      messageBox.SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
      messageBox.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
      messageBox.WindowStyle = System.Windows.WindowStyle.None;
      messageBox.Topmost = true;

      // InstallPath is joined to the file name with no separator, so it must already end with one;
      // the Uri is absolute, so a relative install path throws UriFormatException.
      var uriSource = new Uri((Maestro.CashRegister.Configuration.UpdateSection.GetConfig().InstallPath + "Maestro_Ohjelmistokuvake_32x32px_1.ico"), UriKind.Absolute);
      messageBox.Icon = BitmapFrame.Create(uriSource);

      PointSection pointSection = PointSection.GetConfig();
      config.SerialPortBaudRate = int.Parse(pointSection.GetSerialPortBaudRate());
      config.SerialPortDataBits = int.Parse(pointSection.GetSerialPortDataBits());
      config.SerialPortName = pointSection.SerialPortName;
      config.SerialPortParity = pointSection.GetSerialPortParity();
      config.SerialPortStopBits = pointSection.GetSerialPortStopBits();
      config.SerialPortReadTimeout = int.Parse(pointSection.SerialPortReadTimeout);
      config.SerialPortWriteTimeout = int.Parse(pointSection.SerialPortWriteTimeout);
      config.CashRegisterNumber = uint.Parse(pointSection.CashRegisterNumber);
      merchantIdNumber = pointSection.MerchantIdNumber;
      
      // Sets the log level on the shared LogWriter singleton, so it applies to all logging in the
      // process and not just to this instance.
      LogWriter.Instance.maxLogLevel = pointSection.GetLogLevel();
      
      this.pointTransaction = new PointTransaction(config);
      // Kept after parsing, and used as PosId and CashRegisterNumber in every result this class
      // raises.
      this.CashRegisterNumber = config.CashRegisterNumber;
      // Subscribed once per instance; every terminal completion, including suspensions, arrives
      // through PointTransactionCompleted.
      this.pointTransaction.TransactionCompleted += new PointTransactionCompletedEventHandler(this.PointTransactionCompleted);
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
      typeof (Window).GetField("_isClosing", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, false);
      e.Cancel = true;
      this.messageBox.Hide();
    }

    public override event TransactionCompletedEventHandler TransactionCompleted;

    /// <summary>
    /// Cancels at the terminal only; the result, if any, still arrives through
    /// PointTransactionCompleted.
    /// </summary>
    public override void CancelTransaction()
    {
      this.pointTransaction.CancelTransaction();
    }

    public override bool IsActive()
    {
      return this.pointTransaction.IsActive();
    }

    /// <summary>
    /// The first start passes a null authorisation code and true. ContinuePurchaseTransaction later
    /// passes a code and false.
    /// </summary>
    public override void PurchaseTransactionAsync(ulong amount, Transaction.TransactionOptions options, Transaction.PaymentMethodRestrictions restrictions)
    {
      try
      {
        ContinuePurchaseTransaction purchaseCommand = new ContinuePurchaseTransaction();
        purchaseCommand.Amount = amount;
        purchaseCommand.TransactionOptions = options;
        purchaseCommand.PaymentMethodRestrictions = restrictions;
        purchaseCommand.ContinueTransactionAction = new Action<ulong, Transaction.TransactionOptions, Transaction.PaymentMethodRestrictions, string>(this.ContinuePurchaseTransaction);

        // Queued, so the status view appears after this method returns, while the terminal request
        // is already running.
        Application.Current.Dispatcher.BeginInvoke(new Action(() => this.ShowStatusView()));

        this.pointTransaction.PurchaseTransactionAsync(amount, options, restrictions, null, this.CashRegisterNumber, true);
        // Assigned after the terminal call, so if that call throws, the previous continue command
        // stays in place.
        this.continueTransaction = purchaseCommand;        
      }
      catch (Exception ex)
      {
        LogWriter.Instance.WriteToLog("ERROR: Virhe maksutapahtumassa (Async)! Exception: " + ex.ToString() + ", InnerException: " + ex.GetBaseException().ToString(), LogWriter.LogLevelType.OnlyExceptions, true);
        Telemetry.Instance.TrackException(ex, null, null);
        Telemetry.Instance.Flush();
        // The till gets the failure as the end of the transaction, and the status view is closed.
        Application.Current?.Dispatcher.BeginInvoke(new Action(this.CloseCashregisterWindow));
        this.HandleTransactionEnd(new PointTransactionCompletedEventArgs(ex, false, null));
      }
    }

    /// <summary>
    /// The continue command ignores its four arguments and reruns the whole reversal with the
    /// captured timestamp, id and amount. That rerun also stores a new command and shows a fresh
    /// status view.
    /// </summary>
    public override void ReversalTransactionAsync(DateTime timestamp, string transactionId, ulong amount)
    {
      LogWriter.Instance.WriteToLog("ReversalTransactionAsync", LogWriter.LogLevelType.MediumSaving, false);
      try
      {
        this.continueTransaction = new ContinuePurchaseTransaction()
        {
          ContinueTransactionAction = (a, o, r, code) => this.ReversalTransactionAsync(timestamp, transactionId, amount)
        };
        Application.Current.Dispatcher.BeginInvoke(new Action(() => this.ShowStatusView()));

        this.pointTransaction.ReversalTransactionAsync(timestamp, transactionId, this.CashRegisterNumber);
      }
      catch (Exception ex)
      {
        LogWriter.Instance.WriteToLog("ERROR: Virhe peruutuksessa! Exception: " + ex.ToString() + ", InnerException: " + ex.GetBaseException().ToString(), LogWriter.LogLevelType.OnlyExceptions, true);
        Telemetry.Instance.TrackException(ex, null, null);
        Telemetry.Instance.Flush();
        Application.Current?.Dispatcher.BeginInvoke(new Action(this.CloseCashregisterWindow));
        this.HandleTransactionEnd(new PointTransactionCompletedEventArgs(ex, false, null));
      }
    }

    /// <summary>
    /// Follows the same pattern as the reversal: the continue command replays this method with the
    /// captured values. Only the amount and the till number are passed on to the terminal.
    /// </summary>
    public override void RefundTransactionAsync(ulong amount, string transactionId, bool bonus)
    {
      LogWriter.Instance.WriteToLog("RefundTransactionAsync", LogWriter.LogLevelType.MediumSaving, false);
      try
      {
        this.continueTransaction = new ContinuePurchaseTransaction()
        {
          ContinueTransactionAction = (a, o, r, code) => this.RefundTransactionAsync(amount, transactionId, bonus)
        };
        Application.Current.Dispatcher.BeginInvoke(new Action(() => this.ShowStatusView()));

        this.pointTransaction.RefundTransactionAsync(amount, this.CashRegisterNumber);
      }
      catch (Exception ex)
      {
        LogWriter.Instance.WriteToLog("ERROR: Virhe hyvityksessä! Exception: " + ex.ToString() + ", InnerException: " + ex.GetBaseException().ToString(), LogWriter.LogLevelType.OnlyExceptions, true);
        Telemetry.Instance.TrackException(ex, null, null);
        Telemetry.Instance.Flush();
        Application.Current?.Dispatcher.BeginInvoke(new Action(this.CloseCashregisterWindow));
        this.HandleTransactionEnd(new PointTransactionCompletedEventArgs(ex, false, null));
      }
    }

    /// <summary>
    /// Sets no continue command, so continueTransaction keeps whatever the last purchase, refund or
    /// reversal stored.
    /// </summary>
    public override void RetrieveTransactionAsync(DateTime timestamp, string transactionId)
    {
      LogWriter.Instance.WriteToLog("RetrieveTransactionAsync", LogWriter.LogLevelType.MediumSaving, false);
      try
      {
        Application.Current.Dispatcher.BeginInvoke(new Action(() => this.ShowStatusView()));

        this.pointTransaction.RetrieveTransactionAsync(timestamp, transactionId, this.CashRegisterNumber);
      }
      catch (Exception ex)
      {
        LogWriter.Instance.WriteToLog("ERROR: Virhe viimeisimmän tapahtuman hakemisessa! Exception: " + ex.ToString() + ", InnerException: " + ex.GetBaseException().ToString(), LogWriter.LogLevelType.OnlyExceptions, true);
        Telemetry.Instance.TrackException(ex, null, null);
        Telemetry.Instance.Flush();
        Application.Current?.Dispatcher.BeginInvoke(new Action(this.CloseCashregisterWindow));
        this.HandleTransactionEnd(new PointTransactionCompletedEventArgs(ex, false, null));
      }
    }

    /// <summary>
    /// Runs when the purchase continue command fires. It leaves continueTransaction unchanged, so
    /// pressing Continue again replays the same purchase.
    /// </summary>
    private void ContinuePurchaseTransaction(ulong amount, Transaction.TransactionOptions options, Transaction.PaymentMethodRestrictions restrictions, string authorizationCode)
    {
      Application.Current.Dispatcher.BeginInvoke(new Action(() => this.ShowStatusView()));

      this.pointTransaction.PurchaseTransactionAsync(amount, options, restrictions, authorizationCode, this.CashRegisterNumber, false);
    }

    /// <summary>
    /// Must run on the UI thread, so callers marshal it through the Dispatcher. A new model
    /// subscribes to TransactionStateChanged on every call, in place of the previous one.
    /// </summary>
    private void ShowStatusView()
    {
      LogWriter.Instance.WriteToLog("CreateCashRegisterView", LogWriter.LogLevelType.MediumSaving, false);
      MaestroPaymentStatusView cashRegisterWindow = new MaestroPaymentStatusView();
      LogWriter.Instance.WriteToLog("CreateCashRegisterView - View initialized", LogWriter.LogLevelType.MediumSaving, false);
      PaymentStatusModel model = new PaymentStatusModel();
      LogWriter.Instance.WriteToLog("CreateCashRegisterView - Model initialized", LogWriter.LogLevelType.MediumSaving, false);
      // Detaching the previous model first leaves exactly one model receiving state changes.
      // Without this step, each transaction would add another handler to models no longer shown.
      // Removing a null handler, on the first call, does nothing.
      this.pointTransaction.TransactionStateChanged -= this.statusViewStateHandler;
      this.statusViewStateHandler = new PointTransactionStateEventHandler(model.PointTransactionStateChanged);
      this.pointTransaction.TransactionStateChanged += this.statusViewStateHandler;
      LogWriter.Instance.WriteToLog("CreateCashRegisterView - Perform cancel transaction", LogWriter.LogLevelType.MediumSaving, false);
      // The Cancel button calls the terminal's cancel directly, not CancelTransaction on this
      // class.
      model.CancelCommand = new Maestro.CashRegister.PointProtocol.Commands.CancelTransaction()
      {
        CancelTransactionAction = new Action(this.pointTransaction.CancelTransaction)
      };
      cashRegisterWindow.DataContext = model;
      LogWriter.Instance.WriteToLog("CreateCashRegisterView - Set datacontext for the view", LogWriter.LogLevelType.MediumSaving, false);
      // Replacing Content swaps out whatever view was shown before. Show is needed each time
      // because an earlier Close only hid the dialog.
      messageBox.Content = cashRegisterWindow;
      LogWriter.Instance.WriteToLog("CreateCashRegisterView - Set view as content", LogWriter.LogLevelType.MediumSaving, false);
      messageBox.Show();
      LogWriter.Instance.WriteToLog("CreateCashRegisterView - Show the window", LogWriter.LogLevelType.MediumSaving, false);
    }

    /// <summary>
    /// Reached through the Dispatcher from HandleSuspendedMessage for result code 2003, with the
    /// status message's ExtraInfo as the phone number. Failures here are logged and sent to
    /// telemetry only, and TransactionCompleted is not raised.
    /// </summary>
    private void AuthorizationView(string authorizerPhoneNumber)
    {
      MaestroAuthorizationView window = null;
      LogWriter.Instance.WriteToLog("AuthorizationView", LogWriter.LogLevelType.MediumSaving, false);
      try
      {
        window = new MaestroAuthorizationView();
        AuthorizationModel model = new AuthorizationModel();
        model.CancelCommand = new Maestro.CashRegister.PointProtocol.Commands.CancelTransaction()
        {
          CancelTransactionAction = new Action(this.pointTransaction.CancelTransaction)
        };
        // Pressing Continue runs the command stored by the last start method; for a purchase, that
        // goes through ContinuePurchaseTransaction to the terminal again.
        model.ContinueCommand = this.continueTransaction;
        model.PhoneNumber = authorizerPhoneNumber;
        window.DataContext = model;
        messageBox.Content = window;
        messageBox.Show();
      }
      catch (Exception ex)
      {
        LogWriter.Instance.WriteToLog("ERROR: Virhe hyväksymisnäkymässä! Exception: " + ex.ToString() + ", InnerException: " + ex.GetBaseException().ToString(), LogWriter.LogLevelType.OnlyExceptions, true);
        Telemetry.Instance.TrackException(ex, null, null);
        Telemetry.Instance.Flush();
      }
    }

    /// <summary>
    /// Shows a yes-or-continue prompt whose text comes from translating translationKey. Cancel
    /// stops the transaction at the terminal, and Continue replays the last started request through
    /// continueTransaction.
    /// </summary>
    private void ConfirmRequestView(string translationKey)
    {
      MaestroConfirmRequestView window = null;
      LogWriter.Instance.WriteToLog("ConfirmRequestView", LogWriter.LogLevelType.MediumSaving, false);
      try
      {
        window = new MaestroConfirmRequestView();
        ConfirmRequestModel model = new ConfirmRequestModel();
        model.CancelCommand = new Maestro.CashRegister.PointProtocol.Commands.CancelTransaction()
        {
          CancelTransactionAction = new Action(this.pointTransaction.CancelTransaction)
        };
        model.ContinueCommand = this.continueTransaction;
        model.RequestText = localizationHelper.Translate(translationKey);
        
        window.DataContext = model;
        messageBox.Content = window;
        messageBox.Show();
      }
      catch (Exception ex)
      {
        LogWriter.Instance.WriteToLog("ERROR: Virhe varmistusnäkymässä! Exception: " + ex.ToString() + ", InnerException: " + ex.GetBaseException().ToString(), LogWriter.LogLevelType.OnlyExceptions, true);
        Telemetry.Instance.TrackException(ex, null, null);
        Telemetry.Instance.Flush();
      }
    }

    /// <summary>
    /// The result code is matched as an exact string, and each known code queues one view and
    /// returns. Codes 2004, 2005, 2006 and 2012 each pick a different translation key for the same
    /// confirmation view. A null or unlisted code falls through: the terminal transaction is
    /// cancelled and the till gets a NotSupportedException with no results.
    /// </summary>
    private void HandleSuspendedMessage(TransactionStatusMessage status)
    {
      LogWriter.Instance.WriteToLog("HandleSuspendedMessage", LogWriter.LogLevelType.MediumSaving, false);
      string resultCode = status.ResultCode;
      if (resultCode != null)
      {
        switch (resultCode)
        {
          case "2003":
            LogWriter.Instance.WriteToLog("PerformManualAuthorization", LogWriter.LogLevelType.MediumSaving, false);
            Application.Current.Dispatcher.BeginInvoke(new Action(() => this.AuthorizationView(status.ExtraInfo)));
            return;
          case "2004":
            LogWriter.Instance.WriteToLog("PinBypass", LogWriter.LogLevelType.MediumSaving, false);
            Application.Current.Dispatcher.BeginInvoke(new Action(() => this.ConfirmRequestView("PointCashRegisterPINBypass")));
            return;
          case "2006":
            LogWriter.Instance.WriteToLog("MagStripeFallback", LogWriter.LogLevelType.MediumSaving, false);
            Application.Current.Dispatcher.BeginInvoke(new Action(() => this.ConfirmRequestView("PointCashRegisterMagStripeFallback")));
            return;
          case "2005":
            LogWriter.Instance.WriteToLog("IdCheck", LogWriter.LogLevelType.MediumSaving, false);
            Application.Current.Dispatcher.BeginInvoke(new Action(() => this.ConfirmRequestView("PointCashRegisterIDCheck")));
            return;
          case "2012":
            LogWriter.Instance.WriteToLog("VerifyId", LogWriter.LogLevelType.MediumSaving, false);
            Application.Current.Dispatcher.BeginInvoke(new Action(() => this.ConfirmRequestView("PointCashRegisterVerifyId")));
            return;
        }
      }
      LogWriter.Instance.WriteToLog("HandleSuspendedMessage: NotSupportedException", LogWriter.LogLevelType.OnlyExceptions, true);
      this.CancelTransaction();
      TransactionCompletedEventArgs args = new TransactionCompletedEventArgs(new NotSupportedException("Point terminal send unsupported suspended code:" + status.ResultCode), false, null);
      // The terminal's code goes into the exception message, so the till can see which suspension
      // was not handled.
      args.CashRegisterNumber = this.CashRegisterNumber.ToString();
      this.TransactionCompleted(this, args);
    }

    /// <summary>
    /// Unlike HandleTransactionEnd, this does not raise TransactionCompleted right away. The error
    /// view stays up until the operator presses Close, and only then does the till hear the
    /// outcome.
    /// </summary>
    private void HandleTransactionErrorMessage(TransactionStatusMessage status)
    {
      LogWriter.Instance.WriteToLog("HandleTransactionErrorMessage", LogWriter.LogLevelType.MediumSaving, false);
      Application.Current.Dispatcher.BeginInvoke(new Action(() => {
        MaestroTransactionErrorView window = new MaestroTransactionErrorView();
        TransactionErrorModel model = new TransactionErrorModel();
        // Remove(0, 1) drops the first character of the result code, so a four-character code
        // keeps its last three. When both flags are set, both fields are filled from the same
        // code.
        TransactionCompletedEventArgs args = new TransactionCompletedEventArgs(null, false, null)
        {
          DeclinedAuthorizationResultCode = status.IsAuthorisationDeclined ? status.ResultCode.Remove(0, 1) : null,
          TransactionErrorCode = status.IsInterrupted ? status.ResultCode.Remove(0, 1) : null,
          CashRegisterNumber= this.CashRegisterNumber.ToString()
        };
        model.TransactionStatus = status;
        model.CloseCommand = new CloseCommand()
        {
          CloseCommandAction = new Action<TransactionCompletedEventArgs>((obj => {
            // This overwrites the trimmed code set above with the converter's text for the status,
            // so the till receives the converter's result as TransactionErrorCode.
            obj.TransactionErrorCode = (string) new TransactionErrorConverter().Convert(model.TransactionStatus, typeof (string), null, null);
            LogWriter.Instance.WriteToLog("HandleTransactionErrorMessage: " + obj.TransactionErrorCode.ToString(), LogWriter.LogLevelType.MinimumSaving, false);
            this.TransactionCompleted(this, obj);
            // Goes through UserInteractionDialog's Closing handler, which hides the dialog instead
            // of destroying it unless it is shutting down.
            this.messageBox.Close();
          })),
          CloseArguments = args
        };
        
        window.DataContext = model;
        messageBox.Content = window;
        messageBox.Show();
      }));
    }

    /// <summary>
    /// Called on the normal completion path from PointTransactionCompleted, and directly from the
    /// start methods' catch blocks. In both cases it runs on the caller's thread, not through the
    /// Dispatcher.
    /// </summary>
    private void HandleTransactionEnd(PointTransactionCompletedEventArgs e)
    {
      int index = 0;
      int lineEnd = 0;
      TransactionResult results = null;
      string transactionError = null;
      LogWriter.Instance.WriteToLog("HandleTransactionEnd", LogWriter.LogLevelType.MediumSaving, true);
      TransactionResultExMessage endResults = e.EndResults;
      if (endResults != null)
      {
        LogWriter.Instance.WriteToLog("HandleTransactionEnd, endResult != null", LogWriter.LogLevelType.MediumSaving, true);
        // -1 is the "no mapping" value. TryGetValue never throws KeyNotFoundException, and on a
        // miss it writes default, so -1 is set again when it returns false.
        TransactionResult.PrintPayeeReceiptType printPayeeReceipt = (TransactionResult.PrintPayeeReceiptType)(-1);
        TransactionResult.PaymentMethodType paymentMethod = (TransactionResult.PaymentMethodType)(-1);
        TransactionResult.TransactionUsageType transactionUsage = (TransactionResult.TransactionUsageType)(-1);
        try
        {
          if (!TransactionProtocolPointImpl.printPayeeReceiptTypeMapper.TryGetValue(endResults.PrintPayeeReceipt, out printPayeeReceipt))
            printPayeeReceipt = (TransactionResult.PrintPayeeReceiptType)(-1);
        }
        catch (KeyNotFoundException ex)
        {
          LogWriter.Instance.WriteToLog("PrintPayeeReceiptType " + endResults.PrintPayeeReceipt + " tyyppiä ei löydy pollerista!", LogWriter.LogLevelType.OnlyExceptions, false);
          printPayeeReceipt = (TransactionResult.PrintPayeeReceiptType)(-1);
        }
        try
        {
          if (!TransactionProtocolPointImpl.paymentMethodMapper.TryGetValue(endResults.PaymentMethod, out paymentMethod))
            paymentMethod = (TransactionResult.PaymentMethodType)(-1);
        }
        catch (KeyNotFoundException ex)
        {
          LogWriter.Instance.WriteToLog("PaymentMethodType " + endResults.PaymentMethod + " tyyppiä ei löydy pollerista!", LogWriter.LogLevelType.OnlyExceptions, false);
          paymentMethod = (TransactionResult.PaymentMethodType)(-1);
        }
        try
        {
          if (!TransactionProtocolPointImpl.transactionUsageMapper.TryGetValue(endResults.TransactionUsage, out transactionUsage))
            transactionUsage = (TransactionResult.TransactionUsageType)(-1);
        }
        catch (KeyNotFoundException ex)
        {
          LogWriter.Instance.WriteToLog("TransactionUsageType " + endResults.TransactionUsage + " tyyppiä ei löydy pollerista!", LogWriter.LogLevelType.OnlyExceptions, false);
          transactionUsage = (TransactionResult.TransactionUsageType)(-1);
        }
        LogWriter.Instance.WriteToLog("HandleTransactionEnd, result = new", LogWriter.LogLevelType.MediumSaving, true);
        results = new TransactionResult()
        {
          PrintPayeeReceipt = printPayeeReceipt
        };
        // A missing receipt text becomes an empty string, and later steps depend on that, since
        // IndexOf below would throw on null.
        results.PayersReceipt = endResults.PayersReceiptText != null ? endResults.PayersReceiptText : string.Empty;
        // The payee receipt is attached only when the mapped type is YesSigning or higher in enum
        // order, so both No and an unmapped value leave it empty.
        results.PayeesReceipt = endResults.PayeesReceiptText != null && printPayeeReceipt >= TransactionResult.PrintPayeeReceiptType.YesSigning ? endResults.PayeesReceiptText : string.Empty;
        // A result with no time stamp from the terminal gets the local time at which this line
        // runs.
        results.TimeStamp = !endResults.TimeStamp.HasValue ? new DateTime?(DateTime.Now) : endResults.TimeStamp;
        results.TransactionId = endResults.TransactionID.ToString();
        results.TransactionReference = endResults.FilingCode != null ? endResults.FilingCode : string.Empty;
        results.SettlementId = endResults.SettlementID != null ? endResults.SettlementID : string.Empty;
        results.PaymentMethod = paymentMethod;
        results.TerminalSerialNumber = endResults.ReaderSerialNumber != null ? endResults.ReaderSerialNumber : string.Empty;
        results.TransactionUsage = transactionUsage;
        results.ConfirmationId = endResults.TerminalVerificationResult != null ? endResults.TerminalVerificationResult : string.Empty;
        // TerminalId and TerminalSerialNumber both come from the reader serial number.
        results.TerminalId = endResults.ReaderSerialNumber != null ? endResults.ReaderSerialNumber : string.Empty;
        results.MerchantId = this.merchantIdNumber != null ? this.merchantIdNumber : string.Empty;
        results.ChargedAmount = (int) endResults.Amount;
        results.PosId = this.CashRegisterNumber.ToString();
        LogWriter.Instance.WriteToLog("HandleTransactionEnd, startIndex", LogWriter.LogLevelType.MediumSaving, true);
        // The card name is the text after "Kortti:" up to the end of that line. IndexOf returns -1
        // when the label is missing, so index is 6, and the test index >= 7 rejects it.
        index = results.PayersReceipt.IndexOf("Kortti:") + 7;
        // Example: for a receipt starting "Kortti: ABC\n", IndexOf gives 0 and index is 7. The
        // newline is at 11, so Substring(7, 4) is " ABC", which trims to "ABC". With no newline
        // after the label, lineEnd is -1 and the card name is empty.
        if (index >= 7)
          lineEnd = results.PayersReceipt.IndexOf("\n", index);
        if (index >= 7 && lineEnd > index)
          results.CardName = results.PayersReceipt.Substring(index, lineEnd - index).Trim();
        else
          results.CardName = "";
      }
      LogWriter.Instance.WriteToLog("HandleTransactionEnd, args = new", LogWriter.LogLevelType.MediumSaving, true);
      // The error, cancel flag and user state pass straight through. When EndResults was null,
      // Results stays null, so a failure reaches the till without any result data.
      TransactionCompletedEventArgs args = new TransactionCompletedEventArgs(e.Error, e.Cancelled, e.UserState);
      args.Results = results;
      args.TransactionErrorCode = transactionError;
      args.CashRegisterNumber = this.CashRegisterNumber.ToString();
      LogWriter.Instance.WriteToLog("HandleTransactionEnd, transactionCompleted", LogWriter.LogLevelType.MediumSaving, true);
      // With no subscriber, the event is not raised and the result goes nowhere.
      if (this.TransactionCompleted != null)
      {
        LogWriter.Instance.WriteToLog("HandleTransactionEnd, transactionCompleted != null", LogWriter.LogLevelType.MediumSaving, true);
        this.TransactionCompleted(this, args);
      }
    }

    /// <summary>
    /// The dialog's Closing handler hides it, so later views can show it again.
    /// </summary>
    private void CloseCashregisterWindow()
    {
      LogWriter.Instance.WriteToLog("CloseCashregisterWindow", LogWriter.LogLevelType.MediumSaving, false);
      messageBox.Close();
    }

    /// <summary>
    /// The close is queued before the branches below queue any view. Because the Dispatcher runs
    /// equal-priority items in order, the old view is hidden first, and a prompt or error view then
    /// shows the dialog again with new content.
    /// </summary>
    private void PointTransactionCompleted(object sender, PointTransactionCompletedEventArgs e)
    {
      LogWriter.Instance.WriteToLog("PointTransactionCompleted", LogWriter.LogLevelType.MediumSaving, true);
      try
      {
        Application.Current.Dispatcher.BeginInvoke(new Action<Window>((window) => window.Close()), this.messageBox);

        TransactionStatusMessage endStatus = e.EndStatus;
        // Suspension is checked before decline or interruption, so a suspended status is always
        // routed to a prompt. Only a status with none of the three flags, or no status at all,
        // goes to HandleTransactionEnd.
        if (endStatus != null && endStatus.IsSuspended)
          this.HandleSuspendedMessage(endStatus);
        else if (endStatus != null && (endStatus.IsAuthorisationDeclined || endStatus.IsInterrupted))
          this.HandleTransactionErrorMessage(endStatus);
        else
          this.HandleTransactionEnd(e);
      }
      catch (Exception ex)
      {
        LogWriter.Instance.WriteToLog("ERROR: Virhe tapahtuman lopetuksessa! Exception: " + ex.ToString() + ", InnerException: " + ex.GetBaseException().ToString(), LogWriter.LogLevelType.OnlyExceptions, true);
        Telemetry.Instance.TrackException(ex, null, null);
        Telemetry.Instance.Flush();
      }
    }
  }
}
