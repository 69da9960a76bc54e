/*
 * Tests each service operation over a SOAP channel against the running service, and seed or check
 * its PostgreSQL rows directly through Npgsql. All tests share the static data source and channel,
 * and rows stay behind between tests, so every name, title or keyword a test searches for carries
 * Unique() text. The Insert-based helpers create rows and return their ids. Each test first gets a
 * session from LogOn, because every other operation answers an unknown session with an empty
 * string or false. Parse, Ids, Keywords and Segment then read the XML answers.
 */
using System.Diagnostics;
using System.ServiceModel;
using System.Xml.Linq;
using Npgsql;
using WelviLor;
using Xunit;

// Each job of the service, called over SOAP as its clients call it, on rows that the tests put into its
// database. run.sh test brings up the database, the SQL Server stand-in and the service first.
public class ServiceTests
{
    /// <summary>
    /// Every helper and test builds its commands from this one data source, so they all see the
    /// same database as the service.
    /// </summary>
    static readonly NpgsqlDataSource Database =
        NpgsqlDataSource.Create("Host=127.0.0.1;Port=55432;Username=postgres;Database=welvilor");
    /// <summary>
    /// One channel serves every test. BasicHttpBinding sends plain SOAP over HTTP, and each call
    /// blocks until the service answers.
    /// </summary>
    static readonly IFennoniaPublicService Service = new ChannelFactory<IFennoniaPublicService>(
        new BasicHttpBinding(), new EndpointAddress("http://localhost:8733/FennoniaPublicService")).CreateChannel();

    // A text that no other test or run uses, so that each test sees its own rows only.
    static string Unique() => Guid.NewGuid().ToString("N")[..20];

    /// <summary>
    /// Appends " RETURNING id", so sql must be one INSERT into a table with an integer id column.
    /// The values fill $1, $2 and so on in the order given. For example, NewKeyword(s, null,
    /// "Wind") binds s, DBNull.Value and "Wind".
    /// </summary>
    static int Insert(string sql, params object[] values)
    {
        using var command = Database.CreateCommand(sql + " RETURNING id");
        // A null value becomes DBNull.Value, which ADO.NET uses to mean SQL NULL, so a keyword can
        // be stored without a user.
        foreach (var value in values) command.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
        // ExecuteScalar returns the first column of the first row, which is the new id. An INSERT
        // with RETURNING always yields that row.
        return (int)command.ExecuteScalar()!;
    }

    /// <summary>
    /// The password is stored as given, and the tests then log on with that same text.
    /// </summary>
    static int NewUser(string name, string password) =>
        Insert("INSERT INTO users (name, password) VALUES ($1, $2)", name, password);

    // A new user, logged on.
    static (int Id, Guid Session) LogOnNewUser()
    {
        // The name is "user" plus 20 hex characters, so it matches no other run's user.
        var name = "user" + Unique();
        // Tuple elements are evaluated left to right, so the user row exists before LogOn looks
        // for it.
        return (NewUser(name, "secret"), Service.LogOn(name, "secret"));
    }

    /// <summary>
    /// Only the title and the URL built from it vary; the other columns are fixed.
    /// </summary>
    static int NewClip(string title) => Insert(
        "INSERT INTO clips (title, author, total_time, onair_date, url) VALUES ($1, $2, $3, $4, $5)",
        title, "Ann Author", 1800, new DateTime(2009, 5, 4, 19, 30, 0), "http://clips/" + title);

    /// <summary>
    /// Every segment spans seconds 0 to 60, and its description and thumb come from its title.
    /// </summary>
    static int NewSegment(int clipId, string title) => Insert(
        "INSERT INTO segments (clip_id, title, description, start_second, end_second, thumb_url) VALUES ($1, $2, $3, $4, $5, $6)",
        clipId, title, "About " + title, 0, 60, "http://thumbs/" + title);

    /// <summary>
    /// A null userId gives a keyword with no owner. Clip answers list such keywords on the segment,
    /// but no user's QueryKeywords does.
    /// </summary>
    static int NewKeyword(int segmentId, int? userId, string keyword) =>
        Insert("INSERT INTO keywords (segment_id, user_id, keyword) VALUES ($1, $2, $3)", segmentId, userId, keyword);

