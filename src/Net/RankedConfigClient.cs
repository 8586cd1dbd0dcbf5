/*
 * Fetches ranked-mode settings from the mod's web API through one shared HttpClient with an
 * eight-second timeout. Three endpoints return name lists that become case-insensitive sets. The
 * config endpoint's response feeds both the whitelist-entry and title-text accessors through a
 * single shared request. Each public method logs a warning and returns null when the request or
 * JSON parsing fails, so callers must treat null as unknown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Celeste.Mod;

namespace Celeste.Mod.CelesteRanked.Net;

public static class RankedConfigClient {
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Holds the latest config request. It is reused only while it is still running, so a call made
    /// after it completes starts a fresh GET; no result is cached.
    /// </summary>
    private static Task<PublicConfig?>? _configFetch;

    // ------------------------------------------------------------------ //
    //  Internal deserialization records (match actual API shapes)         //
    // ------------------------------------------------------------------ //
    private record StringListEnvelope([property: JsonPropertyName("data")] List<string>? Data);
    /// <summary>
    /// The API wraps every payload in a "data" field. If the field is absent or null, Data is null,
    /// which the callers turn into a null result.
    /// </summary>
    private record ConfigEnvelope([property: JsonPropertyName("data")] PublicConfig? Data);

    public record ModWhiteListEntry(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("minVersion")] string MinVersion,
        [property: JsonPropertyName("required")] bool Required
    );

    private record PublicConfig(
        [property: JsonPropertyName("titleTextThing")] TitleTextThingConfig TitleTextThing,
        [property: JsonPropertyName("modWhitelist")] List<ModWhiteListEntry>? ModWhitelist
    );

    public record TitleTextThingConfig(
        [property: JsonPropertyName("enabled")] bool Enabled,
        [property: JsonPropertyName("text")] string Text
    );

    private record ApprovedSkinEnvelope([property: JsonPropertyName("data")] List<ApprovedSkin>? Data);
    private record ApprovedSkin([property: JsonPropertyName("name")] string Name);

    // ------------------------------------------------------------------ //
    //  Core fetch (shared while in flight)                                //
    // ------------------------------------------------------------------ //
    private static Task<PublicConfig?> FetchConfigASync() {
        // Callers that overlap share the running task, so two accessors called together cause one
        // HTTP request instead of two.
        if (_configFetch is { IsCompleted: false } t)
            return t;
        // Runs when no request exists or the previous one has finished, whether it succeeded or
        // failed, so a failed fetch is retried on the next call.
        return _configFetch = LoadConfigAsync();
    }

    private static async Task<PublicConfig?> LoadConfigAsync() {
        try {
            string json = await Http.GetStringAsync(
                CelesteRankedModule.ApiBaseUrl + "/config").ConfigureAwait(false);
            ConfigEnvelope? envelope = JsonSerializer.Deserialize<ConfigEnvelope>(json);
            return envelope?.Data;
        } catch (Exception ex) {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Config] Failed to fetch configries: {ex.Message}");
            return null;
        }
    }

    // ------------------------------------------------------------------ //
    //  Public accessors                                                   //
    // ------------------------------------------------------------------ //

    public static async Task<HashSet<string>?> FetchModWhitelistNamesAsync() {
        try {
            string json = await Http.GetStringAsync(
                CelesteRankedModule.ApiBaseUrl + "/mod-whitelist").ConfigureAwait(false);
            StringListEnvelope? envelope = JsonSerializer.Deserialize<StringListEnvelope>(json);
            // A null result means the list could not be read. An empty "data" array still produces
            // an empty set, which callers can tell apart from a failure.
            if (envelope?.Data == null) return null;
            // OrdinalIgnoreCase makes "SkinMod" and "skinmod" the same entry, so lookups ignore
            // case and names differing only by case collapse into one.
            return new HashSet<string>(envelope.Data, StringComparer.OrdinalIgnoreCase);
        } catch (Exception ex) {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Config] Failed to fetch mod whitelist: {ex.Message}");
            return null;
        }
    }

    public static async Task<List<ModWhiteListEntry>?> FetchModWhiteListEntriesAsync() {
        // Uses the shared config request, so this call and FetchTitleTextThingAsync made together
        // share one download.
        var config = await FetchConfigASync().ConfigureAwait(false);
        return config?.ModWhitelist;
    }

    public static async Task<TitleTextThingConfig?> FetchTitleTextThingAsync() {
        var config = await FetchConfigASync().ConfigureAwait(false);
        return config?.TitleTextThing;
    }

    public static async Task<HashSet<string>?> FetchHelperModNamesAsync() {
        try {
            string json = await Http.GetStringAsync(
                CelesteRankedModule.ApiBaseUrl + "/mods/helpers").ConfigureAwait(false);
            StringListEnvelope? envelope = JsonSerializer.Deserialize<StringListEnvelope>(json);
            if (envelope?.Data == null) return null;
            return new HashSet<string>(envelope.Data, StringComparer.OrdinalIgnoreCase);
        } catch (Exception ex) {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Config] Failed to fetch helper mods: {ex.Message}");
            return null;
        }
    }

    public static async Task<HashSet<string>?> FetchApprovedSkinNamesAsync() {
        try {
            string json = await Http.GetStringAsync(
                CelesteRankedModule.ApiBaseUrl + "/mods/approved-skins").ConfigureAwait(false);
            ApprovedSkinEnvelope? envelope = JsonSerializer.Deserialize<ApprovedSkinEnvelope>(json);
            if (envelope?.Data == null) return null;
            HashSet<string> set = new(StringComparer.OrdinalIgnoreCase);
            // The skins endpoint returns objects rather than plain strings, so only each object's
            // name is kept, under the same case-insensitive rule as the other sets.
            foreach (ApprovedSkin skin in envelope.Data)
                set.Add(skin.Name);
            return set;
        } catch (Exception ex) {
            Logger.Log(LogLevel.Warn, "CelesteRanked", $"[Config] Failed to fetch approved skins: {ex.Message}");
            return null;
        }
    }
}
