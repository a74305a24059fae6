/*
 * Loads per-language string tables from embedded JSON resources once, in the static constructor,
 * and answers lookups for the current language. The language key comes from the resource name: the
 * text after the first '-' up to the next '.'. Lookups with an unknown language or key return an
 * empty string, never an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Resources;

public static class I18NHelper
{
    private static readonly Dictionary<string, Dictionary<string, string>> _bundle;

    static I18NHelper()
    {
        _bundle = new Dictionary<string, Dictionary<string, string>>();
        // Only manifest resources whose names contain "locale-" are treated as bundles, for
        // example "App.locale-da.json", which gives the key "da".
        var locales = Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(r => r.Contains("locale-"));
        foreach (var locale in locales)
        {
            var key = locale.Split("-")[1].Split(".")[0];
            // The first resource found for a language wins; later resources with the same key are
            // not read.
            if (!_bundle.ContainsKey(key))
            {
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(locale);

                if (stream == null)
                {
                    Log.Warn($"Unable to get manifest resource stream for resource '{locale}'. Skipping.");
                    continue;
                }

                using var reader = new StreamReader(stream);
                var json = reader.ReadToEnd();
                var localeBundle = Serializer.ToObject<Dictionary<string, string>>(json);
                if (localeBundle == null)
                {
                    Log.Warn($"Failed to deserialize locale bundle for '{key}' (resource '{locale}'). Skipping.");
                    continue;
                }

                _bundle.Add(key, localeBundle);
            }
        }

        // With no bundles loaded the type still initializes after logging, and every Localize call
        // returns an empty string.
        if (_bundle.Keys.Count == 0)
            Log.Fatal("Unable to load locale bundle files!");
    }

    /// <summary>
    /// Starts as "en" and changes only through SetLanguageFromLocale.
    /// </summary>
    public static string CurrentLanguage { get; private set; } = "en";

    public static void SetLanguageFromLocale(string locale)
    {
        // Locale string contains language and country code, for example, "da-DK".
        // I18N only cares about the language part.
        var parseDelimiterIndex = locale.IndexOf('-');

        string language;
        // A '-' at index 0 or no '-' keeps the whole string: "da-DK" gives "da", while "-DK" stays
        // "-DK" and then falls back.
        if (parseDelimiterIndex > 0)
            language = locale.Substring(0, parseDelimiterIndex);
        else
            language = locale;

        // Any language without a loaded bundle becomes "en", even if no "en" bundle was loaded.
        if (!_bundle.ContainsKey(language))
            language = "en";

        CurrentLanguage = language;
    }

    /// <summary>
    /// Misses at either level, language or key, give an empty string, so callers cannot tell a
    /// missing translation from an empty one.
    /// </summary>
    public static string Localize(string key)
    {
        if (_bundle.TryGetValue(CurrentLanguage, out var localeBundle))
        {
            if (localeBundle.TryGetValue(key, out var value))
                return value;
        }

        return "";
    }
}
