/*
 * Drives the FunTarget table end to end against the shared local server: each test registers a
 * fresh account through Enter, then waits on the game's console log and screen dump and compares
 * the UI with what the server reports. Mark records the log length so that Since and Result only
 * match output written afterwards, which lets a test wait for the next round's events without
 * matching earlier ones. Text pulls the quoted string from an object's screen line, and Open
 * checks that the line lists an enabled button. ServerCoins queries the profile endpoint directly,
 * so balances are checked on the server as well as on screen.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class FunTargetTests : GameTest
{
    public FunTargetTests(ServerFixture server) : base(server) { }

    /// <summary>
    /// The current log length; pass it to Since or Result to ignore everything logged before it.
    /// </summary>
    int Mark() => Logged.Length;
    /// <summary>
    /// Ordinal search starting at the mark, so text logged earlier never matches.
    /// </summary>
    bool Since(int mark, string text) => Logged.IndexOf(text, mark, StringComparison.Ordinal) >= 0;
    /// <summary>
    /// The greedy match takes everything between the first and last double quote on the line; a
    /// missing object or an unquoted line gives an empty string.
    /// </summary>
    string Text(string name) => Regex.Match(Line(name) ?? "", "\"(.*)\"").Groups[1].Value;
    void UntilText(string name, string text, double seconds = 10) => Until(() => Text(name) == text, seconds, name + " \"" + text + "\"");
    /// <summary>
    /// True only for a line tagged exactly "[button]"; a disabled button shows "[button, disabled]"
    /// and does not match, and a missing line gives false.
    /// </summary>
    bool Open(string name) => Line(name)?.Contains("[button]") == true;

    /// <summary>Registers, goes to the table (game 0, or "lt1-") and waits for the socket's welcome.</summary>
    string Enter(string table = "")
    {
        string email = Register();
        // Only "lt1-" picks LuckySpin1Button before play; any other value goes straight to the
        // default table.
        if (table == "lt1-") Do("click LuckySpin1Button");
        Do("click playButton");
        Until(() => EngineHost.Scene == "FunTarget", 10, "the FunTarget scene");
        UntilLogged("?? welcome");
        // A new account shows 1000, the starting balance the tests' arithmetic is built on.
        UntilText("scoreValueText", "1000");
        return email;
    }

    /// <summary>Waits for the next round's result after the mark (the server's roundResult).</summary>
    int Result(int mark, double seconds = 25)
    {
        Until(() => Since(mark, "Round Result: "), seconds, "a round result");
        // Reads the single digit after the first "Round Result: " past the mark, so a later round
        // in the same log is not read.
        return int.Parse(Regex.Match(Logged.Substring(mark), @"Round Result: (\d)").Groups[1].Value);
    }

    /// <summary>
    /// Extracts the coins field from the profile JSON with a regex, using the token the game itself
    /// logged in with, so it is the same account the UI plays.
    /// </summary>
    long ServerCoins() =>
        long.Parse(Regex.Match(LocalHttp.Send(Server.Url + "api/users/profile", HttpMethod.Get, GS.instance.loginData.token), "\"coins\":(\\d+)").Groups[1].Value);

    static string Slot(int number) => "slot" + number;

    [Fact]
    public void TableStartShowsCoinsTimerAndHistoryAndBettingFollowsThePhase()
    {
        Enter("lt1-");
        Assert.Equal("0", Text("winningCoinsText"));
        // With BET_SECONDS at 4, the timer shows between one and four seconds left.
        Until(() => Regex.IsMatch(Text("timerValueText"), "^00:0[1-4]$"), 15, "the timer");

        // Betting locks on the phase change and reopens on the next round, which shows the result first.
        Until(() => Line("slot1").Contains("[button, disabled]"), 15, "the locked phase");
        int mark, result;
        // Repeats until a round lands on a non-zero number and logs a wheel result, so the history
        // cell holds a visible number; each pass marks the log, waits for the result and then for
        // the next round's sound.
        do
        {
            mark = Mark();
            result = Result(mark);
            Until(() => Since(mark, "Sound: newRound"), 5, "the new round");
        } while (result == 0 || !Since(mark, "Wheel Result"));
        // Nothing was bet in that round, so the no-win sound must have played.
        Assert.Contains("Sound: roundOverWithoutWin", Logged.Substring(mark));
        // The newest history cell holds the round just finished.
        Assert.Equal(result.ToString(), Text("lastWinRound1"));
        Assert.True(Open("slot1") && Open("slot0"));

        // Open bets are placed at the autosubmit phase without Bet OK.
        mark = Mark();
        Do("click slot1");
        // The default stake is 1 and is taken off the shown score at once: 1000 becomes 999.
        Assert.Equal("999", Text("scoreValueText"));
        Until(() => Since(mark, "Bid placed successfully"), 10, "the autosubmitted bid");
        // The server reports the same balance, so the bid reached it.
        Assert.Equal(999, ServerCoins());
        // After autosubmission the slot stays locked for the rest of the round.
        Assert.Contains("slot1 [button, disabled]", Screen);

        // A manual disconnect stays disconnected.
        mark = Mark();
        FunTargetManager.instance.FunTargetSocketManager.Disconnect();
        // Runs 1.5 seconds of frames so any automatic reconnect would have time to show in the
        // log.
        Game.Run(1.5);
        Assert.True(Since(mark, "Disconnected from Socket.IO server: io client disconnect"));
        Assert.False(Since(mark, "Connected to Socket.IO server!"));
    }

    [Fact]
    public void ChipsAndTheSelectBetPanelSetTheStakeAndExitGoesToTheDashboard()
    {
        Enter();
        Do("click chip100");
        // The selected chip is scaled up, and chip1 loses its scale.
        Assert.Contains("chip100 [button] scale (1.2, 1.2, 1.2)", Screen);
        Assert.Equal("chip1 [button]", Line("chip1").Trim());
        // The chip choice is saved in PlayerPrefs under CurrentBetAmount.
        Assert.Equal(100, PlayerPrefs.GetInt("CurrentBetAmount"));

        Do("click selectBetPanelButton");
        Assert.Equal("100", Text("betLabel"));
        Do("click increaseButton");
        // The panel steps through its option list rather than adding a fixed amount: 100 goes up
        // to 500, and two steps down from 500 reach 50.
        Assert.Equal("500", Text("betLabel"));
        Do("click decreaseButton", "click decreaseButton");
        Assert.Equal("50", Text("betLabel"));
        Do("click selectBetButton(Clone) 6");
        Assert.Equal("1000", Text("betLabel"));
        var options = Screen.Split('\n').Where(l => l.Contains("selectBetButton(Clone)")).ToList();
        Assert.Equal(7, options.Count);
        Assert.Contains("sprite greenBtn", options[5]);
        Assert.Contains("sprite yellowBtn", options[0]);
        Do("click okButton");
        // OK closes the panel and saves 1000 as the stake.
        Assert.Null(Line("selectBetPanel"));
        Assert.Equal(1000, PlayerPrefs.GetInt("CurrentBetAmount"));

        // Exit through the popup; back at the table the chips show the stake chosen in the panel.
        Do("click exitButton");
        UntilShown("messageText \"Are you sure you want to exit the game?\"");
        // The popup text can appear before its yes button, so the button is awaited separately.
        Until(() => Line("yesButton") != null, 3, "the yes button");
        Do("click yesButton");
        Until(() => EngineHost.Scene == "Dash", 5, "Dash");
        // Short runs let each scene settle before the next command or screen check.
        Game.Run(0.2);
        Do("click playButton");
        Until(() => EngineHost.Scene == "FunTarget", 5, "the table");
        Game.Run(0.2);
        // The chip row restores its selection from the saved 1000 stake.
        Assert.Contains("chip1000 [button] scale (1.2, 1.2, 1.2)", Screen);
    }

    [Fact]
    public void ARoundOfBetsSpinsToTheServerNumberPaysTheWinAndOffersThePreviousBid()
    {
        Enter();
        int mark = Mark();
        // Waits for a fresh betting window so that all the bids below fit into one round.
        Until(() => Since(mark, "Sound: newRound"), 20, "a new round");

        // Bidding: the local stake, keys, refusal, cancel.
        Do("click betOkButton");
        Assert.True(Since(mark, "Toast: Please select at least one bet!"));
        // Alpha3 and Keypad0 bet on slots 3 and 0 just like clicks; 4 coins are staked in all,
        // which leaves 996.
        Do("click slot1", "key Alpha3", "key Keypad0", "key Keypad0");
        Assert.Equal(("996", "1", "1", "2", "4"), (Text("scoreValueText"), Text("slot1Amount"), Text("slot3Amount"), Text("slot0Amount"), Text("totalBetAmountText")));
        // A 5000 stake exceeds the balance, so slot2 stays at 0 and a toast is shown.
        Do("click chip5000", "click slot2");
        Assert.True(Since(mark, "Toast: Insufficient Balance!"));
        Assert.Equal("0", Text("slot2Amount"));
        Do("click cancelBetButton");
        Assert.Equal(("1000", "0", "0", "0"), (Text("scoreValueText"), Text("slot1Amount"), Text("slot0Amount"), Text("totalBetAmountText")));

        // The bet on number n is n + 1 coins, so the winnings tell which number the server paid.
        Do("click chip1");
        // Slot n gets n + 1 one-coin clicks: 1 + 2 + … + 10 = 55 staked, which leaves 945.
        for (int n = 0; n <= 9; n++)
            for (int i = 0; i <= n; i++) Do("click " + Slot(n));
        Assert.Equal(("945", "55", "1", "10"), (Text("scoreValueText"), Text("totalBetAmountText"), Text("slot0Amount"), Text("slot9Amount")));
        Do("click betOkButton");
        Until(() => Since(mark, "Toast: Bid placed successfully!"), 3, "the placed bid");
        Assert.Equal(945, ServerCoins());

        // The wheel lands on the server's number, its slot blinks, the win sound plays.
        mark = Mark();
        int result = Result(mark);
        Assert.Contains("Wheel Result = " + result, Logged.Substring(mark));
        Assert.Contains("Sound: roundOverWithWin", Logged.Substring(mark));
        // Each number turns the rim by 36 degrees, so result 3 gives rotation (0, 0, 108); for 0
        // the line shows no rotation.
        Assert.Equal(result == 0 ? "wheelOuterRim" : $"wheelOuterRim rotation (0, 0, {result * 36})", Line("wheelOuterRim").Trim());
        var sprites = new StringBuilder();
        var clock = Stopwatch.StartNew();
        // Samples the winning slot's line for one second so that both blink sprites are caught.
        while (clock.Elapsed.TotalSeconds < 1) { sprites.Append(Line(Slot(result))); Game.Run(0.05); }
        Assert.Contains("sprite SelectedBetAmountSprite", sprites.ToString());
        Assert.Contains("sprite nonSelectedBetAmountSprite", sprites.ToString());

        // Winnings show and Space takes them; the next round clears the board and offers the previous bid.
        long won = 9 * (result + 1);
        UntilText("winningCoinsText", won.ToString(), 5);
        int take = Mark();
        Do("key Space");
        Assert.True(Since(take, "Sound: take"));
        // The claim is complete once the profile reload logs PROFILE SUCCESS.
        Until(() => Since(take, "PROFILE SUCCESS"), 5, "the claim");
        Assert.Equal(((945 + won).ToString(), "0"), (Text("scoreValueText"), Text("winningCoinsText")));
        Assert.Equal(945 + won, ServerCoins());

        // The mark still dates from before the result, so this matches the newRound sound that
        // follows it.
        Until(() => Since(mark, "Sound: newRound"), 5, "the next round");
        Assert.True(Enumerable.Range(0, 10).All(n => Text(Slot(n) + "Amount") == "0"));
        Assert.Equal("0", Text("totalBetAmountText"));
        Assert.Contains("sprite nonSelectedBetAmountSprite", Line(Slot((result + 1) % 10)));
        Assert.True(Open("previousBidButton"));
        Do("click previousBidButton");
        UntilText("totalBetAmountText", "55", 3);
        // Previous bid puts 1 to 10 back on slots 0 to 9 and takes another 55: 945 + won − 55 =
        // 890 + won.
        Assert.Equal(Enumerable.Range(1, 10).Select(a => a.ToString()), Enumerable.Range(0, 10).Select(n => Text(Slot(n) + "Amount")));
        Assert.Equal((890 + won).ToString(), Text("scoreValueText"));

        // A second restore in the round, as a reconnect asks for, places nothing again.
        FunTargetManager.instance.FunTargetSocketManager.GetUserLastBid();
        Game.Run(0.5);
        Assert.Equal(("55", (890 + won).ToString()), (Text("totalBetAmountText"), Text("scoreValueText")));
    }

    [Fact]
    public void ALoginOnAnotherDeviceCountsDownToTheLoginPage()
    {
        string email = Enter();
        // Logs the same account in with a different deviceId straight through the API, which
        // should start the in-game countdown.
        string json = "{\"email\":\"" + email + "\",\"password\":\"secret1\",\"deviceId\":\"other-device\"}";
        Assert.Contains("accessToken", LocalHttp.Send(Server.Url + "api/users/login", HttpMethod.Post, null, json));
        UntilShown("\"LOG OUT IN 5...\"", 5);
        // The clock starts at the 5 countdown, so the elapsed time covers the steps down to 1 and
        // the switch to the login page.
        var clock = Stopwatch.StartNew();
        UntilShown("\"LOG OUT IN 1...\"", 6);
        Until(() => EngineHost.Scene == "Dash" && Line("loginPage") != null, 4, "the login page");
        Assert.InRange(clock.Elapsed.TotalSeconds, 4.5, 6);
    }

    [Fact]
    public void F11SwitchesToFullScreenAndBackToTheStartupWindow()
    {
        Enter();
        int mark = Mark();
        Do("key F11");
        // The game logs its SetResolution calls, so the test checks both the requested mode and
        // the engine's fullScreen flag.
        Assert.True(Since(mark, "Screen.SetResolution 1920x1080 ExclusiveFullScreen"));
        Assert.True(UnityEngine.Screen.fullScreen);
        Do("key F11");
        Assert.True(Since(mark, "Screen.SetResolution 1280x720 Windowed"));
        Assert.False(UnityEngine.Screen.fullScreen);
    }

    [Fact]
    public void AWheelHiddenMidSpinSpinsAgainAndHistoryCoinsAndTimerFollowTheirRules()
    {
        Enter();
        // From the spin to the next round (5.5 s) no timer or history comes to overwrite the calls below.
        int mark = Mark();
        // The 5.5 s is SPIN_SECONDS 4.5 plus RESULT_SECONDS 1 from the fixture.
        Until(() => Since(mark, "Sound: customSpinSound"), 20, "the spin");

        // Hidden mid-spin, the wheel stops its sound and takes the next result.
        var wheel = UnityEngine.Object.FindAnyObjectByType<FunTargetWheelManager>();
        // Switching the wheel object off and on hides it mid-spin.
        wheel.gameObject.SetActive(false);
        wheel.gameObject.SetActive(true);
        Assert.False(SoundManager.instance.sfxSource.isPlaying);
        // A short duration and a fixed result let the new spin finish within the 2 s wait.
        wheel.wheelOuterRimSpinDuration = 0.1f;
        wheel.wheelResultVal = 3;
        wheel.Spin();
        Until(() => Since(mark, "Wheel Result = 3"), 2, "the next spin");
        var ui = FunTargetUIManager.instance;
        // Joins the non-empty history cells 1 to 10 with commas.
        string History() => string.Join(",", Enumerable.Range(1, 10).Select(i => Text("lastWinRound" + i)).Where(t => t != ""));
        // The expected "3,0,7" fixes the filtering: 12, -1 and the two leading zeros vanish, while
        // the zero between 3 and 12 stays; a list of only zeros clears the history.
        ui.UpdateLastWinRounds(new[] { 0, 0, 3, 0, 12, -1, 7 });
        Assert.Equal("3,0,7", History());
        ui.UpdateLastWinRounds(new[] { 0, 0 });
        Assert.Equal("", History());

        // Up to 9999 coins show as digits; larger values get one decimal and K, M or B, so 12345
        // shows as 12.3K.
        foreach (var (coins, shown) in new[] { (9999L, "9999"), (12345L, "12.3K"), (2500000L, "2.5M"), (1500000000L, "1.5B") })
        {
            ui.UpdateWinningCoins(coins);
            Assert.Equal(shown, Text("winningCoinsText"));
        }

        // Above 15 s the timer is calm, from 15 down to 11 it blinks the warning sprite, from 10
        // down the bet-over message shows, and at 0 the bottom message is gone.
        foreach (var (seconds, time, message, blinks) in new[]
        {
            (75, "01:15", "Your minimum bet is 1", false), (15, "00:15", "Your minimum bet is 1", true),
            (11, "00:11", "Your minimum bet is 1", true), (10, "00:10", "Bet Time is Over", false),
            (1, "00:01", "Bet Time is Over", false), (0, "00:00", null, false),
        })
        {
            ui.UpdateServerTimer(seconds);
            Assert.Equal(time, Text("timerValueText"));
            // For 0, the null expectation means the bottomMessageText line is absent from the
            // screen.
            Assert.Equal(message, message == null ? Line("bottomMessageText") : Text("bottomMessageText"));
            var sprites = new StringBuilder();
            // Eight frames of 0.05 s, 0.4 s in all, are enough to catch the warning sprite while
            // it blinks.
            for (int i = 0; i < 8; i++) { Game.Run(0.05); sprites.Append(Line("timerBackgroundImage")); }
            Assert.True(blinks == sprites.ToString().Contains("timerWarningSprite"), seconds + ": " + sprites);
        }
    }
}