    /// <summary>
    /// The relation runs from segment1 to segment2, and the tests show that GetRelations reads it
    /// from the segment1 side only.
    /// </summary>
    static int NewRelation(int segment1Id, int segment2Id, short relation) =>
        Insert("INSERT INTO relations (segment1_id, segment2_id, relation) VALUES ($1, $2, $3)", segment1Id, segment2Id, relation);

    /// <summary>
    /// An unknown-session answer is "", which XDocument.Parse rejects, so tests compare those
    /// answers as strings instead of parsing them.
    /// </summary>
    static XElement Parse(string xml) => XDocument.Parse(xml).Root!;

    /// <summary>
    /// Descendants searches at any depth, so segments nested in clips are found. They come in
    /// document order, which the tests compare exactly. An element without an id child throws.
    /// </summary>
    static int[] Ids(XElement response, string element) =>
        response.Descendants(element).Select(e => (int)e.Element("id")!).ToArray();

    // The keyword texts of a segment, or of a QueryKeywords response.
    static string[] Keywords(XElement parent) =>
        parent.Elements("keywords").Elements("keyword").Select(k => (string)k.Element("keyword")!).ToArray();

    /// <summary>
    /// Single throws unless exactly one segment carries the id, so a segment listed twice fails the
    /// test.
    /// </summary>
    static XElement Segment(XElement response, int segmentId) =>
        response.Descendants("segment").Single(s => (int)s.Element("id")! == segmentId);

    [Fact]
    public void LogOnGivesASessionForTheRightPasswordOnly()
    {
        var name = "user" + Unique();
        NewUser(name, "secret");

        // A wrong password gives Guid.Empty rather than a fault.
        Assert.Equal(Guid.Empty, Service.LogOn(name, "wrong"));
        var session = Service.LogOn(name, "secret");
        Assert.NotEqual(Guid.Empty, session);
        // Status 0 shows that the session works even for a user with no keywords.
        Assert.Equal("0", (string)Parse(Service.QueryKeywords(session)).Element("status")!);
    }

    [Fact]
    public void LogOffEndsTheSessionOnce()
    {
        var (_, session) = LogOnNewUser();
        var clip = NewClip("Clip" + Unique());

        Assert.True(Service.LogOff(session));
        // An ended session is answered like one that never existed.
        Assert.Equal("", Service.Clip(session, clip));
        Assert.False(Service.LogOff(session));
    }

    [Fact]
    public void AnUnknownSessionGetsNothing()
    {
        // The rows exist, so each empty or false answer below comes from the session check. The
        // keyword has a real owner.
        var (userId, _) = LogOnNewUser();
        var clip = NewClip("Clip" + Unique());
        var segment = NewSegment(clip, "Weather");
        var keyword = NewKeyword(segment, userId, "Rain");
        // A fresh Guid that LogOn never returned.
        var session = Guid.NewGuid();

        Assert.Equal("", Service.Clip(session, clip));
        Assert.Equal("", Service.ClipBySegmentId(session, segment));
        Assert.Equal("", Service.QuerySegmentByKeyword(session, "Rain"));
        Assert.Equal("", Service.QueryKeywords(session));
        Assert.False(Service.AddKeywordToSegment(session, segment, "Storm"));
        Assert.False(Service.DeleteKeyword(session, keyword));
        Assert.Equal("", Service.QueryBookmarks(session));
        Assert.False(Service.AddBookmark(session, segment));
        Assert.False(Service.DeleteBookmark(session, segment));
        Assert.Equal("", Service.GetRelations(session, segment));
        Assert.Equal("", Service.RelatedSegments(session, segment));
        Assert.False(Service.SaveMap(session, "<map/>"));
        Assert.Equal("", Service.LoadMap(session));
        Assert.False(Service.LogOff(session));
    }

    [Fact]
    public void ClipGivesItsSegmentsAndKeywordsOrStatusOneWhenUnknown()
    {
        var (_, session) = LogOnNewUser();
        var title = "Clip" + Unique();
        var clip = NewClip(title);
        var weather = NewSegment(clip, "Weather");
        var sport = NewSegment(clip, "Sport");
        // A keyword with no owner still appears under its segment.
        NewKeyword(weather, null, "Rainfall");

        var response = Parse(Service.Clip(session, clip));
        Assert.Equal("0", (string)response.Element("status")!);
        Assert.Equal(title, (string)response.Element("clip")!.Element("title")!);
        // Weather was inserted first and comes first in the answer.
        Assert.Equal(new[] { weather, sport }, Ids(response, "segment"));
        Assert.Equal(new[] { "Rainfall" }, Keywords(Segment(response, weather)));

        var unknown = Parse(Service.Clip(session, -1));
        // An unknown clip gets status 1 and no clip element, not the empty string an unknown
        // session gets.
        Assert.Equal("1", (string)unknown.Element("status")!);
        Assert.Null(unknown.Element("clip"));
    }

