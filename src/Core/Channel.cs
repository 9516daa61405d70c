namespace ObdaRix.Core;

public record Channel(
    string Id, int Num, string Name, string Logo, string Url, string CategoryId,
    string EpgId = "", bool Archive = false);

/// <summary>A plain class: lists select categories by reference, and Count is filled per view.</summary>
public class Category(string id, string name)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public int Count { get; set; }
}

public enum Section
{
    Live,
    Vod,
    Series
}

public record PlayItem(
    string Title, string Url, Section Section, Channel? Channel = null, Vod? Vod = null,
    Episode? Episode = null, string? ResumeKey = null, string Subtitle = "");
