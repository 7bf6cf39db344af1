/*
 * Drives the Dash scene through typed commands and checks what the text screen, the log,
 * PlayerPrefs and the local server show: the update popup, registration checks, a saved login, the
 * timeout popup and its retry, the game picker, logout, account deletion, a login from another
 * device, an unknown token and a dropdown sample. Each test starts with StartToDash or Register,
 * then waits with Until or UntilShown, because replies and popups arrive over later frames. Send
 * talks to the server directly, outside the game, to set up or verify accounts. Restart resets the
 * engine and starts Dash again, and the tests expect the game's saved state, such as the login, to
 * carry over.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class DashTests : GameTest
{
    public DashTests(ServerFixture server) : base(server) { }

    /// <summary>
    /// Prefixes Server.Url and hands the call to LocalHttp.Send; token and json stay null when a
    /// call needs neither.
    /// </summary>
    string Send(HttpMethod method, string path, string token = null, string json = null) => LocalHttp.Send(Server.Url + path, method, token, json);
    /// <summary>
    /// Shown is true whenever Line returns a non-null screen line for the name.
    /// </summary>
    bool Shown(string name) => Line(name) != null;
    void Restart() { EngineHost.Reset(); StartToDash(); }

    /// <summary>
    /// One Do types all four registration fields and presses register; the first theory row passes
    /// empty strings here to leave every field blank.
    /// </summary>
    void Fill(string mobile, string email, string password, string confirm) =>
        Do("type mobileInput " + mobile, "type emailInput " + email, "type passwordInput " + password,
            "type confirmPasswordInput " + confirm, "click registerButton");

    /// <summary>
    /// Waits up to 3 seconds for both yes and no, then checks the popup's message, which the screen
    /// writes as the name followed by the quoted text.
    /// </summary>
    void Confirm(string button, string message)
    {
        Do("click " + button);
        Until(() => Shown("yesButton") && Shown("noButton"), 3, "the confirmation");
        Assert.Contains("messageText \"" + message + "\"", Screen);
    }

    [Fact]
    public void TheUpdatePopupShowsOnTheFirstLaunchOnlyAndItsButtonRunsTheUpdate()
    {
        StartToDash();
        Assert.Contains("progressText \"0%\"", Screen);
        Do("click updateButton");
        // The pattern [4-6]\d accepts 40% to 69%; at that point the button must be disabled and
        // the bar's fill must agree, e.g. 52% with fill 0.52.
        Until(() => Regex.IsMatch(Screen, "progressText \"[4-6]\\d%\""), 3, "half the progress");
        Assert.Contains("updateButton [button, disabled]", Screen);
        Assert.Matches("progressBar fill 0\\.[4-6]", Screen);
        Until(() => !Shown("AppUpdatePopup(Clone)"), 3, "the popup to hide");
        // After a restart the popup must not return; 0.3 s of frames gives it time to appear if it
        // did.
        Restart();
        Game.Run(0.3);
        Assert.False(Shown("AppUpdatePopup(Clone)"));
    }

    /// <summary>
    /// Each row gives four field values and four expected errors joined by |, where an empty slot
    /// means a blank error; the third row's confirm differs from the password only in letter case.
    /// </summary>
    [Theory]
    [InlineData("", "", "", "", "Please enter mobile number|Please enter email ID|Please enter password|Please enter confirm password")]
    [InlineData("98765", "a@b", "abcde", "abcdx", "Please enter 10-digit mobile number|Please enter valid email ID|Please enter atleast 6 characters password|Password must be match")]
    [InlineData("98765432101", "a b@c.d", "abcdef", "abcdeF", "Please enter 10-digit mobile number|Please enter valid email ID||Password must be match")]
    public void WrongRegistrationFieldsShowTheirErrorsAndSendNothing(string mobile, string email, string password, string confirm, string errors)
    {
        StartToDash();
        Do("click createAccountButton");
        Fill(mobile, email, password, confirm);
        Game.Run(0.3);
        string[] e = errors.Split('|');
        string[] fields = { "mobileError", "emailError", "passwordError", "confirmPasswordError" };
        // Each line is compared whole after Trim, so a blank error must read as the name followed
        // by empty quotes.
        for (int i = 0; i < 4; i++) Assert.Equal(fields[i] + " \"" + e[i] + "\"", Line(fields[i]).Trim());
        // No loading page and no logged reply show that the form never reached the network.
        Assert.False(Shown("loaddingPage"));
        Assert.DoesNotContain("Registration Success", Logged);
        Assert.DoesNotContain("SERVER RESPONSE", Logged);
    }

    [Fact]
    public void RegistrationSavesTheLoginAndShowsTheAccountButATakenEmailIsRefused()
    {
        string taken = NewEmail(), email = NewEmail();
        // Registers this address on the server first, so the game's own attempt with it is
        // refused.
        Send(HttpMethod.Post, "api/users/register", json: "{\"email\":\"" + taken + "\",\"password\":\"secret1\"}");
        StartToDash();
        Do("click createAccountButton");
        Fill("9876543210", taken, "secret1", "secret1");
        UntilShown("emailError \"Email already exists!\"");
        Assert.False(PlayerPrefs.HasKey("token"));
        Fill("9876543210", email, "secret1", "secret1");
        UntilShown("coinsText \"1000\"");
        // Account IDs are AC followed by eight digits.
        Assert.Matches("loggedIDText \"AC\\d{8}\"", Screen);
        Assert.False(Shown("registrationPage"));
        // The saved login is JSON holding the email, the same shape that the unknown-token test
        // writes by hand.
        Assert.Contains(email, PlayerPrefs.GetString("token"));
    }

    [Fact]
    public void ASavedLoginShowsTheProfileOnStartAndAnAccountGoneFromTheServerLogsOut()
    {
        Register();
        string account = Line("loggedIDText");
        Restart();
        UntilShown(account.Trim());
        Assert.False(Shown("loginPage"));
        // Deleting the user on the server behind the game's back makes the saved token stale, so
        // the next start must return to the login page and clear it.
        Send(HttpMethod.Delete, "api/users/me", GS.instance.loginData.token);
        Restart();
        Until(() => Shown("loginPage"), 5, "the login page");
        Assert.False(PlayerPrefs.HasKey("token"));
    }

    [Fact]
    public void AFailedProfileCallShowsTheTimeoutPopupWhoseRetryLoadsTheProfile()
    {
        Register();
        string account = Line("loggedIDText").Trim();
        EngineHost.Reset();
        // Set after Reset and before StartToDash so the new game uses a free port where nothing
        // listens, making the profile call fail.
        Environment.SetEnvironmentVariable("GAME_SERVER_URL", "http://127.0.0.1:" + LocalHttp.FreePort() + "/");
        StartToDash();
        Until(() => Shown("retryButton"), 5, "the retry button");
        Game.Run(1);
        Assert.Contains("messageText \"Request Timed Out!", Screen);
        Assert.DoesNotContain(account, Screen);
        // Points the game back at the working server before retrying.
        GS.instance.URL = Server.Url;
        int mark = Logged.Length;
        // Retry is clicked twice; exactly one PROFILE SUCCESS after the mark means the second
        // click loads nothing more.
        Do("click retryButton", "click retryButton");
        UntilShown(account);
        Until(() => !Shown("TimeoutPopup(Clone)"), 2, "the popup to close");
        Assert.Single(Regex.Matches(Logged.Substring(mark), "PROFILE SUCCESS"));
    }

    [Theory]
    [InlineData("LuckySpinButton", "luckySpinCheckmark", "", "", "FunTarget")]
    [InlineData("LuckySpin1Button", "luckySpin1Checkmark", "lt1-", "lt1/", "FunTarget")]
    [InlineData("funRollerButton", "funRollerCheckmark", "ro-", "api/roulette/", "FunRoller")]
    public void EachGameButtonMovesTheCheckmarkAndPlayLoadsItsScene(string button, string checkmark, string prefix, string endpoint, string scene)
    {
        StartToDash();
        string[] buttons = { "LuckySpinButton", "LuckySpin1Button", "funRollerButton" };
        // Clicking the other buttons first proves the checkmark moves to the chosen one instead of
        // staying on a default.
        foreach (string b in buttons) if (b != button) Do("click " + b);
        Do("click " + button);
        foreach (string c in new[] { "luckySpinCheckmark", "luckySpin1Checkmark", "funRollerCheckmark" })
            Assert.Equal(c == checkmark, Shown(c));
        Do("click playButton");
        Assert.Equal(scene, EngineHost.Scene);
        Assert.Equal(prefix, GS.instance.eventStartPoint);
        Assert.Equal(endpoint, GS.instance.URLEndPoint);
    }

    [Fact]
    public void LogoutAsksFirstNoKeepsThePlayerInAndYesShowsTheLoginPage()
    {
        Register();
        Confirm("logoutButton", "Are you sure you want to logout?");
        Do("click noButton");
        Until(() => !Shown("QuitPopup(Clone)"), 3, "the popup to close");
        Assert.False(Shown("loginPage"));
        Assert.True(PlayerPrefs.HasKey("token"));
        Confirm("logoutButton", "Are you sure you want to logout?");
        // Yes is clicked twice; a single LOGGED OUT shows the second click does nothing.
        Do("click yesButton", "click yesButton");
        Assert.Single(Regex.Matches(Logged, "LOGGED OUT"));
        Assert.True(Shown("loginPage"));
        Assert.False(PlayerPrefs.HasKey("token"));
    }

    [Fact]
    public void DeletingTheAccountAsksFirstAndTheServerThenHasNoUser()
    {
        Register();
        string token = GS.instance.loginData.token;
        Confirm("delateAccountButton", "Are you sure you want to delete this account?");
        Do("click yesButton");
        Until(() => Shown("loginPage"), 5, "the login page");
        Assert.False(PlayerPrefs.HasKey("token"));
        // With the old token the server now answers with a null user.
        Assert.Contains("\"user\":null", Send(HttpMethod.Get, "api/users/profile", token));
    }

    [Fact]
    public void ALoginFromAnotherDeviceCountsDownAndThenLogsOut()
    {
        string email = Register();
        Restart();
        // Waits for the socket, through which the server pushes the other-device login to this
        // game.
        UntilLogged("Global socket connected");
        Send(HttpMethod.Post, "api/users/login", json: "{\"email\":\"" + email + "\",\"password\":\"secret1\",\"deviceId\":\"other-device\"}");
        // The countdown runs from 5 down to 1, and at 1 the player is still logged in; the login
        // page only follows once it ends, with the count text gone.
        UntilShown("\"LOG OUT IN 5...\"", 5);
        UntilShown("\"LOG OUT IN 1...\"", 6);
        Assert.False(Shown("loginPage"));
        Until(() => Shown("loginPage"), 3, "the login page");
        Assert.DoesNotContain("LOG OUT IN", Screen);
        Assert.False(PlayerPrefs.HasKey("token"));
    }

    [Fact]
    public void ASavedTokenTheServerDoesNotKnowGets401AndLogsOut()
    {
        // The server does not know this token, so the profile call gets 401.
        PlayerPrefs.SetString("token", "{\"email\":\"x@y.z\",\"token\":\"bogus\"}");
        StartToDash();
        UntilLogged("Toast: Session expired! Please login again.");
        Until(() => Shown("loginPage"), 5, "the login page");
        Assert.False(PlayerPrefs.HasKey("token"));
    }

    [Fact]
    public void TheDropdownSampleShowsTheChoiceOrAsksForOne()
    {
        StartToDash();
        Do("click dropdownButton");
        Assert.Contains("text \"Error: Please make a selection\"", Screen);
        // Typing 2 sets the dropdown value; the screen writes the newline in the expected text as
        // \n.
        Do("type dropdownWithPlaceholder 2", "click dropdownButton");
        Assert.Contains("text \"Selected values:\\n0 - 2\"", Screen);
    }
}