    [Fact]
    public void ClipBySegmentIdGivesTheSegmentsClip()
    {
        var (_, session) = LogOnNewUser();
        var clip = NewClip("Clip" + Unique());
        NewSegment(clip, "Weather");
        var sport = NewSegment(clip, "Sport");

        // The whole XML text must match what Clip gives for the parent clip.
        Assert.Equal(Service.Clip(session, clip), Service.ClipBySegmentId(session, sport));
    }

    [Fact]
    public void QuerySegmentByKeywordFindsPartsOfKeywordsInExactCase()
    {
        var (_, session) = LogOnNewUser();
        var token = Unique();
        var clip = NewClip("Clip" + token);
        var weather = NewSegment(clip, "Weather");
        NewSegment(clip, "Sport");
        // The token makes this keyword the only one containing the search text.
        NewKeyword(weather, null, "Rainfall" + token);
        // Storm does not match, but it is listed because a found segment brings all of its
        // keywords.
        NewKeyword(weather, null, "Storm");

        // The search text is a middle part of the keyword, so the match is on any substring.
        var response = Parse(Service.QuerySegmentByKeyword(session, "ainfall" + token));
        Assert.Equal(new[] { clip }, Ids(response, "clip"));
        // Sport has no keyword and is left out.
        Assert.Equal(new[] { weather }, Ids(response, "segment"));
        Assert.Equal(new[] { "Rainfall" + token, "Storm" }, Keywords(Segment(response, weather)));

        // The same text in upper case finds nothing, so matching keeps case.
        Assert.Empty(Parse(Service.QuerySegmentByKeyword(session, "AINFALL" + token)).Descendants("segment"));
    }

    [Fact]
    public void QuerySegmentByKeywordTakesAtMost64Characters()
    {
        var (_, session) = LogOnNewUser();
        // 20 unique characters plus 44 k's make exactly 64 characters.
        var keyword = (Unique() + new string('k', 64))[..64];
        var segment = NewSegment(NewClip("Clip" + Unique()), "Weather");
        NewKeyword(segment, null, keyword);

        Assert.Equal(new[] { segment }, Ids(Parse(Service.QuerySegmentByKeyword(session, keyword)), "segment"));
        // These 65 characters begin with the stored keyword, yet nothing is found, so the query is
        // not cut down to 64.
        var tooLong = Parse(Service.QuerySegmentByKeyword(session, keyword + "x"));
        Assert.Equal("0", (string)tooLong.Element("status")!);
        Assert.Empty(tooLong.Element("segments")!.Elements());
    }

    [Fact]
    public void QueryKeywordsGivesTheUsersKeywordsWithTheirIds()
    {
        var (userId, session) = LogOnNewUser();
        // This user exists only to own Snow; their session is not used.
        var (otherUserId, _) = LogOnNewUser();
        var segment = NewSegment(NewClip("Clip" + Unique()), "Weather");
        var rain = NewKeyword(segment, userId, "Rain");
        NewKeyword(segment, otherUserId, "Snow");
        NewKeyword(segment, null, "Wind");

        // Only Rain is listed: Snow belongs to another user and Wind to none.
        var keyword = Assert.Single(Parse(Service.QueryKeywords(session)).Element("keywords")!.Elements("keyword"));
        Assert.Equal(rain, (int)keyword.Element("id")!);
        Assert.Equal("Rain", (string)keyword.Element("keyword")!);
    }

    [Fact]
    public void AddKeywordToSegmentTagsTheSegmentOnce()
    {
        var (_, session) = LogOnNewUser();
        var clip = NewClip("Clip" + Unique());
        var segment = NewSegment(clip, "Weather");

        Assert.True(Service.AddKeywordToSegment(session, segment, "Storm"));
        // Adding the same keyword again still answers true.
        Assert.True(Service.AddKeywordToSegment(session, segment, "Storm"));
        // One Storm is listed, so the repeated add stored no second row.
        Assert.Equal(new[] { "Storm" }, Keywords(Segment(Parse(Service.Clip(session, clip)), segment)));
    }

