using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Hub of the Fun Roller scene: shows the coins and winnings, the loading page and the take button,
/// and receives every result of FunRollerApiManager.
/// </summary>
public class FunRollerManager : MonoBehaviour
{
    public static FunRollerManager instance;

    [Header("Top Bar UI")]
    public TMP_Text coinsText;
    public TMP_Text winningCoinsText;

    [Header("Action Buttons")]
    public Button takeButton;

    [Header("Overlays")]
    public GameObject loadingPage;

    public FunRollerApiManager apiManager;

    void Awake()
    {
        instance = this;
    }

    void Start()
    {
        if (apiManager == null)
        {
            apiManager = FindAnyObjectByType<FunRollerApiManager>();
        }

        if (takeButton != null)
        {
            takeButton.onClick.AddListener(apiManager.CallClaimWinnings);
        }

        // API calls for FunRoller
        GetProfileFromServer();
        apiManager.CallWinningBalanceAPI();
    }

    public void ShowLoading()
    {
        if (loadingPage != null) loadingPage.SetActive(true);
    }

    public void HideLoading()
    {
        if (loadingPage != null) loadingPage.SetActive(false);
    }

    public void SetTakeInteractable(bool interactable)
    {
        if (takeButton != null) takeButton.interactable = interactable;
    }

    /// <summary>
    /// Only bets the player started are marked as submitting; the loading page covers them.
    /// </summary>
    public void SetSubmittingBet(bool submitting)
    {
        if (submitting) ShowLoading();
        else HideLoading();
    }

    public void OnBetSubmitSucceeded(string responseText, bool isAutoSubmit)
    {
        SetSubmittingBet(false);
        EasyUI.Toast.Toast.Show(ServerMessage(responseText), 1.5f);
        // The coins are loaded again so that they show what the bet took.
        GetProfileFromServer();
    }

    public void OnBetSubmitFailed(string reason, bool isAutoSubmit)
    {
        SetSubmittingBet(false);
        if (!isAutoSubmit)
        {
            EasyUI.Toast.Toast.Show(ServerMessage(reason), 2f);
        }
    }

    /// <summary>
    /// The "message" of a JSON body, else the text itself.
    /// </summary>
    static string ServerMessage(string text)
    {
        try
        {
            WinningBalanceResponse parsed = JsonUtility.FromJson<WinningBalanceResponse>(text);
            if (parsed != null && !string.IsNullOrEmpty(parsed.message)) return parsed.message;
        }
        catch
        {
            // Not JSON: the text is the reason.
        }
        return text;
    }

    public void GetProfileFromServer()
    {
        StartCoroutine(GetProfileAPI(GS.instance.loginData.token));
    }

    IEnumerator GetProfileAPI(string token)
    {
        if (!GS.instance.IsInternetAvailable())
        {
            Instantiate(GS.instance.InternetAlertPopup, transform);
            yield break;
        }

        using UnityWebRequest www = UnityWebRequest.Get(GS.instance.URL + "api/users/profile");
        www.SetRequestHeader("Authorization", "Bearer " + token);

        yield return www.SendWebRequest();

        if (www.result == UnityWebRequest.Result.Success)
        {
            Debug.Log("✔ PROFILE SUCCESS → " + www.downloadHandler.text);
            ProfileResponse profile = JsonUtility.FromJson<ProfileResponse>(www.downloadHandler.text);
            if (profile != null && profile.data != null && profile.data.user != null)
            {
                coinsText.text = profile.data.user.coins.ToString();
            }
        }
        else
        {
            Debug.LogError("❌ PROFILE FAILED → " + www.error);
            Debug.LogError("SERVER RESPONSE → " + www.downloadHandler.text);
            GS.instance.CheckSessionExpired(www);
        }
    }

    /// <summary>
    /// The take button can be pressed only while there are winnings to take.
    /// </summary>
    public void HandleWinningBalance(int coins, int pendingWinningCoins, int totalBalance)
    {
        coinsText.text = coins.ToString();
        winningCoinsText.text = FunTargetUIManager.FormatNumber(pendingWinningCoins);
        SetTakeInteractable(pendingWinningCoins > 0);
    }
}
