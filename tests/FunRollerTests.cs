/*
 * Plays the FunRoller scene after reaching it from Dash and checks coins, winnings, bets, the
 * internet alert and exit against the local server, the diamond and ball animation through values
 * read from screen lines, and, with FakeServer, how bets are rewritten and which addresses are
 * tried. Bet sends again while the server reports betting locked, since a round may be drawing.
 * Toast reads the first toast logged after a mark, which is the log's length before a step, so
 * each check sees only its own step's messages. FakeServer records every request path and body and
 * answers with the status that Code gives for the request count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

public class FunRollerTests : GameTest
{
    public FunRollerTests(ServerFixture server) : base(server) { }

    /// <summary>
    /// A single straight bet on 17; AMOUNT is replaced with the stake before sending.
    /// </summary>
    const string Bet17 = "{\"bets\":[{\"betType\":\"NUMBER\",\"betValue\":\"17\",\"amount\":AMOUNT}]}";

    void ToRoller()
    {
        Do("click funRollerButton", "click playButton");
        Until(() => EngineHost.Scene == "FunRoller", 5, "FunRoller");
        // The coins text stops being empty once the balance has arrived.
        Until(() => !Screen.Contains("coinsText \"\""), 5, "the coins");
    }

    /// <summary>
    /// The log only grows, so its current length marks where a step's own messages begin.
    /// </summary>
    int Mark() => Logged.Length;
    string Toast(int mark)
    {
        Until(() => Logged.IndexOf("Toast: ", mark, StringComparison.Ordinal) >= 0, 5, "a toast");
        // Takes the text after the 7-character "Toast: " up to the end of its line, e.g. "Toast:
        // Insufficient coins" gives "Insufficient coins".
        return Logged.Substring(Logged.IndexOf("Toast: ", mark, StringComparison.Ordinal) + 7).Split('\n')[0].Trim();
    }

    /// <summary>Sends the bet from the bet field, again while the round draws; returns the toast.</summary>
    string Bet(string json)
    {
        var clock = Stopwatch.StartNew();
        for (;;)
        {
            int mark = Mark();
            Do("type betField " + json, "click betButton");
            string toast = Toast(mark);
            // Returns any answer other than a lock, or the lock message itself once more than 8
            // seconds have passed; otherwise it waits 0.2 s and sends again.
            if (!toast.StartsWith("Betting is locked") || clock.Elapsed.TotalSeconds > 8) return toast;
            Game.Run(0.2);
        }
    }

    /// <summary>
    /// Parses the first capture group of the pattern in the named line with the invariant culture,
    /// so the decimal separator is a dot.
    /// </summary>
    float Number(string name, string pattern) => float.Parse(Regex.Match(Line(name), pattern).Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
    float Offset() => Number("diamond", @"_PixelOffsetTexels=([\d.]+)");
    float Angle() => Number("ball", @"rotation \(0, ([\d.]+), 0\)");
    /// <summary>
    /// Degrees turned over the given time, kept within 0 to 360 across a wrap: from 350 to 10 gives
    /// (10 - 350 + 360) % 360 = 20.
    /// </summary>
    float Turned(double seconds) { float a = Angle(); Game.Run(seconds); return (Angle() - a + 360) % 360; }

    [Fact]
    public void WinningsAreClaimedABetTakesItsCoinsAndARefusedBetShowsTheServerMessageAndExitReturnsToTheDashboard()
    {
        Register();
        ToRoller();
        // One coin on each number 0 to 36: the stake of 37 takes 1000 to 963, and the single
        // winning number brings 36 pending coins.
        string all = string.Join(",", Enumerable.Range(0, 37).Select(n => "{\"betType\":\"NUMBER\",\"betValue\":\"" + n + "\",\"amount\":1}"));
        Assert.Equal("Bets placed successfully", Bet("{\"bets\":[" + all + "]}"));
        UntilShown("coinsText \"963\"");
        Assert.Contains("takeButton [button, disabled]", Screen);
        string token = GS.instance.loginData.token;
        // Polls the server directly until the draw has credited the 36 pending coins.
        Until(() => LocalHttp.Send(Server.Url + "api/ro/users/winning-balance", HttpMethod.Get, token).Contains("\"pendingWinningCoins\":36"), 10, "the draw");

        Do("click balanceButton");
        UntilShown("winningCoinsText \"36\"");
        int mark = Mark();
        Do("click takeButton");
        Assert.Equal("Claimed 36 coins", Toast(mark));
        // 963 + 36 = 999 once the winnings are claimed.
        UntilShown("coinsText \"999\"");
        Assert.Contains("winningCoinsText \"0\"", Screen);
        Assert.Contains("takeButton [button, disabled]", Screen);

        // Offline the bet raises the internet alert; once reconnected, the hidden alert lets the bet through.
        mark = Mark();
        Do("net off", "type betField " + Bet17.Replace("AMOUNT", "10"), "click betButton");
        Assert.Equal("No internet connection.", Toast(mark));
        Game.Run(1);
        Assert.NotNull(Line("reconnectButton"));
        Do("net on", "click reconnectButton");
        Game.Run(0.5);
        Assert.Equal("Bets placed successfully", Bet(Bet17.Replace("AMOUNT", "10")));
        // 999 - 10 = 989.
        UntilShown("coinsText \"989\"");
        // A stake beyond the balance is refused with the server's message, and the coins stay at
        // 989.
        Assert.Equal("Insufficient coins", Bet(Bet17.Replace("AMOUNT", "100000")));
        Game.Run(0.5);
        Assert.Contains("coinsText \"989\"", Screen);

        Do("click exitButton");
        UntilShown("yesButton [button]");
        Do("click yesButton");
        Until(() => EngineHost.Scene == "Dash", 5, "Dash");
    }

    [Fact]
    public void TheDiamondAndTheBallSpinAndStop()
    {
        Register();
        ToRoller();
        Assert.Equal(0, Offset());
        var clock = Stopwatch.StartNew();
        Do("click spinButton");
        Game.Run(0.3);
        float offset = Offset();
        Assert.True(Turned(0.3) > 20);
        Assert.True(Offset() > offset && offset > 0);

        // The ball fades to its next texture after 2.5 s.
        Until(() => Regex.IsMatch(Line("ball"), @"^ball material \w+ \{[^}]*_Color=RGBA\(1, 1, 1, 0\.\d+\)\} material \w+ \{[^}]*_MainTex=ballTexture1"), 4, "the crossfade");
        // The crossfade must begin within a window around that time that leaves slack for polling,
        // and must end with one material holding ballTexture1 at full alpha.
        Assert.InRange(clock.Elapsed.TotalSeconds, 2.4, 3.5);
        Until(() => Regex.IsMatch(Line("ball"), @"^ball material \w+ \{[^}]*_MainTex=ballTexture1[^}]*_Color=RGBA\(1, 1, 1, 1\)\}"), 1, "the next texture");

        Do("click stopButton");
        clock.Restart();
        // Stop resets the diamond offset at once while the ball only slows down: a later 0.3 s
        // window turns less than the first but still more than zero.
        Assert.Equal(0, Offset());
        float first = Turned(0.3);
        Assert.True(first > 20);
        Game.Run(0.5);
        float later = Turned(0.3);
        Assert.True(later < first && later > 0);
        // Exact equality holds once the angle no longer changes, since (a - a + 360) % 360 is
        // exactly 0.
        Until(() => Turned(0.1) == 0, 2, "the ball to stop");
        Assert.InRange(clock.Elapsed.TotalSeconds, 1.2, 2.5);
        Assert.Equal(0, Offset());
    }

    /// <summary>
    /// Answers on a free local port with a JSON message naming the status, e.g. {"message":"Refused
    /// 404"}, which the game shows as its toast.
    /// </summary>
    sealed class FakeServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url = "http://127.0.0.1:" + LocalHttp.FreePort() + "/";
        public readonly List<(string path, string body)> Requests = new List<(string, string)>();
        /// <summary>
        /// Maps the 1-based request count to a status; by default every request gets 404.
        /// </summary>
        public Func<int, int> Code = n => 404;

        public FakeServer()
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(async () =>
            {
                for (;;)
                {
                    HttpListenerContext c;
                    // Closing the listener in Dispose makes GetContextAsync throw, which ends the
                    // loop.
                    try { c = await listener.GetContextAsync(); } catch { return; }
                    int code;
                    lock (Requests)
                    {
                        Requests.Add((c.Request.Url.AbsolutePath, new StreamReader(c.Request.InputStream).ReadToEnd()));
                        // Code runs inside the lock with the count that includes this request, so
                        // a test can swap Code and clear the list under the same lock.
                        code = Code(Requests.Count);
                    }
                    c.Response.StatusCode = code;
                    c.Response.OutputStream.Write(Encoding.UTF8.GetBytes("{\"message\":\"Refused " + code + "\"}"));
                    c.Response.Close();
                }
            });
        }

        /// <summary>
        /// Copies the paths under the lock because the listener task keeps adding to the list.
        /// </summary>
        public string[] Paths() { lock (Requests) return Requests.Select(r => r.path).ToArray(); }
        public void Dispose() => listener.Close();
    }

    [Fact]
    public void BetsAreNormalisedAndEachAddressIsTriedOnlyAfterA404()
    {
        Register();
        ToRoller();
        using var fake = new FakeServer();
        GS.instance.URL = fake.Url;
        int mark = Mark();
        Do("type betField {\"bets\":[{\"betType\":\" number \",\"betValue\":\"17\",\"amount\":12.6},{\"betType\":\"split\",\"betValues\":[\"1\"],\"amount\":2.5},"
            + "{\"betType\":\"Corner\",\"betValues\":[\"1\",\"2\",\"4\",\"5\"],\"amount\":-5},{\"betType\":\"odd\",\"betValues\":[\"x\"],\"amount\":1},{\"betValue\":\"5\",\"amount\":9}]}",
            "click betButton");
        Assert.Equal("Refused 404", Toast(mark));
        // Each 404 moves on to the next address in this order; after the fifth the last message
        // becomes the toast.
        Assert.Equal(new[] { "/api/ro/bets", "/api/roulette/bet", "/roulette/bet", "/api/bet", "/bet" }, fake.Paths());
        // Every attempt carries the same body: gameType RO added, types trimmed and upper-cased,
        // betValues sent as betValue, amounts made whole with negatives at 0 (12.6 gives 13, 2.5
        // gives 2, -5 gives 0), ODD's one-item list sent as the plain "x" while SPLIT keeps its
        // list, and the bet without a type dropped.
        Assert.All(fake.Requests, r => Assert.Equal("{\"gameType\":\"RO\",\"bets\":[{\"betType\":\"NUMBER\",\"betValue\":\"17\",\"amount\":13},"
            + "{\"betType\":\"SPLIT\",\"betValue\":[\"1\"],\"amount\":2},{\"betType\":\"CORNER\",\"betValue\":[\"1\",\"2\",\"4\",\"5\"],\"amount\":0},"
            + "{\"betType\":\"ODD\",\"betValue\":\"x\",\"amount\":1}]}", r.body));

        // From here the first request gets 404 and every later one 400.
        lock (fake.Requests) { fake.Requests.Clear(); fake.Code = n => n == 1 ? 404 : 400; }
        mark = Mark();
        Do("type betField " + Bet17.Replace("AMOUNT", "10"), "click betButton");
        Assert.Equal("Refused 400", Toast(mark));
        Game.Run(0.3);
        // A status other than 404 ends the search, so only two addresses are tried.
        Assert.Equal(new[] { "/api/ro/bets", "/api/roulette/bet" }, fake.Paths());

        lock (fake.Requests) fake.Requests.Clear();
        mark = Mark();
        Do("type betField {\"bets\":[{\"betValue\":\"5\",\"amount\":9},{\"betType\":\" \",\"betValue\":\"5\",\"amount\":9}]}", "click betButton");
        // When no bet has a usable type, the game refuses it itself and sends nothing.
        Assert.Equal("Invalid bet payload.", Toast(mark));
        Game.Run(0.3);
        Assert.Empty(fake.Paths());
    }
}
