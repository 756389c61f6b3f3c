/*
 * Declares one read-only property that exposes a list of setting strings.
 */
using System.Collections.Generic;

namespace CryptoProvider.CryptoAPI
{
    interface IAdvancedSettingsObserver
    {
        IList<string> AdvancedSettingsSettings { get; }
    }
}