    [Fact]
    public void DeleteKeywordDeletesOnlyTheUsersOwnKeyword()
    {
        var (userId, session) = LogOnNewUser();
        var (otherUserId, otherSession) = LogOnNewUser();
        var segment = NewSegment(NewClip("Clip" + Unique()), "Weather");
        var own = NewKeyword(segment, userId, "Rain");
        var others = NewKeyword(segment, otherUserId, "Snow");

        Assert.True(Service.DeleteKeyword(session, own));
        Assert.Empty(Keywords(Parse(Service.QueryKeywords(session))));

        // Another user's keyword gives false and stays, as the next check shows.
        Assert.False(Service.DeleteKeyword(session, others));
        Assert.Equal(new[] { "Snow" }, Keywords(Parse(Service.QueryKeywords(otherSession))));
    }

    [Fact]
    public void QueryBookmarksGivesEachBookmarkedSegmentInItsClip()
    {
        var (userId, session) = LogOnNewUser();
        var clip = NewClip("Clip" + Unique());
        NewSegment(clip, "Weather");
        var sport = NewSegment(clip, "Sport");
        NewKeyword(sport, null, "Football");
        // The bookmark row is written straight to the table, so this test does not depend on
        // AddBookmark.
        Insert("INSERT INTO bookmarks (segment_id, user_id) VALUES ($1, $2)", sport, userId);

        var response = Parse(Service.QueryBookmarks(session));
        // The clip is listed with only its bookmarked segment; Weather does not appear.
        Assert.Equal(new[] { clip }, Ids(response, "clip"));
        Assert.Equal(new[] { sport }, Ids(response, "segment"));
        Assert.Equal(new[] { "Football" }, Keywords(Segment(response, sport)));
    }

    [Fact]
    public void AddBookmarkListsTheBookmark()
    {
        var (_, session) = LogOnNewUser();
        var segment = NewSegment(NewClip("Clip" + Unique()), "Weather");

        Assert.True(Service.AddBookmark(session, segment));
        Assert.Equal(new[] { segment }, Ids(Parse(Service.QueryBookmarks(session)), "segment"));
    }

    [Fact]
    public void DeleteBookmarkRemovesTheBookmark()
    {
        var (_, session) = LogOnNewUser();
        var segment = NewSegment(NewClip("Clip" + Unique()), "Weather");
        // The result is not checked here; AddBookmark has its own test.
        Service.AddBookmark(session, segment);

        Assert.True(Service.DeleteBookmark(session, segment));
        Assert.Empty(Parse(Service.QueryBookmarks(session)).Descendants("segment"));
    }

    [Fact]
    public void GetRelationsGivesTheRelationsStoredFromTheSegmentOnly()
    {
        var (_, session) = LogOnNewUser();
        var clip = NewClip("Clip" + Unique());
        var weather = NewSegment(clip, "Weather");
        var sport = NewSegment(clip, "Sport");
        NewRelation(weather, sport, 200);

        var relation = Assert.Single(Parse(Service.GetRelations(session, weather)).Descendants("segment_relation"));
        // The children come in the order segment1, segment2, relation, each as text.
        Assert.Equal(new[] { weather.ToString(), sport.ToString(), "200" }, relation.Elements().Select(e => e.Value));
        // Sport is only segment2 of the row, so it gets no relations.
        Assert.Empty(Parse(Service.GetRelations(session, sport)).Descendants("segment_relation"));
    }

    [Fact]
    public void RelatedSegmentsGivesTheSegmentsOnEitherSide()
    {
        var (_, session) = LogOnNewUser();
        var clip = NewClip("Clip" + Unique());
        var otherClip = NewClip("Clip" + Unique());
        var weather = NewSegment(clip, "Weather");
        var sport = NewSegment(clip, "Sport");
        var news = NewSegment(otherClip, "News");
        NewKeyword(news, null, "Election");
        NewRelation(weather, sport, 1);
        // Weather is segment1 in one row and segment2 in the other.
        NewRelation(news, weather, 2);

        var response = Parse(Service.RelatedSegments(session, weather));
        // Each related segment comes inside its own clip, with clips and segments in insertion
        // order.
        Assert.Equal(new[] { clip, otherClip }, Ids(response, "clip"));
        Assert.Equal(new[] { sport, news }, Ids(response, "segment"));
        Assert.Equal(new[] { "Election" }, Keywords(Segment(response, news)));
        // Sport reaches weather through the row where sport is segment2.
        Assert.Equal(new[] { weather }, Ids(Parse(Service.RelatedSegments(session, sport)), "segment"));
    }

