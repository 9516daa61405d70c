/*
 * Immutable records for on-demand titles, their episodes and extra detail, with most fields
 * defaulting to empty strings.
 */
using System.Collections.Generic;

namespace ObdaRix.Core;

public record Vod(
    string Id, string Name, string Poster, string CategoryId,
    string Url = "", string Rating = "", string Year = "", string Plot = "",
    long Added = 0L);

public record Episode(
    string Id, string Title, int Season, int Number, string Url,
    string Poster = "", string Plot = "", string Duration = "");

/// <summary>
/// Seasons maps season number to episodes, kept in ascending key order, and stays null when none
/// are given.
/// </summary>
public record VodInfo(
    string Plot = "", string Cast = "", string Director = "", string Genre = "",
    string ReleaseDate = "", string Duration = "", string Rating = "",
    string Backdrop = "", string Trailer = "",
    SortedDictionary<int, List<Episode>>? Seasons = null);
