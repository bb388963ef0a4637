/*
 * Carries optional advanced-flag, ordering and custom-drawer settings; each field stays null until
 * assigned.
 */
using System;
using BepInEx.Configuration;

namespace OutwardCinecam
{
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdvanced;
        public int? Order;
        public Action<ConfigEntryBase> CustomDrawer;
    }
}
