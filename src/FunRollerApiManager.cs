/*
 * Sends roulette-style bets to a game server from a Unity MonoBehaviour and fetches or claims the
 * player's winnings, with each request running as a coroutine. SubmitBetJson checks the input, and
 * SubmitBetCoroutine rewrites it with BuildSwaggerBetPayload into a {"gameType":"RO","bets":[...]}
 * body. It then checks connectivity and the login token and posts to candidate URLs in turn,
 * reporting the outcome to FunRollerManager.instance with the isAutoSubmit flag. The claim and
 * balance coroutines read the token from GS.instance.loginData, send the same three token headers,
 * pass parsed balances to HandleWinningBalance and hide the loading indicator. ExtractMessage
 * pulls the server's "message" text for toasts and for detecting locked rounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

public class FunRollerApiManager : MonoBehaviour
{
    #region Submit Bets to Server

    /// <summary>
    /// Normalized bet shape produced by ConvertLabel and ConvertFormatA; each builder sets only the
    /// fields its bet type needs, so the others stay at their defaults (null, 0).
    /// </summary>
    [Serializable]
    private class BetEntry
    {
        public string type;
        public int number;
        public List<string> numbers;
        public int dozen;
        public int column;
        public float amount;
    }

    /// <summary>
    /// Serializable pair of game id and BetEntry list.
    /// </summary>
    [Serializable]
    private class BetPayload
    {
        public string gameId;
        public List<BetEntry> bets;
    }

    /// <summary>
    /// Balance figures read by JsonUtility from the "data" object; any field missing from the
    /// response stays 0.
    /// </summary>
    [Serializable]
    private class RoWinningBalanceData
    {
        public int coins;
        public int pendingWinningCoins;
        public int totalBalance;
    }

    /// <summary>
    /// Envelope shared by the winning-balance and claim-winnings responses; data stays null when
    /// the server sends none, which is how callers decide whether to forward balances.
    /// </summary>
    [Serializable]
    private class RoWinningBalanceResponse
    {
        public bool success;
        public string message;
        public RoWinningBalanceData data;
    }

    /// <summary>
    /// Minimal shape used by ExtractMessage so that any response with a top-level "message" string
    /// can be read, whatever else it contains.
    /// </summary>
    [Serializable]
    private class RoApiMessageResponse
    {
        public bool success;
        public string message;
    }

    /// <summary>
    /// Public entry point for bet submission; empty or whitespace input fails at once through
    /// OnBetSubmitFailed without starting a coroutine or touching the network.
    /// </summary>
    public void SubmitBetJson(string betJson, bool isAutoSubmit = false)
    {
        if (string.IsNullOrWhiteSpace(betJson))
        {
            Debug.LogError("[FunRollerApiManager] SubmitBetJson called with empty payload.");
            FunRollerManager.instance?.OnBetSubmitFailed("Empty bet payload.", isAutoSubmit);
            return;
        }

        StartCoroutine(SubmitBetCoroutine(betJson, isAutoSubmit));
    }

    /// <summary>
    /// Runs checks in a fixed order: payload normalization, then connectivity, then token. An
    /// invalid payload is therefore reported even when offline, and no request starts until all
    /// three pass.
    /// </summary>
    private IEnumerator SubmitBetCoroutine(string rawBetJson, bool isAutoSubmit)
    {
        Debug.Log($"[FunRollerApiManager] SubmitBet start | autoSubmit={isAutoSubmit}");
        Debug.Log($"[FunRollerApiManager] RAW JSON received: {rawBetJson}");

        // Returns null when no bet survives normalization, which the next check turns into an
        // "Invalid bet payload." failure.
        string payloadJson = BuildSwaggerBetPayload(rawBetJson);

        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            Debug.LogWarning($"[FunRollerApiManager] SubmitBet blocked: normalized payload is empty. autoSubmit={isAutoSubmit}");
            FunRollerManager.instance?.OnBetSubmitFailed("Invalid bet payload.", isAutoSubmit);
            yield break;
        }

        Debug.Log($"[FunRollerApiManager] Normalized submit payload | autoSubmit={isAutoSubmit} => {payloadJson}");

        if (!GS.instance.IsInternetAvailable())
        {
            Debug.LogWarning($"[FunRollerApiManager] SubmitBet blocked: no internet. autoSubmit={isAutoSubmit}");
            Instantiate(GS.instance.InternetAlertPopup, FunRollerManager.instance.transform);
            FunRollerManager.instance?.OnBetSubmitFailed("No internet connection.", isAutoSubmit);
            yield break;
        }

        // The token is read here, when the coroutine runs, so a login change between the call and
        // this point is picked up.
        string token = GS.instance.loginData != null ? GS.instance.loginData.token : string.Empty;
        if (string.IsNullOrWhiteSpace(token))
        {
            Debug.LogError($"[FunRollerApiManager] Missing auth token before bet submit. autoSubmit={isAutoSubmit}");
            FunRollerManager.instance?.OnBetSubmitFailed("Session token missing. Please login again.", isAutoSubmit);
            yield break;
        }

        // Only manual submits switch the manager into its submitting state; auto submits run
        // without that UI change.
        if (!isAutoSubmit)
        {
            FunRollerManager.instance?.SetSubmittingBet(true);
        }

        // Encoded once and reused as the body for every candidate URL.
        byte[] bodyRaw = Encoding.UTF8.GetBytes(payloadJson);
        var candidateUrls = BuildBetSubmitUrls();
        bool submitted = false;
        // These hold the outcome of the most recent failed attempt, so after the loop they
        // describe the last URL tried.
        string lastError = "Unknown error";
        string lastResponseText = string.Empty;

        // Candidates are tried in order; a success stops the loop, a 404 moves on, and any other
        // failure (network error, 401, 500 and so on) ends the loop without trying the rest.
        foreach (string url in candidateUrls)
        {
            // The using block disposes each request before the next URL is tried or the loop
            // exits.
            using (UnityWebRequest req = new UnityWebRequest(url, "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(bodyRaw);
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                // The same token goes into three different headers so that the server can read it
                // from whichever one it checks.
                req.SetRequestHeader("Authorization", "Bearer " + token);
                req.SetRequestHeader("x-access-token", token);
                req.SetRequestHeader("token", token);

                Debug.Log($"[FunRollerApiManager] Trying bet endpoint | autoSubmit={isAutoSubmit} url={url}");
                // The coroutine pauses here until the request completes or fails.
                yield return req.SendWebRequest();

                // The body is captured even on failure because error responses carry the server's
                // message, which the failure path reports.
                string responseText = req.downloadHandler?.text ?? string.Empty;
                Debug.Log($"[FunRollerApiManager] Bet endpoint response | autoSubmit={isAutoSubmit} url={url} code={req.responseCode} result={req.result} error={req.error} body={responseText}");

                if (req.result == UnityWebRequest.Result.Success)
                {
                    Debug.Log($"[FunRollerApiManager] Bet accepted | autoSubmit={isAutoSubmit}: {responseText}");
                    FunRollerManager.instance?.OnBetSubmitSucceeded(responseText, isAutoSubmit);
                    submitted = true;
                    break;
                }

                lastError = req.error;
                lastResponseText = responseText;

                // A 404 is taken to mean this route does not exist on the server, so the next
                // candidate is tried; example: if "/api/ro/bets" returns 404, the endpoint-based
                // URL is tried next.
                if (req.responseCode == 404)
                {
                    Debug.LogWarning($"[FunRollerApiManager] Bet endpoint returned 404, trying next candidate. autoSubmit={isAutoSubmit}");
                    continue;
                }

                break;
            }
        }

        if (!submitted)
        {
            // Locked-round detection applies only to auto submits; a manual submit rejected for a
            // locked round still logs as an error.
            bool lockedRound = isAutoSubmit && IsLockedRoundResponse(lastResponseText);

            if (isAutoSubmit)
            {
                string autoSubmitDetail = "[FunRollerApiManager] Autosubmit skipped by server: " + ExtractMessage(lastResponseText, lastError);

                // A locked round is an expected rejection for auto submits, so it is logged at
                // info level and the raw body is not dumped.
                if (lockedRound)
                {
                    Debug.Log(autoSubmitDetail);
                }
                else
                {
                    Debug.LogWarning($"[FunRollerApiManager] Autosubmit bet failed: {lastError}");
                }

                if (!lockedRound)
                {
                    Debug.LogWarning($"[FunRollerApiManager] Autosubmit server response: {lastResponseText}");
                }
            }
            else
            {
                Debug.LogError($"[FunRollerApiManager] Bet submit failed | autoSubmit={isAutoSubmit}: {lastError}");
                Debug.LogError($"[FunRollerApiManager] Server response | autoSubmit={isAutoSubmit}: {lastResponseText}");
            }

            // The manager gets the raw response body when there is one, otherwise the
            // UnityWebRequest error string; example: a 400 with body {"message":"Betting is
            // locked"} passes that whole JSON text, not just the message.
            FunRollerManager.instance?.OnBetSubmitFailed(
                string.IsNullOrWhiteSpace(lastResponseText) ? lastError : lastResponseText,
                isAutoSubmit);
        }
    }

    /// <summary>
    /// Returns the response's "message" field when it is present and non-blank, otherwise the
    /// fallback. Example: {"success":false,"message":"Insufficient coins"} yields "Insufficient
    /// coins"; plain text or HTML makes FromJson throw and yields the fallback.
    /// </summary>
    private static string ExtractMessage(string responseText, string fallback)
    {
        if (string.IsNullOrWhiteSpace(responseText))
        {
            return fallback;
        }

        try
        {
            var parsed = JsonUtility.FromJson<RoApiMessageResponse>(responseText);
            if (!string.IsNullOrWhiteSpace(parsed?.message))
            {
                return parsed.message;
            }
        }
        catch
        {
            // Keep fallback when the response is not valid message JSON.
        }

        return fallback;
    }

    /// <summary>
    /// Case-insensitive substring match on the extracted message, so "Betting is LOCKED for this
    /// round" matches. The empty fallback means a body with no readable message is never treated as
    /// a locked round.
    /// </summary>
    private static bool IsLockedRoundResponse(string responseText)
    {
        string message = ExtractMessage(responseText, string.Empty);
        return message.IndexOf("betting is locked", StringComparison.OrdinalIgnoreCase) >= 0 ||
               message.IndexOf("wait for the next round", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Profile reload is delegated to the manager and skipped silently when no manager instance
    /// exists.
    /// </summary>
    public void RefreshProfile()
    {
        if (FunRollerManager.instance != null)
        {
            FunRollerManager.instance.GetProfileFromServer();
        }
    }

    /// <summary>
    /// The token is captured when this is called; an empty token is rejected inside the coroutine
    /// with a toast.
    /// </summary>
    public void CallClaimWinnings()
    {
        string token = GS.instance.loginData != null ? GS.instance.loginData.token : string.Empty;
        StartCoroutine(ClaimWinningsCoroutine(token));
    }

    /// <summary>
    /// Also called after a successful claim so the shown balance matches the server's.
    /// </summary>
    public void CallWinningBalanceAPI()
    {
        string token = GS.instance.loginData != null ? GS.instance.loginData.token : string.Empty;
        StartCoroutine(GetWinningBalanceCoroutine(token));
    }

    // ── Format conversion ─────────────────────────────────────────────────────

    private string BuildSwaggerBetPayload(string rawBetJson)
    {
        // Parse table format — has betValue and amount fields
        RawBetPayload_Table tableParsed = null;
        // Parses the "table" format (bets with betType, betValue or betValues, and amount) and
        // rebuilds it by hand as the server's body. Parse failures are swallowed, leaving
        // tableParsed null, which the next check treats like an empty list.
        try { tableParsed = JsonUtility.FromJson<RawBetPayload_Table>(rawBetJson); } catch { }

        if (tableParsed?.bets == null || tableParsed.bets.Count == 0)
        {
            Debug.LogError("[FunRollerApiManager] Could not parse table-format bets.");
            return null;
        }

        var sb = new StringBuilder();
        sb.Append("{\"gameType\":\"RO\",\"bets\":[");
        int validCount = 0;
        // Bets with no type or no value are skipped, not rejected, so one bad entry does not block
        // the rest. Example: {"bets":[{"betType":" split ","betValues":["1","2"],"amount":12.6}]}
        // becomes {"gameType":"RO","bets":[{"betType":"SPLIT","betValue":["1","2"],"amount":13}]}.
        foreach (var tb in tableParsed.bets)
        {
            if (tb == null || string.IsNullOrWhiteSpace(tb.betType)) continue;
            string bt = tb.betType.Trim().ToUpperInvariant();

            string betValueJson = BuildBetValueJson(tb, bt);
            if (string.IsNullOrWhiteSpace(betValueJson)) continue;

            // The comma goes before every bet except the first kept one; validCount is used rather
            // than the loop index because skipped bets must not leave a stray comma.
            if (validCount > 0) sb.Append(",");
            sb.Append("{\"betType\":\"").Append(EscapeJson(bt)).Append("\",");
            sb.Append("\"betValue\":").Append(betValueJson).Append(",");
            // Amounts are clamped at 0 and then rounded to a whole number, so -5 sends 0 and 12.6
            // sends 13.
            sb.Append("\"amount\":").Append(Mathf.RoundToInt(Mathf.Max(0f, tb.amount))).Append("}");
            validCount++;
        }
        sb.Append("]}");

        // A list where every entry was skipped gives null rather than an empty "bets" array, which
        // the caller reports as an invalid payload.
        if (validCount <= 0)
        {
            Debug.LogError("[FunRollerApiManager] No valid bets after normalization.");
            return null;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns a JSON fragment, either a quoted string or an array of quoted strings, or null when
    /// the bet carries no value. betValues takes precedence over betValue when both are set.
    /// </summary>
    private static string BuildBetValueJson(RawBet_Table b, string betType)
    {
        if (b.betValues != null && b.betValues.Count > 0)
        {
            // Multi-value bets (SPLIT, CORNER, STREET, LINE) keep array even with one value.
            bool forceArray = betType == "SPLIT" || betType == "CORNER" || betType == "STREET" || betType == "LINE";
            // Example: "RED" with betValues ["RED"] gives "RED" as a plain string, while "STREET"
            // with ["1"] still gives ["1"].
            if (!forceArray && b.betValues.Count == 1)
            {
                return "\"" + EscapeJson(b.betValues[0]) + "\"";
            }

            var sb = new StringBuilder();
            sb.Append("[");
            for (int i = 0; i < b.betValues.Count; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append("\"").Append(EscapeJson(b.betValues[i])).Append("\"");
            }
            sb.Append("]");
            return sb.ToString();
        }

        if (!string.IsNullOrWhiteSpace(b.betValue))
        {
            return "\"" + EscapeJson(b.betValue) + "\"";
        }

        // Null makes BuildSwaggerBetPayload skip this bet.
        return null;
    }

    /// <summary>
    /// Escapes only backslash and double quote. Backslashes go first so the ones added for quotes
    /// are not doubled: a"b becomes a\"b. Null or empty input becomes an empty string, so a null
    /// entry in betValues is sent as "".
    /// </summary>
    private static string EscapeJson(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private List<string> BuildBetSubmitUrls()
    {
        // Trailing slashes on the host and outer slashes on the endpoint are removed so joined
        // URLs get exactly one slash: host "H/" with endpoint "/game/" gives "H/game/bet".
        string host = (GS.instance.URL ?? string.Empty).TrimEnd('/');
        string endpoint = (GS.instance.URLEndPoint ?? string.Empty).Trim('/');

        var urls = new List<string>();

        // Preferred order based on current FunRoller API contract.
        urls.Add(host + "/api/ro/bets");

        if (!string.IsNullOrEmpty(endpoint))
        {
            urls.Add(host + "/" + endpoint + "/bet");
        }

        urls.Add(host + "/api/roulette/bet");
        urls.Add(host + "/roulette/bet");
        urls.Add(host + "/api/bet");
        urls.Add(host + "/bet");

        // Distinct drops repeats, for example when the endpoint is "api/roulette" and its URL
        // equals the fixed "/api/roulette/bet" entry.
        return urls
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Posts an empty form to the claim endpoint. On success the balance arrives twice: first from
    /// the claim response, then from a fresh winning-balance request, which also hides the loading
    /// indicator shown here.
    /// </summary>
    private IEnumerator ClaimWinningsCoroutine(string token)
    {
        // This check runs before ShowLoading, so an offline attempt shows only the alert popup.
        if (!GS.instance.IsInternetAvailable())
        {
            Instantiate(GS.instance.InternetAlertPopup, FunRollerManager.instance.transform);
            yield break;
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            Debug.LogError("[FunRollerApiManager] Missing auth token before claim winnings.");
            EasyUI.Toast.Toast.Show("Session token missing. Please login again.", 2f);
            yield break;
        }

        FunRollerManager.instance?.ShowLoading();

        string endpoint = (GS.instance.URL ?? string.Empty).TrimEnd('/') + "/api/ro/users/claim-winnings";

        using (UnityWebRequest req = UnityWebRequest.PostWwwForm(endpoint, string.Empty))
        {
            req.SetRequestHeader("accept", "*/*");
            req.SetRequestHeader("Authorization", "Bearer " + token);
            req.SetRequestHeader("x-access-token", token);
            req.SetRequestHeader("token", token);

            Debug.Log($"[FunRollerApiManager] Claim winnings endpoint: {endpoint}");
            yield return req.SendWebRequest();

            string responseText = req.downloadHandler?.text ?? string.Empty;

            if (req.result == UnityWebRequest.Result.Success)
            {
                Debug.Log($"[FunRollerApiManager] Claim winnings success: {responseText}");
                // The server's message is shown when it is present, otherwise the default success
                // text.
                EasyUI.Toast.Toast.Show(ExtractMessage(responseText, "Winnings claimed successfully."), 1.5f);
                ApplyClaimWinningsResponse(responseText);
                CallWinningBalanceAPI();
                RefreshProfile();
            }
            else
            {
                Debug.LogError($"[FunRollerApiManager] Claim winnings failed: {req.error}");
                Debug.LogError($"[FunRollerApiManager] Server response: {responseText}");
                // When GS.instance.CheckSessionExpired returns true, the generic failure toast and
                // re-enabling of the take control are skipped; only the loading indicator is
                // hidden.
                if (GS.instance.CheckSessionExpired(req))
                {
                    FunRollerManager.instance?.HideLoading();
                    yield break;
                }
                EasyUI.Toast.Toast.Show(ExtractMessage(responseText, "Failed to claim winnings."), 2f);
                // The take control is re-enabled only on a plain failure so the player can retry
                // the claim.
                FunRollerManager.instance?.SetTakeInteractable(true);
                FunRollerManager.instance?.HideLoading();
            }
        }
    }

    /// <summary>
    /// Fetches the current balances and forwards them to the manager. The loading indicator is
    /// hidden on every path after the request is sent, success or failure, so a caller that showed
    /// it can rely on this to clear it.
    /// </summary>
    private IEnumerator GetWinningBalanceCoroutine(string token)
    {
        if (!GS.instance.IsInternetAvailable())
        {
            Instantiate(GS.instance.InternetAlertPopup, FunRollerManager.instance.transform);
            yield break;
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            Debug.LogError("[FunRollerApiManager] Missing auth token before winning balance.");
            FunRollerManager.instance?.HideLoading();
            yield break;
        }

        string endpoint = (GS.instance.URL ?? string.Empty).TrimEnd('/') + "/api/ro/users/winning-balance";

        using (UnityWebRequest req = UnityWebRequest.Get(endpoint))
        {
            req.SetRequestHeader("accept", "*/*");
            req.SetRequestHeader("Authorization", "Bearer " + token);
            req.SetRequestHeader("x-access-token", token);
            req.SetRequestHeader("token", token);

            Debug.Log($"[FunRollerApiManager] Winning balance endpoint: {endpoint}");
            yield return req.SendWebRequest();

            string responseText = req.downloadHandler?.text ?? string.Empty;

            if (req.result == UnityWebRequest.Result.Success)
            {
                Debug.Log($"[FunRollerApiManager] Winning balance success: {responseText}");
                RoWinningBalanceResponse parsed = null;
                // A body that is not valid JSON leaves parsed null and falls into the empty-data
                // warning below instead of throwing.
                try { parsed = JsonUtility.FromJson<RoWinningBalanceResponse>(responseText); } catch { }

                // Example:
                // {"success":true,"data":{"coins":50,"pendingWinningCoins":20,"totalBalance":70}}
                // calls HandleWinningBalance(50, 20, 70).
                if (parsed?.data != null)
                {
                    Debug.Log($"[FunRollerApiManager] Winning balance parsed | coins={parsed.data.coins} pendingWinningCoins={parsed.data.pendingWinningCoins} totalBalance={parsed.data.totalBalance}");
                    FunRollerManager.instance?.HandleWinningBalance(
                        parsed.data.coins,
                        parsed.data.pendingWinningCoins,
                        parsed.data.totalBalance
                    );
                }
                else
                {
                    Debug.LogWarning("[FunRollerApiManager] Winning balance response parsed with empty data.");
                }

                FunRollerManager.instance?.HideLoading();
            }
            else
            {
                Debug.LogError($"[FunRollerApiManager] Winning balance failed: {req.error}");
                Debug.LogError($"[FunRollerApiManager] Server response: {responseText}");
                if (GS.instance.CheckSessionExpired(req))
                {
                    FunRollerManager.instance?.HideLoading();
                    yield break;
                }

                EasyUI.Toast.Toast.Show(ExtractMessage(responseText, "Failed to fetch winning balance."), 2f);
                FunRollerManager.instance?.HideLoading();
            }
        }
    }

    /// <summary>
    /// Forwards balances only when the claim response contains a "data" object. A response without
    /// one is ignored without a log; the warning below is written only when parsing throws.
    /// </summary>
    private static void ApplyClaimWinningsResponse(string responseText)
    {
        if (string.IsNullOrWhiteSpace(responseText))
        {
            return;
        }

        try
        {
            var parsed = JsonUtility.FromJson<RoWinningBalanceResponse>(responseText);
            if (parsed?.data != null)
            {
                FunRollerManager.instance?.HandleWinningBalance(
                    parsed.data.coins,
                    parsed.data.pendingWinningCoins,
                    parsed.data.totalBalance
                );
            }
        }
        catch
        {
            Debug.LogWarning("[FunRollerApiManager] Claim winnings response did not include balance data.");
        }
    }

    // ── Table format bet models ───────────────────────────────────────────────

    [Serializable]
    private class RawBet_Table
    {
        /// <summary>
        /// Either betValue (single value) or betValues (list) is expected; BuildBetValueJson uses
        /// betValues when it is non-empty and falls back to betValue.
        /// </summary>
        public string        betType;
        public string        betValue;
        public List<string>  betValues;
        /// <summary>
        /// Float here, but sent as a rounded, non-negative integer.
        /// </summary>
        public float         amount;
    }

    [Serializable]
    private class RawBetPayload_Table
    {
        public List<RawBet_Table> bets;
    }

    /// <summary>
    /// Maps a table bet onto the RawBet_A shape so ConvertFormatA supplies the type mapping. Dozen
    /// and column are inferred from betValue text, and unknown bet types return null.
    /// </summary>
    private BetEntry ConvertTableFormat(RawBet_Table b)
    {
        if (b == null || string.IsNullOrWhiteSpace(b.betType)) return null;

        // Build list of numbers from betValues or betValue
        var numbers = new List<string>();
        // This assigns the same list instance as b.betValues, so later changes to either list
        // affect both.
        if (b.betValues != null && b.betValues.Count > 0)
            numbers = b.betValues;
        else if (!string.IsNullOrWhiteSpace(b.betValue))
            numbers.Add(b.betValue);

        // Convert to Format_A for unified handling
        var asA = new RawBet_A
        {
            betType   = b.betType,
            numbers   = numbers,
            chipValue = b.amount,
            dozen     = ParseDozenFromTableBet(b),
            column    = ParseColumnFromTableBet(b)
        };
        return ConvertFormatA(asA);
    }

    /// <summary>
    /// Same precedence as ConvertTableFormat: betValues, then a one-item list from betValue, else
    /// an empty list.
    /// </summary>
    private static List<string> GetNumbersFromTableBet(RawBet_Table b)
    {
        if (b.betValues != null && b.betValues.Count > 0) return b.betValues;
        if (!string.IsNullOrWhiteSpace(b.betValue))       return new List<string> { b.betValue };
        return new List<string>();
    }

    /// <summary>
    /// Matches by substring after upper-casing, so "1st 12" and "1ST12" both give 1; anything else
    /// gives 0.
    /// </summary>
    private static int ParseDozenFromTableBet(RawBet_Table b)
    {
        string betValue = (b.betValue ?? string.Empty).Trim().ToUpperInvariant();
        if (betValue.Contains("1ST")) return 1;
        if (betValue.Contains("2ND")) return 2;
        if (betValue.Contains("3RD")) return 3;
        return 0;
    }

    /// <summary>
    /// Unlike the dozen parse, this is an exact, case-sensitive match, so "2to1_top" gives 0.
    /// </summary>
    private static int ParseColumnFromTableBet(RawBet_Table b)
    {
        string betValue = (b.betValue ?? string.Empty).Trim();
        if (betValue == "2TO1_TOP") return 1;
        if (betValue == "2TO1_MID") return 2;
        if (betValue == "2TO1_BOT") return 3;
        return 0;
    }

    // String label to BetEntry
    private BetEntry ConvertLabel(string label, float amount)
    {
        // Maps display labels such as "1st 12" or "red" to a BetEntry, comparing
        // case-insensitively after trimming; labels it does not recognize give null.
        if (string.IsNullOrWhiteSpace(label)) return null;
        label = label.Trim();

        BetEntry entry = new BetEntry { amount = amount };

        switch (label.ToLowerInvariant())
        {
            case "1 to 18": case "low":  entry.type = "low";  return entry;
            case "19 to 36": case "high": entry.type = "high"; return entry;
            case "even":   entry.type = "even";   return entry;
            case "odd":    entry.type = "odd";    return entry;
            case "red":    entry.type = "red";    return entry;
            case "black":  entry.type = "black";  return entry;
            case "1st12": case "1st 12": entry.type = "dozen"; entry.dozen = 1; return entry;
            case "2nd12": case "2nd 12": entry.type = "dozen"; entry.dozen = 2; return entry;
            case "3rd12": case "3rd 12": entry.type = "dozen"; entry.dozen = 3; return entry;
            case "col1": case "2 to 1": case "2 to 1 (col1)": entry.type = "column"; entry.column = 1; return entry;
            case "col2": case "2 to 1 (col2)": entry.type = "column"; entry.column = 2; return entry;
            case "col3": case "2 to 1 (col3)": entry.type = "column"; entry.column = 3; return entry;
            // "0" and "00" must be caught here: int.TryParse would turn both into straight 0,
            // losing the double-zero distinction.
            case "0":  entry.type = "zero";        return entry;
            case "00": entry.type = "double_zero"; return entry;
        }

        // Any other integer text becomes a straight bet: "17" gives straight 17. A signed value
        // such as "-5" also parses and gives straight -5.
        if (int.TryParse(label, out int num))
        {
            entry.type   = "straight";
            entry.number = num;
            return entry;
        }

        return null;
    }

    /// <summary>
    /// Maps an upper-cased bet type to a BetEntry; the amount is copied before the switch, so every
    /// recognized type keeps it, and unrecognized types return null.
    /// </summary>
    private BetEntry ConvertFormatA(RawBet_A b)
    {
        BetEntry entry = new BetEntry { amount = b.chipValue };

        string bt = (b.betType ?? "").Trim().ToUpperInvariant();
        switch (bt)
        {
            case "NUMBER": case "STRAIGHT":
                entry.type = "straight";
                // A missing or non-numeric first number leaves number at 0 rather than failing the
                // bet.
                if (b.numbers != null && b.numbers.Count > 0 && int.TryParse(b.numbers[0], out int n))
                    entry.number = n;
                return entry;
            // Multi-number types keep the incoming list or an empty one, so numbers is never null
            // for them.
            case "SPLIT":   entry.type = "split";  entry.numbers = b.numbers ?? new List<string>(); return entry;
            case "STREET":  entry.type = "street"; entry.numbers = b.numbers ?? new List<string>(); return entry;
            case "CORNER": case "SQUARE": entry.type = "corner"; entry.numbers = b.numbers ?? new List<string>(); return entry;
            case "LINE": case "SIXLINE":  entry.type = "line";   entry.numbers = b.numbers ?? new List<string>(); return entry;
            case "EVEN":  entry.type = "even";  return entry;
            case "ODD":   entry.type = "odd";   return entry;
            case "RED":   entry.type = "red";   return entry;
            case "BLACK": entry.type = "black"; return entry;
            case "1TO18": case "LOW":   entry.type = "low";  return entry;
            case "19TO36": case "HIGH": entry.type = "high"; return entry;
            case "DOZEN1": case "1STDOZEN": entry.type = "dozen"; entry.dozen = 1; return entry;
            case "DOZEN2": case "2NDDOZEN": entry.type = "dozen"; entry.dozen = 2; return entry;
            case "DOZEN3": case "3RDDOZEN": entry.type = "dozen"; entry.dozen = 3; return entry;
            // A generic DOZEN uses the parsed dozen and falls back to 1 when it is 0 or negative;
            // COLUMN below does the same.
            case "DOZEN": entry.type = "dozen"; entry.dozen = b.dozen > 0 ? b.dozen : 1; return entry;
            case "COLUMN1": entry.type = "column"; entry.column = 1; return entry;
            case "COLUMN2": entry.type = "column"; entry.column = 2; return entry;
            case "COLUMN3": entry.type = "column"; entry.column = 3; return entry;
            case "COLUMN": entry.type = "column"; entry.column = b.column > 0 ? b.column : 1; return entry;
            case "ZERO":        entry.type = "zero";        return entry;
            case "DOUBLEZERO": case "00": entry.type = "double_zero"; return entry;
            default: return null;
        }
    }

    // ── Bet format classes ────────────────────────────────────────────────────

    [Serializable]
    private class RawBetPayload_A { public List<RawBet_A> bets; }
    [Serializable]
    private class RawBetPayload_B { public List<RawBet_B> bets; }
    /// <summary>
    /// Fields match the label and amount arguments that ConvertLabel takes.
    /// </summary>
    [Serializable]
    private class RawBet_B { public string label; public float amount; }
    [Serializable]
    private class RawBetPayload_C { public List<RawBet_C> bets; }
    [Serializable]
    private class RawBet_C { public string type; public string value; public float amount; }
    /// <summary>
    /// Intermediate shape that ConvertTableFormat fills so ConvertFormatA can do the type mapping;
    /// dozen and column are read only for the generic DOZEN and COLUMN types.
    /// </summary>
    [Serializable]
    private class RawBet_A
    {
        public string       betType;
        public List<string> numbers;
        public float        chipValue;
        public int          dozen;
        public int          column;
    }

    #endregion
}
