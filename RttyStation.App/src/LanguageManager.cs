using System.Windows;
using RttyStation.Core.Localization;

namespace RttyStation.App
{
    /// <summary>Applica la lingua: imposta la lingua corrente e copia ogni testo nelle risorse
    /// dell'applicazione con la chiave preceduta da "L_".</summary>
    public static class LanguageManager
    {
        /// <summary>
        /// Current is set first because T reads it. Keys are overwritten in place, so dynamic
        /// references to "L_" resources update live.
        /// </summary>
        public static void Apply(string language)
        {
            Strings.Current = language;
            ResourceDictionary resources = Application.Current.Resources;
            foreach (string key in Strings.Keys)
            {
                resources["L_" + key] = Strings.T(key);
            }
        }
    }
}
