// Stand-in for Jotunn.Extensions (library): binding settings with their sections numbered in binding order.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        private static readonly ConditionalWeakTable<ConfigFile, List<string>> sections = new ConditionalWeakTable<ConfigFile, List<string>>();

        // The section is stored as "N - Section", N counting the sections of this file in the order they are first bound.
        public static ConfigEntry<T> BindConfigInOrder<T>(this ConfigFile config, string section, string name, T value, string description,
            bool synced = true, AcceptableValueBase acceptableValues = null)
        {
            List<string> order = sections.GetOrCreateValue(config);
            if (!order.Contains(section))
            {
                order.Add(section);
            }
            return config.Bind($"{order.IndexOf(section) + 1} - {section}", name, value, new ConfigDescription(description, acceptableValues));
        }
    }
}
