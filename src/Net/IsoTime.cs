/*
 * Parses timestamps culture-invariantly, assuming UTC when no offset is given; null or unparseable
 * input yields null.
 */
using System;
using System.Globalization;

namespace Celeste.Mod.CelesteRanked.Net;

public static class IsoTime {
  public static DateTimeOffset? Parse(string? iso) {
    return iso is not null && DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset t) ? t : null;
  }
}
