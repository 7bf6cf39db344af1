/*
 * Drives the dashboard screen. With no saved login it shows the login page; otherwise it connects
 * the global socket and fetches the profile to fill in the account number and an animated coin
 * count. The three game buttons set selectedGame and a matching checkmark, and Play writes that
 * choice into GS's event prefix and URL path before loading a scene. The logout and delete buttons
 * only open a QuitPopup with a flag set; LogOut and DelateAccount are the public methods that do
 * the work. Each request shows loaddingPage while it runs, and failures open a timeout popup whose
 * Retry repeats the request.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class DashManager : MonoBehaviour
{
	public Button funRollerButton;
	public GameObject funRollerCheckmark;
	/// <summary>
	/// Set in Awake, so the last DashManager to wake is the one other code reaches.
	/// </summary>
	public static DashManager instance;

	[Header("TMP Text Elements")]
	public Text loggedIDText;
	public TMP_Text coinsText;

	[Header("Buttons")]
	public Button LuckySpinButton;
	public Button LuckySpin1Button;
	public Button logoutButton;
	public Button delateAccountButton;
	public Button playButton;

	[Header("Selection Checkmarks")]
	public GameObject luckySpinCheckmark;
	public GameObject luckySpin1Checkmark;

	public GameObject loaddingPage;

	[Header("Panels")]
	public GameObject loginPage;
	public GameObject registrationPage;

	/// <summary>
	/// 0 is LuckySpin, 1 is LuckySpin1 and 2 is FunRoller; the selection buttons and Start set it,
	/// and OnPlayButtonClicked reads it.
	/// </summary>
	private int selectedGame;

	void Awake()
	{
		instance = this;
	}

	void Start()
	{
		// Assign button listeners
		LuckySpinButton.onClick.AddListener(OnLuckySpinSelected);
		LuckySpin1Button.onClick.AddListener(OnLuckySpin1Selected);
		funRollerButton.onClick.AddListener(OnFunRollerSelected);
		playButton.onClick.AddListener(OnPlayButtonClicked);
		logoutButton.onClick.AddListener(OnLogoutClicked);
		delateAccountButton.onClick.AddListener(OnDelateAccountClicked);

		// Default mode
		selectedGame = 0;

		if (luckySpinCheckmark != null)
			luckySpinCheckmark.SetActive(true);

		if (luckySpin1Checkmark != null)
			luckySpin1Checkmark.SetActive(false);

		if (funRollerCheckmark != null)
			funRollerCheckmark.SetActive(false);


		// Initial logic based on login state
		if (string.IsNullOrEmpty(GS.instance.savedLoginJson))
		{
			// Returning here skips both the socket connection and the profile request.
			loginPage.SetActive(true);
			return;
		}

		// Both calls read GS.instance.loginData, which must already be filled from the saved
		// login.
		GS.instance.ConnectGlobalSocket();
		CallGetProfileAPI(GS.instance.loginData.token);

	}


	public void CallGetProfileAPI(string token)
	{
		StartCoroutine(GetProfileAPI(token));
	}

	IEnumerator GetProfileAPI(string token)
	{
		// This check runs before the loading overlay is shown, so the alert appears without it.
		if (!GS.instance.IsInternetAvailable())
		{
            Instantiate(GS.instance.InternetAlertPopup, this.transform);
			yield break;
		}

		string url = GS.instance.URL + "api/users/profile";
        loaddingPage.SetActive(true);
        // An empty token sends the user back to the login page and deactivates this dashboard
        // object.
        if (string.IsNullOrEmpty(token))
		{
			Debug.LogError("❌ No token found!");
			loginPage.SetActive(true);
			this.gameObject.SetActive(false);
            loaddingPage.SetActive(false);
            yield break;
		}

		using UnityWebRequest www = UnityWebRequest.Get(url);
		www.SetRequestHeader("Authorization", "Bearer " + token);

		yield return www.SendWebRequest();

		if (www.result == UnityWebRequest.Result.Success)
		{
			Debug.Log("✔ PROFILE SUCCESS → " + www.downloadHandler.text);

			ProfileResponse response = JsonUtility.FromJson<ProfileResponse>(www.downloadHandler.text);

			// A successful HTTP response that lacks data or user is treated as a removed account
			// and triggers LogOut.
			if (response == null || response.data == null || response.data.user == null)
			{
				Debug.LogWarning("User account might be deleted or unavailable. Logging out automatically.");
				LogOut();
				loaddingPage.SetActive(false);
				yield break;
			}

			// This one email gets a fixed account number instead of the server's acnumber.
			if (GS.instance.loginData.email == "demo.player@example.com")
			{
				loggedIDText.text = "AC00000000";
			}
            else
			{
				loggedIDText.text = response.data.user.acnumber;
			}

			// Each character waits a random 0.03 to 0.25 s, so a balance of 1500 (4 characters)
			// takes about 0.12 to 1.0 s to appear.
			StartCoroutine(TypeWriter(coinsText, response.data.user.coins.ToString(), 0.03f, 0.25f));

			registrationPage.SetActive(false);
			loginPage.SetActive(false);
		}
		else if (www.result == UnityWebRequest.Result.ConnectionError ||
				 www.result == UnityWebRequest.Result.ProtocolError)
		{
			Debug.LogError("❌ LOGIN FAILED → " + www.error);
			Debug.LogError("SERVER RESPONSE → " + www.downloadHandler.text);

			// When GS reports the session as expired, no timeout popup is shown.
			if (GS.instance.CheckSessionExpired(www))
			{
				loaddingPage.SetActive(false);
				yield break;
			}

			// Both branches show the same popup with no retry argument, so Retry calls the profile
			// request again.
			if (www.error.Contains("timed out"))
			{
				ShowTimeoutPopup();
			}
            else
                ShowTimeoutPopup();
        }

        // Success and every non-expired failure reach this line; a result that is neither success
        // nor a connection or protocol error also ends here, with no popup.
        loaddingPage.SetActive(false);
	}

	/// <summary>
	/// Clears the text, then appends one character per random wait; the text is complete only after
	/// the final character.
	/// </summary>
	IEnumerator TypeWriter(TMP_Text uiText, string fullText, float minSpeed = 0.05f, float maxSpeed = 0.25f)
	{
		uiText.text = "";

		foreach (char c in fullText)
		{
			uiText.text += c;

			float delay = Random.Range(minSpeed, maxSpeed);
			yield return new WaitForSeconds(delay);
		}
	}

    /// <summary>
    /// Same typing behaviour for a legacy Text component.
    /// </summary>
    IEnumerator TypeWriter(Text uiText, string fullText, float minSpeed = 0.05f, float maxSpeed = 0.25f)
    {
        uiText.text = "";

        foreach (char c in fullText)
        {
            uiText.text += c;

            float delay = Random.Range(minSpeed, maxSpeed);
            yield return new WaitForSeconds(delay);
        }
    }

    void OnDelateAccountClicked()
	{
        SoundManager.instance.PlayClick();
        // The flag tells the QuitPopup which action this confirmation is for.
        QuitPopup qp = Instantiate(GS.instance.quitPopup, this.transform);
		qp.isDelateAccount = true;
	}





	/// <summary>
	/// Also passed as the retry action, so Retry reissues the delete with whatever token is current
	/// then.
	/// </summary>
	public void DelateAccount()
	{
		Debug.Log("DELETE ACCOUNT CALLED");
		StartCoroutine(DeleteMyAccountAPI(GS.instance.loginData.token));
	}

	IEnumerator DeleteMyAccountAPI(string token)
	{
		string url = GS.instance.URL + "api/users/me";

		Debug.Log("DELETE ACCOUNT URL → " + url);

        loaddingPage.SetActive(true);
        // The overlay is already on, so it is turned off again before bailing out on an empty
        // token.
        if (string.IsNullOrEmpty(token))
		{
			Debug.LogError("❌ No token found!");
			loaddingPage.SetActive(false);
			yield break;
		}

		using UnityWebRequest www = UnityWebRequest.Delete(url);
		www.SetRequestHeader("Authorization", "Bearer " + token);

		yield return www.SendWebRequest();

		if (www.result == UnityWebRequest.Result.Success)
		{
			// Double check to clear active session when server soft-deletes
			GS.instance.DisconnectGlobalSocket();
            GS.instance.ClearLoginData();
			// Besides clearing GS login data, this removes the separate "token" PlayerPrefs key
			// and saves.
			PlayerPrefs.DeleteKey("token");
			PlayerPrefs.Save();

			loginPage.SetActive(true);

			Debug.Log("🟢 User account soft-deleted successfully.");
		}
		else
		{
			Debug.LogError("❌ ACCOUNT DELETE FAILED → " + www.error);
            
			if (GS.instance.CheckSessionExpired(www))
            {
                loaddingPage.SetActive(false);
                yield break;
            }

			if (www.error.Contains("timed out"))
			{
				// Passing DelateAccount makes Retry repeat the delete rather than the default
				// profile request.
				ShowTimeoutPopup(DelateAccount);
			}
            else
                ShowTimeoutPopup(DelateAccount);
        }

        loaddingPage.SetActive(false);
	}


	void OnLogoutClicked()
	{
        SoundManager.instance.PlayClick();
        QuitPopup qp = Instantiate(GS.instance.quitPopup, this.transform);
		qp.isLogout = true;
	}

	/// <summary>
	/// Disconnects the socket before clearing the login data, then shows the login page; the
	/// dashboard itself stays active.
	/// </summary>
	public void LogOut()
	{
		Debug.Log("LOGGED OUT");
		GS.instance.DisconnectGlobalSocket();
        GS.instance.ClearLoginData();
		loginPage.SetActive(true);
    }


	void OnLuckySpinSelected()
	{
        SoundManager.instance.PlayClick();
        selectedGame = 0;

        if (luckySpinCheckmark != null)
			luckySpinCheckmark.SetActive(true);

		if (luckySpin1Checkmark != null)
			luckySpin1Checkmark.SetActive(false);

		if (funRollerCheckmark != null)
			funRollerCheckmark.SetActive(false);

		Debug.Log("LuckySpin Selected");
	}

	void OnLuckySpin1Selected()
	{
        SoundManager.instance.PlayClick();
        selectedGame = 1;

        if (luckySpin1Checkmark != null)
			luckySpin1Checkmark.SetActive(true);

		if (luckySpinCheckmark != null)
			luckySpinCheckmark.SetActive(false);

		if (funRollerCheckmark != null)
			funRollerCheckmark.SetActive(false);

		Debug.Log("LuckySpin1 Selected");
	}

	void OnPlayButtonClicked()
	{
        SoundManager.instance.PlayClick();

        if (selectedGame == -1)
		{
			Debug.LogWarning("No game selected! Please select a game first.");
			return;
		}

		// Modes 0 and 1 both load FunTarget and differ only in GS's prefix and path; mode 2 loads
		// FunRoller and returns early.
		if (selectedGame == 0)
		{
			GS.instance.eventStartPoint = "";
			GS.instance.URLEndPoint = "";
			Debug.Log("Playing LuckySpin");
		}
		else if (selectedGame == 1)
		{
			GS.instance.eventStartPoint = "lt1-";
			GS.instance.URLEndPoint = "lt1/";
			Debug.Log("Playing LuckySpin1");
		}

        else if (selectedGame == 2)
        {
            GS.instance.eventStartPoint = "ro-";
            GS.instance.URLEndPoint = "api/roulette/";
            Debug.Log("Playing FunRoller");
			SceneManager.LoadScene("FunRoller");
            return;
        }

        SceneManager.LoadScene("FunTarget");
	}

    void ShowTimeoutPopup(System.Action retry = null)
    {
        GameObject popupObj =
            Instantiate(GS.instance.timeoutPopupPrefab, transform);

        TimeoutPopup popup =
            popupObj.GetComponent<TimeoutPopup>();

        popup.SetMessage(
            "Request Timed Out!\nPlease check your internet and try again."
        );

        // Retry runs the failed call again: the given one, else the profile request.
        popup.onRetry = retry ?? (() =>
        {
            CallGetProfileAPI(GS.instance.loginData.token);
        });
    }

    /// <summary>
    /// Searches depth first: each child is tested before its own descendants, and the first match
    /// in sibling order wins. The parent itself is never compared, and the method returns null when
    /// nothing matches.
    /// </summary>
    Transform FindChildRecursive(Transform parent, string childName)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);

            if (child.name == childName)
            {
                return child;
            }

            Transform found = FindChildRecursive(child, childName);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    void OnFunRollerSelected()
    {
        SoundManager.instance.PlayClick();
        // Mirrors the other two selectors: the chosen checkmark is shown and the other two are
        // hidden.
        selectedGame = 2;

        if (funRollerCheckmark != null)
            funRollerCheckmark.SetActive(true);

        if (luckySpinCheckmark != null)
            luckySpinCheckmark.SetActive(false);

        if (luckySpin1Checkmark != null)
            luckySpin1Checkmark.SetActive(false);

        Debug.Log("FunRoller Selected");
    }

}
