/*
 * Tests of the catalogue over the demo playlists: live categories and search, switching playlists,
 * PIN-locked categories, catch-up, movie and series details. They also cover the M3U parser and
 * the Xtream client beneath them. Playlist 2 is the plain list, and T.Select chooses a playlist by
 * index before each page is built.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using ObdaRix.Core;
using ObdaRix.Views;
using Xunit;

namespace ObdaRix.Tests;

public class ProviderTests : UiTest
{
    /// <summary>
    /// Every guide title the tests accept; guide entries are checked only against this set.
    /// </summary>
    private static readonly string[] Titles = ["Wiadomości", "Pogoda", "Magazyn", "Film dokumentalny", "Sport na żywo", "Koncert"];

    [AvaloniaTheory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public async Task Live_lists_categories_hides_adult_searches_and_shows_epg(int playlist)
    {
        await T.Select(playlist);
        var w = await T.Window();
        var page = new LivePage();
        w.Push(page);
        var lists = T.All<ListBox>(page);
        await T.Until(() => lists[1].ItemCount > 0);
        var cats = ((List<Category>)lists[0].ItemsSource!).Select(c => c.Name).ToList();
        Assert.Equal(["Wszystkie", "Ulubione", "Ostatnio oglądane", "Informacje", "Sport", "XXX Dorośli"], cats);
        // Wszystkie counts all eight channels, but the list shows six because the locked adult
        // group's two are left out.
        Assert.Equal(8, ((List<Category>)lists[0].ItemsSource!)[0].Count);
        // The adult group is locked, so Wszystkie leaves its two channels out.
        Assert.Equal(6, lists[1].ItemCount);
        // The search is case-insensitive: sport matches Sport 1, Sport 2 and Moto Sport, in list
        // order.
        T.All<TextBox>(page).Single().Text = "sport";
        await T.Until(() => lists[1].ItemCount == 3);
        Assert.Equal(["Sport 1", "Sport 2", "Moto Sport"], lists[1].Items.Cast<Channel>().Select(c => c.Name));
        await T.Until(() => T.Texts(page).Any(t => Titles.Contains(t)));
        // The first channel's logo must load through ImageCache at size 84.
        Assert.NotNull(await ImageCache.Get(Repo.Live[0].Logo, 84));
    }

    [AvaloniaFact]
    public async Task Switching_playlist_drops_the_previous_lists_and_guide()
    {
        var list = await T.Select(2);
        // The plain list is still loading when another playlist is picked.
        var loading = Repo.LoadLive();
        // Selecting playlist 0 while the plain list loads must keep that older load from taking
        // over: the next LoadLive returns Xtream URLs.
        Repo.Select(Repo.Device!.Playlists[0]);
        await loading;
        Assert.Contains("/live/demo/demo123/", (await Repo.LoadLive())[0].Url);

        Repo.Select(list);
        await Repo.LoadLive();
        // A caller that gave up leaves this playlist's guide download behind.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Repo.Epg(Repo.Live[0], new CancellationToken(true)));
        // A copy with a new id and a guide URL that does not exist must give an empty guide, not
        // the previous playlist's one.
        Repo.Select(list with { Id = "9", EpgUrl = Config.PanelUrl + "/none.xml" });
        await Repo.LoadLive();
        Assert.Empty(await Repo.Epg(Repo.Live[0]));
    }

    [AvaloniaFact]
    public async Task Locked_category_opens_only_with_the_pin()
    {
        await T.Select(0);
        await Repo.LoadLive();
        var sport = Repo.LiveCats.First(c => c.Name == "Sport");
        // ToggleLock returns the new state, so calling it again after an unlock leaves Sport
        // locked; finally toggles it back.
        if (!Repo.ToggleLock(Section.Live, sport.Id)) Repo.ToggleLock(Section.Live, sport.Id);
        try
        {
            var w = await T.Window();
            var page = new LivePage();
            w.Push(page);
            var lists = T.All<ListBox>(page);
            await T.Until(() => lists[1].ItemCount > 0);
            // With Sport locked as well, Wszystkie drops from eight to three channels: two adult
            // and three sport channels are left out.
            Assert.Equal(3, lists[1].ItemCount);
            lists[0].SelectedItem = sport;
            T.Key(lists[0], Key.Enter);
            // A wrong PIN leaves the category closed, and the stored PIN then opens it.
            await T.Answer("Podaj PIN rodzicielski", "1111");
            Assert.DoesNotContain(lists[1].Items.Cast<Channel>(), c => c.Name == "Sport 1");
            T.Key(lists[0], Key.Enter);
            await T.Answer("Podaj PIN rodzicielski", Prefs.Pin);
            await T.Until(() => lists[1].Items.Cast<Channel>().Any(c => c.Name == "Sport 1"));
        }
        finally { Repo.ToggleLock(Section.Live, sport.Id); }
    }

    [AvaloniaFact]
    public async Task Catchup_lists_days_newest_first_and_plays_timeshift()
    {
        await T.Select(0);
        await Repo.LoadLive();
        // Catch-up is opened only for a channel flagged with Archive.
        var ch = Repo.Live.First(c => c.Archive);
        var w = await T.Window();
        var page = new CatchupPage(ch);
        w.Push(page);
        var lists = T.All<ListBox>(page);
        await T.Until(() => lists[0].ItemCount > 0);
        // Four days are listed, newest first: Dzisiaj, then Wczoraj.
        Assert.Equal(4, lists[0].ItemCount);
        Assert.Equal("Dzisiaj", T.Texts((ListBoxItem)lists[0].Items[0]!)[0]);
        Assert.Equal("Wczoraj", T.Texts((ListBoxItem)lists[0].Items[1]!)[0]);
        lists[0].SelectedIndex = 1;
        lists[1].SelectedIndex = 0;
        T.Key(lists[1], Key.Enter);
        Assert.IsType<PlayerPage>(w.Current);
        // Yesterday's first programme starts at midnight, so the URL carries length 30, the date
        // with 00-00, and the channel id.
        Assert.Contains($"/timeshift/demo/demo123/30/{DateTime.Today.AddDays(-1):yyyy-MM-dd}:00-00/{ch.Id}.ts", Player.CurrentUrl);
    }

    [AvaloniaFact]
    public async Task Movies_show_categories_posters_and_detail()
    {
        await T.Select(0);
        var w = await T.Window();
        var page = new VodPage(false);
        w.Push(page);
        var cats = T.All<ListBox>(page)[0];
        await T.Until(() => cats.ItemCount > 0);
        // Movie categories add entries beyond the live ones before the provider's Akcja and
        // Komedia.
        Assert.Equal(["Wszystkie", "Ulubione", "Ostatnio oglądane", "Kontynuuj oglądanie", "Najnowsze", "Akcja", "Komedia"],
            ((List<Category>)cats.ItemsSource!).Select(c => c.Name));
        var v = Repo.Vods.Single(x => x.Name == "Ostatnia Misja");
        // Rating and year are kept as strings.
        Assert.Equal(("6.85", "2019"), (v.Rating, v.Year));
        Assert.EndsWith("/movie/demo/demo123/202.mkv", v.Url);
        Assert.NotNull(await ImageCache.Get(v.Poster, 240));
        var detail = new DetailPage(v, false);
        w.Push(detail);
        await T.Until(() => T.Texts(detail).Contains("Reżyseria: Ewa Sokół\nObsada: Marek Wilk"));
        Assert.Contains("Emerytowany agent wraca do służby na jedno zadanie.", T.Texts(detail));
        // The detail line joins year, genre, runtime as hh:mm:ss and rating with bullets.
        Assert.Contains("2019  •  Akcja  •  01:55:00  •  ★ 6.85", T.Texts(detail));
        Assert.NotNull(T.Find(detail, "Zwiastun"));
    }

    [AvaloniaTheory]
    [InlineData(0)]
    [InlineData(2)]
    public async Task Series_detail_shows_seasons_and_episodes(int playlist)
    {
        await T.Select(playlist);
        await Repo.LoadSeries();
        var s = Repo.SeriesList.Single(x => x.Name == "Szpital Miejski");
        var w = await T.Window();
        var page = new DetailPage(s, true);
        w.Push(page);
        await T.Until(() => T.Find(page, "Sezon 2") != null);
        Assert.NotNull(T.Find(page, "Sezon 1"));
        Assert.NotNull(T.Find(page, "Odtwórz S1 O1"));
        var eps = T.All<ListBox>(page).Single();
        // Season 1 shows three episodes; choosing Sezon 2 shows episodes 1 and 2, read from each
        // item's Tag.
        Assert.Equal(3, eps.ItemCount);
        T.Click(page, "Sezon 2");
        Assert.Equal([1, 2], eps.Items.Cast<ListBoxItem>().Select(i => ((Episode)i.Tag!).Number));
    }

    [AvaloniaFact]
    public void M3u_reads_attributes_kinds_and_episode_numbers()
    {
        // The sample has a comma inside a name, a VLC option line between entries, and movie and
        // series URLs told apart by path.
        var m3u = """
            #EXTM3U x-tvg-url="http://e/guide.xml"
            #EXTINF:-1 tvg-id="a.pl" tvg-name="A" tvg-logo="http://l/a.png" group-title="News" catchup="default",A, the first
            http://s/a.ts
            #EXTVLCOPT:http-user-agent=x
            #EXTINF:-1 group-title="Sport",B
            http://s/b.m3u8
            #EXTINF:-1 group-title="News",C
            http://s/c.ts
            #EXTINF:-1 group-title="Filmy",Film
            http://s/movie/u/p/7.mp4
            #EXTINF:-1 group-title="Seriale",Show S02E03
            http://s/series/u/p/9.mp4
            #EXTINF:-1 group-title="Seriale",Show S01E01
            http://s/series/u/p/8.mp4
            #EXTINF:-1 group-title="Seriale",Other
            http://s/series/u/p/10.mp4
            """;
        var r = M3uParser.Parse(new MemoryStream(Encoding.UTF8.GetBytes(m3u)));
        Assert.Equal("http://e/guide.xml", r.EpgUrl);
        // The name is everything after the first comma that follows the attributes, so A, the
        // first stays whole; channels are numbered from 1 in file order.
        Assert.Equal(["A, the first", "B", "C"], r.Live.Select(c => c.Name));
        Assert.Equal([1, 2, 3], r.Live.Select(c => c.Num));
        // The catchup attribute sets Archive for A only.
        Assert.Equal(("a.pl", "http://l/a.png", true, false), (r.Live[0].EpgId, r.Live[0].Logo, r.Live[0].Archive, r.Live[1].Archive));
        // LiveOrder keeps first-seen group order, so News appears once, before Sport.
        Assert.Equal(["News", "Sport"], r.LiveOrder);
        Assert.Equal("Film", r.Vod.Single().Name);
        // Series names lose the SxxEyy suffix and episodes keep file order; an entry without the
        // suffix counts as S1E1.
        Assert.Equal(["Show", "Other"], r.Series.Select(s => s.Name));
        Assert.Equal([(2, 3), (1, 1)], r.Episodes[r.Series[0].Id].Select(e => (e.Season, e.Number)));
        Assert.Equal((1, 1), (r.Episodes[r.Series[1].Id][0].Season, r.Episodes[r.Series[1].Id][0].Number));
        // url-tvg is read as the guide URL, as x-tvg-url is.
        var plus = M3uParser.Parse(new MemoryStream(Encoding.UTF8.GetBytes("#EXTM3U url-tvg=\"http://e/x.xml\"\n")));
        Assert.Equal("http://e/x.xml", plus.EpgUrl);
    }

    [AvaloniaFact]
    public async Task Xtream_client_rules()
    {
        var host = Config.PanelUrl;
        // FromM3uUrl takes base, user and password from a get.php URL, and returns null for a
        // plain path or a missing password.
        var x = XtreamClient.FromM3uUrl($"{host}/get.php?username=demo&password=demo123&type=m3u_plus")!;
        Assert.Equal((host, "demo", "demo123"), (x.Base, x.User, x.Pass));
        Assert.Null(XtreamClient.FromM3uUrl($"{host}/plain.m3u"));
        Assert.Null(XtreamClient.FromM3uUrl($"{host}/get.php?username=demo"));

        var epg = await x.Epg("101", default);
        Assert.All(epg, p => Assert.Contains(p.Title, Titles));
        Assert.Contains("na kanale Info 24", epg[0].Desc);
        // The first guide entry has archive and the last one does not.
        Assert.True(epg.First().HasArchive);
        Assert.False(epg.Last().HasArchive);

        // A programme from 20:15 to 21:00 gives length 45 and start 20-15 in the timeshift URL,
        // and the channel id 5 ends the path.
        var p = new Programme("T", "", new DateTime(2026, 3, 4, 20, 15, 0), new DateTime(2026, 3, 4, 21, 0, 0));
        Assert.Equal($"{host}/timeshift/demo/demo123/45/2026-03-04:20-15/5.ts", x.TimeshiftUrl(new Channel("5", 1, "", "", "", ""), p));

        Assert.Equal(DateTime.Today.AddDays(90), (await x.AccountInfo()).ExpDate);
        // A wrong password makes the server refuse, and LiveStreams throws with odrzucił in its
        // message.
        var bad = new XtreamClient(host, "demo", "wrong");
        Assert.Contains("odrzucił", (await Assert.ThrowsAsync<InvalidOperationException>(() => bad.LiveStreams())).Message);
    }
}
