namespace Maestro.CashRegister.PointProtocol.ViewModels
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Windows.Input;
    using Maestro.CashRegister.PointProtocol.ViewControls.Resources;

    /// <summary>
    /// Classe que representa AuthorizationModel.
    /// </summary>
    public sealed class AuthorizationModel : INotifyPropertyChanged, INotifyDataErrorInfo, IDataErrorInfo
    {
        private const Int32 AuthorizationCodeMinLenght = 4;
        private const Int32 AuthorizationCodeMaxLenght = 6;
        private Localization localizationHelper = new Localization(Resource.TranslationsBaseKey);

        private ICommand cancelCommand;
        private ICommand continueCommand;
        private String phoneNumber;
        private String authorizationCode;
        private ErrorList errors;

        /// <summary>
        /// Construtor da classe AuthorizationModel.
        /// </summary>
        public AuthorizationModel()
        {
            // The list must exist before the property setters below run, because the
            // AuthorizationCode setter adds or removes errors on it. Its ErrorsChanged callback is
            // pointed at RaiseErrorsChanged so list changes reach the binding.
            this.errors = new ErrorList()
                {
                    ErrorsChanged = RaiseErrorsChanged,
                };

            // Starting with String.Empty puts AuthorizationCode in error from the start, since an
            // empty code fails the length check.
            this.PhoneNumber = String.Empty;
            this.AuthorizationCode = String.Empty;
        }

        /// <summary>
        /// Evento para notificar a mudança no valor das propriedades.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Evento disparado quando há alteração na lista de erros.
        /// </summary>
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// Propriedade para representar o comando de Cancelar.
        /// </summary>
        public ICommand CancelCommand
        {
            get { return this.cancelCommand; }
            set
            {
                this.cancelCommand = value;
                this.NotifyPropertyChanged("CancelCommand");
            }
        }

        /// <summary>
        /// Propriedade para representar o comando de Continuar.
        /// </summary>
        public ICommand ContinueCommand
        {
            get { return this.continueCommand; }
            set
            {
                this.continueCommand = value;
                this.NotifyPropertyChanged("ContinueCommand");
            }
        }

        /// <summary>
        /// Propriedade para representar o número de telefone que será utilizado para enviar o código de autorização.
        /// </summary>
        public String PhoneNumber
        {
            get { return this.phoneNumber; }
            set
            {
                this.phoneNumber = value;
                this.NotifyPropertyChanged("PhoneNumber");
            }
        }

        /// <summary>
        /// Propriedade para representar o código de autorização que foi enviado para um número de telefone.
        /// </summary>
        public String AuthorizationCode
        {
            get { return this.authorizationCode; }
            set
            {
                // Accepts 4 to 6 characters. For example, "1234" and "123456" pass, while "123"
                // and "1234567" fail. Whitespace-only text such as "    " fails even at length 4.
                if (!String.IsNullOrWhiteSpace(value) && (value.Length >= AuthorizationCodeMinLenght && value.Length <= AuthorizationCodeMaxLenght))
                {
                    // The error is removed before the equality check, so assigning a valid value
                    // that is already stored still clears the error.
                    this.errors.RemoveError("AuthorizationCode", localizationHelper.Translate("AuthorizationCodeInvalidValue"));
                    if (value != AuthorizationCode)
                    {
                        this.authorizationCode = value;
                        this.NotifyPropertyChanged("AuthorizationCode");
                    }
                }
                else
                {
                    // The invalid value is stored anyway, so the field keeps what was typed and
                    // the indexer, which reads the field, reports the message for it.
                    this.authorizationCode = value;
                    this.errors.AddError("AuthorizationCode", localizationHelper.Translate("AuthorizationCodeInvalidValue"));
                }
            }
        }

        /// <summary>
        /// Get que indica se a lista de erros da authorizationModel tem erros.
        /// </summary>
        public Boolean HasErrors
        {
            get { return this.errors.Count > 0; }
        }

        /// <summary>
        /// Método que recupera os erros com base na propriedade de um model.
        /// </summary>
        /// <param name="propertyName">Nome da propriedade</param>
        /// <returns>Retorna a lista de erros de uma propriedade.</returns>
        public System.Collections.IEnumerable GetErrors(String propertyName)
        {
            IEnumerable lstErrors = null;
            // A blank or unknown property name returns null, which the binding reads as no errors.
            if (String.IsNullOrWhiteSpace(propertyName) == false && errors.ContainsKey(propertyName))
            {
                lstErrors = errors[propertyName];
            }

            return lstErrors;
        }

        /// <summary>
        /// Este método dispara o evento PropertyChanged, notificando ao Binding a mudança no valor de uma propriedade.
        /// </summary>
        /// <param name="propertyName">Nome da propriedade que foi alterada.</param>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Este método dispara o evento ErrorsChanged e ativa o PropertyChanged de HasErrors, para notificar o Binding a mudança no valor de uma propriedade.
        /// </summary>
        /// <param name="propertyName">Nome da propriedade que foi alterada.</param>
        private void RaiseErrorsChanged(String propertyName)
        {
            if (ErrorsChanged != null)
            {
                ErrorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
            }

            // HasErrors is computed from the list, so it is announced here whenever the list
            // changes.
            NotifyPropertyChanged("HasErrors");
        }

        /// <summary>
        /// Propriedade que retorna a mensagem de erro do objeto; sempre nula.
        /// </summary>
        public string Error
        {
            // Per-property messages come only from the indexer and GetErrors.
            get { return null; }
        }

        /// <summary>
        /// Prorpriedade indexadora que retorna o a mensagem de errod para uma determinada propriedade.
        /// </summary>
        /// <param name="columnName">Nome da propriedade (Coluna no grid).</param>
        /// <returns>Retorna a mensagem de erro de uma propriedade.</returns>
        public string this[string columnName]
        {
            get 
            {
                String strErro = null;

                // Same 4 to 6 character rule as the AuthorizationCode setter. Keep both in step if
                // the limits change. Only AuthorizationCode is validated; other properties have no
                // error.
                if (columnName != "AuthorizationCode" || !String.IsNullOrWhiteSpace(this.authorizationCode) && (this.authorizationCode.Length >= AuthorizationCodeMinLenght && this.authorizationCode.Length <= AuthorizationCodeMaxLenght))
                {
                    strErro = null;
                }
                else
                {
                    strErro = localizationHelper.Translate("AuthorizationCodeInvalidValue");
                }

                return strErro;
            }
        }
    }
}
