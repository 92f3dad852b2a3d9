/*
 * Keeps validation messages grouped by property name, with no duplicates in any property's list.
 * Adding and removing keep the dictionary and the callback in step, and a property loses its key
 * when its last message goes.
 */
namespace Maestro.CashRegister.PointProtocol.ViewModels
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Validation messages per property name. ErrorsChanged is called with the property name
    /// whenever a message is added or removed.
    /// </summary>
    internal sealed class ErrorList : Dictionary<String, List<String>>
    {
        internal Action<String> ErrorsChanged { get; set; }

        internal void AddError(String propertyName, String message)
        {
            if (!this.ContainsKey(propertyName))
            {
                this[propertyName] = new List<String>();
            }

            // A message that is already listed is ignored and raises no callback, so repeated
            // validation of one fault notifies once.
            if (!this[propertyName].Contains(message))
            {
                this[propertyName].Add(message);
                this.ErrorsChanged?.Invoke(propertyName);
            }
        }

        internal void RemoveError(String propertyName, String message)
        {
            List<String> messages;
            if (this.TryGetValue(propertyName, out messages) && messages.Remove(message))
            {
                // Dropping the emptied key means ContainsKey reports only properties that still
                // have messages.
                if (messages.Count == 0)
                {
                    this.Remove(propertyName);
                }

                this.ErrorsChanged?.Invoke(propertyName);
            }
        }
    }
}
