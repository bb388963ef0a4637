/*
 * Holds a From and To pair of BepInEx config definitions, each built from a section and key, plus
 * an optional string-to-string converter.
 */
using System;
using BepInEx.Configuration;

namespace OutwardCinecam
{
    internal sealed class ConfigRename
    {
        public readonly ConfigDefinition From;
        public readonly ConfigDefinition To;
        /// <summary>
        /// Null unless a convert function is passed to the constructor.
        /// </summary>
        public readonly Func<string, string> Convert;

        public ConfigRename(string fromSection, string fromKey, string toSection, string toKey, Func<string, string> convert = null)
        {
            From = new ConfigDefinition(fromSection, fromKey);
            To = new ConfigDefinition(toSection, toKey);
            Convert = convert;
        }
    }
}
