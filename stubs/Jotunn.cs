// Stand-in for Jotunn, the modding library: its plugin, the localization that hands a mod's texts to
// the game's Localization, the event raised when settings come from the server, and the attributes
// that mark a setting as the server admin's.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Utils;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly { get; set; }
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        public void AddTranslation(ref string language, Dictionary<string, string> localization)
        {
            Localization.instance.AddWords(language, localization);
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public CustomLocalization GetLocalization() => new CustomLocalization();
    }

    public static class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // A setting's value as the server sends it, then the event that tells of the synchronization.
        public static void ReceiveFromServer(ConfigEntryBase entry, string value)
        {
            entry.SetSerializedValue(value);
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs());
        }
    }
}

namespace Jotunn.Utils
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }
}