    [Fact]
    public void SaveMapStoresTheMap()
    {
        var (userId, session) = LogOnNewUser();

        Assert.True(Service.SaveMap(session, "<map zoom=\"2\"/>"));
        using var command = Database.CreateCommand("SELECT map FROM maps WHERE user_id = $1");
        command.Parameters.Add(new NpgsqlParameter { Value = userId });
        // The new user has only this one map row, so the query needs no ordering.
        Assert.Equal("<map zoom=\"2\"/>", command.ExecuteScalar());
    }

    [Fact]
    public void LoadMapGivesTheMapSavedLast()
    {
        var (userId, session) = LogOnNewUser();
        // The newer insert_date is inserted first, so LoadMap must choose by date, not by row
        // order.
        foreach (var (map, day) in new[] { ("<map zoom=\"3\"/>", 2), ("<map zoom=\"1\"/>", 1) })
            Insert("INSERT INTO maps (user_id, map, insert_date) VALUES ($1, $2, $3)", userId, map, new DateTime(2020, 1, day));

        Assert.Equal("<map zoom=\"3\"/>", Service.LoadMap(session));
    }

    [Fact]
    public void AFailureIsLoggedWithTheMethodThatLoggedIt()
    {
        var (_, session) = LogOnNewUser();
        // WELVILOR_LOG gives the service's log file, and its folder also holds WelviLor.exe and
        // its config.
        var log = Environment.GetEnvironmentVariable("WELVILOR_LOG")!;
        // Reading starts at the old length, so only lines written by this test are searched.
        var before = File.Exists(log) ? new FileInfo(log).Length : 0;

        // -1 matches no clip, and the failure is logged even though the caller gets status 1.
        Service.Clip(session, -1);

        using var reader = new StreamReader(log);
        reader.BaseStream.Position = before;
        Assert.Contains("WelviLor.ClipOperations.ClipManipulator.GetClip: ", reader.ReadToEnd());

        // A log path that the service is denied to write, here a folder: the failure goes to the console and
        // the answer is the same. A copy of the service on port 8734 is started with that path.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var bin = Path.GetDirectoryName(log)!;
        var exe = Path.Combine(folder, "WelviLor.exe");
        File.Copy(Path.Combine(bin, "WelviLor.exe"), exe);
        // The copy listens on the other port and logs to the folder. This only works if the config
        // quotes the log value exactly as "WelviLor.log".
        File.WriteAllText(exe + ".config", File.ReadAllText(Path.Combine(bin, "WelviLor.exe.config"))
            .Replace("localhost:8733", "localhost:8734").Replace("\"WelviLor.log\"", "\"" + folder + "\""));
        // Standard output is redirected so the test can read the line Program prints.
        using var copy = Process.Start(new ProcessStartInfo("mono", exe) { RedirectStandardOutput = true })!;
        try
        {
            var deniedLogService = new ChannelFactory<IFennoniaPublicService>(new BasicHttpBinding(),
                new EndpointAddress("http://localhost:8734/FennoniaPublicService")).CreateChannel();
            // Program prints only after host.Open(), so once this line is read the copy accepts
            // calls.
            Assert.Equal("Listening at http://localhost:8734/FennoniaPublicService", copy.StandardOutput.ReadLine());
            var name = "user" + Unique();
            // Both copies share one database, so this user exists for the copy too.
            NewUser(name, "secret");

            var unknown = Parse(deniedLogService.Clip(deniedLogService.LogOn(name, "secret"), -1));
            Assert.Equal("1", (string)unknown.Element("status")!);
        }
        finally
        {
            // Program sleeps forever, so the copy has to be killed before its folder can be
            // deleted.
            copy.Kill();
            Directory.Delete(folder, true);
        }
    }
}
