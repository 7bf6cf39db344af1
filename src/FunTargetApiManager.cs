/*
 * Places bets, claims winnings and refreshes the coin and winning balances through UnityWebRequest
 * coroutines, with the single scene instance reachable through the static instance field. Each
 * public Call method starts a coroutine that checks connectivity, builds its URL from GS.instance
 * and sends the login token as a Bearer header. A successful bid locks the bet buttons, copies the
 * bets into FunTargetBetManager.submittedBetData and chains into a profile refresh. A successful
 * claim starts a profile refresh and a winning-balance refresh, and these end by re-enabling the
 * take button and hiding the loading overlay. Failed requests are first passed to
 * GS.instance.CheckSessionExpired; a bid rejected for balance reasons resets the client bets.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using System;
using System.Linq;


/// <summary>
/// JsonUtility target for the winning-balance reply; field names must match the JSON keys exactly.
/// </summary>
[Serializable]
public class WinningBalanceData
{
    public int coins;
    public int pendingWinningCoins;
    public int totalBalance;
}

/// <summary>
/// Envelope that JsonUtility fills from the winning-balance reply; data carries the balances.
/// </summary>
[Serializable]
public class WinningBalanceResponse
{
    public bool success;
    public string message;
    public WinningBalanceData data;
}

/// <summary>
/// JsonUtility cannot serialize a bare list at the top level, so the bets are wrapped to produce a
/// body of the form {"bids":[...]}.
/// </summary>
[Serializable]
public class BetListWrapper
{
    public List<BetData> bids;
}
public class FunTargetApiManager : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so the most recently awakened instance is the one other managers reach.
    /// </summary>
    public static FunTargetApiManager instance;

    private void Awake()
    {
        instance = this;
    }


    // API to place bid
    public void CallPlaceBid(List<BetData> bets)
    {
        // An empty bet list sends nothing and shows no loading overlay.
        if (bets.Count > 0)
        {
            string token = GS.instance.loginData.token;
            StartCoroutine(PlaceBidAPI(token, bets));
        }
    }


    IEnumerator PlaceBidAPI(string token, List<BetData> bets)
    {
        if (!GS.instance.IsInternetAvailable())
        {
            Instantiate(GS.instance.InternetAlertPopup, transform);
            yield break;
        }

        // On success this overlay stays up until the chained GetProfileAPI hides it.
        FunTargetUIManager.instance.ShowLoading(true);

        string url = GS.instance.URL + GS.instance.URLEndPoint + "api/bid";

        BetListWrapper body = new BetListWrapper();
        body.bids = new List<BetData>();

        // Prepare JSON body — add 1 to indexes
        foreach (var item in bets)
        {
            // Client slot indexes are shifted to the numbers shown on the slots: slot 0 is sent as
            // 1, slot 8 as 9, and slot 9 wraps to 0.
            int newIndex = (item.bidNumber == 9 ? 0 : item.bidNumber + 1);
            body.bids.Add(new BetData
            {
                bidNumber = newIndex,
                amount = item.amount
            });
        }

        // Convert to JSON
        string jsonString = JsonUtility.ToJson(body);
        Debug.Log("📤 Sending JSON → " + jsonString);


        byte[] jsonBytes = System.Text.Encoding.UTF8.GetBytes(jsonString);

        using UnityWebRequest www = new UnityWebRequest(url, "POST");
        // The raw UTF-8 JSON bytes are uploaded with an explicit JSON content type, rather than a
        // form encoding.
        www.uploadHandler = new UploadHandlerRaw(jsonBytes);
        www.downloadHandler = new DownloadHandlerBuffer();

        www.SetRequestHeader("Content-Type", "application/json");
        www.SetRequestHeader("Authorization", "Bearer " + token);

        yield return www.SendWebRequest();

        if (www.result == UnityWebRequest.Result.Success)
        {
            Debug.Log("✔ BID SUCCESS → " + www.downloadHandler.text);

            // ✅ Parse response JSON → get server message text
            string response = www.downloadHandler.text;
            // The message is taken as the text between the "message":" key and the next double
            // quote.
            string toastMessage = "";

            // Expected: {"status":0,"error":0,"message":"Bid placed successfully!"}
            int startIndex = response.IndexOf("\"message\":\"") + "\"message\":\"".Length;
            int endIndex = response.IndexOf("\"", startIndex);
            toastMessage = response.Substring(startIndex, endIndex - startIndex);

            // ✅ Show Toast
            EasyUI.Toast.Toast.Show(toastMessage, 1.5f);
            // Disables the ten slot buttons and the OK and cancel buttons until betting is
            // unlocked again.
            FunTargetBetManager.instance.ManageBetButtons(false);
            // Lock UI after success

            // ✅ Save a copy of the submitted bets before clearing
            FunTargetBetManager.instance.submittedBetData = new List<BetData>();
            foreach (BetData bd in bets)
            {
                FunTargetBetManager.instance.submittedBetData.Add(new BetData
                {
                    bidNumber = bd.bidNumber,
                    amount = bd.amount
                });
            }

            // Reset old bets
            FunTargetBetManager.instance.betData.Clear();
            // Blocks further clicks and number-key bets through SelectBetNum and Update.
            FunTargetBetManager.instance.isCanBet = false;

            // Update balance UI
            StartCoroutine(GetProfileAPI(token));
        }
        else
        {
            Debug.LogError("❌ BID FAILED → " + www.error);
            Debug.LogError("SERVER RESPONSE → " + www.downloadHandler.text);

            // When this returns true the overlay is hidden and nothing else runs, so the client
            // bets are kept.
            if (GS.instance.CheckSessionExpired(www))
            {
                FunTargetUIManager.instance.ShowLoading(false);
                yield break;
            }

            string response = www.downloadHandler.text;
            // On a 400 the message is extracted with -1 guards, so serverMsg stays empty when the
            // key or its closing quote is absent.
            if (www.responseCode == 400)
            {
                // Extract server message
                string serverMsg = "";
                string key = "\"message\":\"";
                int startIndex = response.IndexOf(key);
                if (startIndex != -1)
                {
                    startIndex += key.Length;
                    int endIndex = response.IndexOf("\"", startIndex);
                    if (endIndex != -1) serverMsg = response.Substring(startIndex, endIndex - startIndex);
                }

                Debug.Log("⚠️ SERVER ERROR (400) → " + serverMsg);

                // Any message mentioning insufficient, coin or balance, case-insensitively, counts
                // as a balance failure; for example "Not enough coins" resets the bets and refunds
                // them locally.
                if (serverMsg.Contains("insufficient", StringComparison.OrdinalIgnoreCase) ||
                    serverMsg.Contains("coin", StringComparison.OrdinalIgnoreCase) ||
                    serverMsg.Contains("balance", StringComparison.OrdinalIgnoreCase))
                {
                    // Deduction failed on server, so we reset client bets
                    FunTargetBetManager.instance.ResetAllBetButtons();
                    EasyUI.Toast.Toast.Show("Insufficient coins! Bet has been reset.", 2f);
                }
                else
                {
                    EasyUI.Toast.Toast.Show(serverMsg, 2f);
                }
            }
            else
            {
                // No connection or other failure — reset bet buttons and refund locally
                FunTargetBetManager.instance.ResetAllBetButtons();
            }

            // Every failure path except an expired session ends here, and the bet buttons are left
            // interactable.
            FunTargetUIManager.instance.ShowLoading(false);
        }

    }

    public void CallClaimWinnings()
    {
        StartCoroutine(ClaimWinningsAPI(GS.instance.loginData.token));
    }

    IEnumerator ClaimWinningsAPI(string token)
    {
        if (!GS.instance.IsInternetAvailable())
        {
            Instantiate(GS.instance.InternetAlertPopup, transform);
            yield break;
        }

        FunTargetUIManager.instance.ShowLoading(true);
        // The take button stays disabled until a refresh or a failure re-enables it.
        FunTargetUIManager.instance.takeButton.interactable = false;


        // This check runs after the overlay is shown and the button disabled, so an empty token
        // restores both.
        if (string.IsNullOrEmpty(token))
        {
            Debug.LogError("❌ No token found!");
            FunTargetUIManager.instance.takeButton.interactable = true;
            FunTargetUIManager.instance.ShowLoading(false);
            yield break;
        }

        string url = GS.instance.URL + GS.instance.URLEndPoint + "api/users/claim-winnings";

        using UnityWebRequest www = UnityWebRequest.PostWwwForm(url, "");
        www.SetRequestHeader("Authorization", "Bearer " + token);

        yield return www.SendWebRequest();

        if (www.result == UnityWebRequest.Result.Success)
        {
            Debug.Log("✔ CLAIM SUCCESS → " + www.downloadHandler.text);

            // Both refreshes run at the same time, and each ends by enabling the take button and
            // hiding the overlay, so whichever finishes first does both.
            StartCoroutine(GetProfileAPI(token));
            CallWinningBalanceAPI();

        }
        else
        {
            Debug.LogError("❌ CLAIM FAILED → " + www.error);
            Debug.LogError("SERVER RESPONSE → " + www.downloadHandler.text);
            // After an expired session the take button stays disabled.
            if (GS.instance.CheckSessionExpired(www)) { FunTargetUIManager.instance.ShowLoading(false); yield break; }
            FunTargetUIManager.instance.takeButton.interactable = true;
            FunTargetUIManager.instance.ShowLoading(false);
        }
    }
    public void CallGetProfile()
    {
        string token = GS.instance.loginData.token;
        StartCoroutine(GetProfileAPI(token));
    }

    /// <summary>
    /// Hides the overlay in every path except a failed request that CheckSessionExpired reports,
    /// which is why the bid and claim flows can leave the overlay to it.
    /// </summary>
    IEnumerator GetProfileAPI(string token)
    {
        if (!GS.instance.IsInternetAvailable())
        {
            Instantiate(GS.instance.InternetAlertPopup, transform);
            // A bid or claim showed the overlay before this refresh.
            FunTargetUIManager.instance.ShowLoading(false);
            yield break;
        }


        // Unlike the other requests, this URL is built from GS.instance.URL without URLEndPoint.
        string url = GS.instance.URL + "api/users/profile";

        using UnityWebRequest www = UnityWebRequest.Get(url);
        www.SetRequestHeader("Authorization", "Bearer " + token);

        yield return www.SendWebRequest();

        if (www.result == UnityWebRequest.Result.Success)
        {
            Debug.Log("✔ PROFILE SUCCESS → " + www.downloadHandler.text);
            // Only data.user.coins is read from the reply, and it replaces the displayed total.
            ProfileResponse profile = JsonUtility.FromJson<ProfileResponse>(www.downloadHandler.text);
            FunTargetUIManager.instance.UpdateTotalCoins(profile.data.user.coins);
        }
        else
        {
            Debug.LogError("❌ PROFILE FAILED → " + www.error);
            Debug.LogError("SERVER RESPONSE → " + www.downloadHandler.text);
            if (GS.instance.CheckSessionExpired(www)) { yield break; }
        }
        // Reached after a success or a failure that is not an expired session.
        FunTargetUIManager.instance.takeButton.interactable = true;
        FunTargetUIManager.instance.ShowLoading(false);
    }

    public void CallWinningBalanceAPI()
    {
        StartCoroutine(GetWinningBalanceAPI(GS.instance.loginData.token));
    }

    /// <summary>
    /// Shows no overlay of its own; it only hides one that an earlier call left up.
    /// </summary>
    IEnumerator GetWinningBalanceAPI(string token)
    {
        if (!GS.instance.IsInternetAvailable())
        {
            Instantiate(GS.instance.InternetAlertPopup, transform);
            yield break;
        }

        string url = GS.instance.URL + GS.instance.URLEndPoint + "api/users/winning-balance";
        using UnityWebRequest www = UnityWebRequest.Get(url);
        www.SetRequestHeader("Authorization", "Bearer " + token);

        yield return www.SendWebRequest();

        if (www.result == UnityWebRequest.Result.Success)
        {
            Debug.Log("✔ WINNING BALANCE SUCCESS → " + www.downloadHandler.text);
            WinningBalanceResponse winningBalance =
                JsonUtility.FromJson<WinningBalanceResponse>(www.downloadHandler.text);

            // Only pendingWinningCoins is used; coins and totalBalance are ignored.
            FunTargetUIManager.instance.UpdateWinningCoins(winningBalance.data.pendingWinningCoins);
        }
        else
        {
            Debug.LogError("❌ WINNING BALANCE FAILED → " + www.error);
            Debug.LogError("SERVER RESPONSE → " + www.downloadHandler.text);
            if (GS.instance.CheckSessionExpired(www)) { FunTargetUIManager.instance.ShowLoading(false); yield break; }
        }
        FunTargetUIManager.instance.takeButton.interactable = true;
        FunTargetUIManager.instance.ShowLoading(false);
    }
}
