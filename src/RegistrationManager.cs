/*
 * Drives a registration form: Start wires the buttons and masks both password fields, and every
 * time the object is enabled the fields and error texts are cleared. A register request, from the
 * button or keypad Enter, checks all four inputs, and only when every check passes does it start a
 * coroutine that posts a JSON body to the server's register endpoint. On success the email and
 * returned access token are saved through GS and the token is handed to dashManager to fetch the
 * profile. On failure the loading page is hidden and a duplicate-email reply is shown under the
 * email field.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.Networking;

public class RegistrationManager : MonoBehaviour
{
    [SerializeField] public DashManager dashManager;
    [SerializeField] public InputField mobileInput;
    [SerializeField] public InputField emailInput;
    [SerializeField] public InputField passwordInput;
    [SerializeField] public InputField confirmPasswordInput;
    [SerializeField] public Text mobileError;
    [SerializeField] public Text emailError;
    [SerializeField] public Text passwordError;
    [SerializeField] public Text confirmPasswordError;
    [SerializeField] public Button registerButton;
    [SerializeField] public Button backButton;

    [SerializeField] public Button passwordEyeButton;
    [SerializeField] public Button confirmPasswordEyeButton;

    [SerializeField] public Image passwordEyeImage;
    [SerializeField] public Image confirmPasswordEyeImage;

    [SerializeField] public Sprite eyeOpenSprite;
    [SerializeField] public Sprite eyeCloseSprite;

    /// <summary>
    /// Both flags start false to match the Password content type set in Start, and each eye button
    /// flips only its own flag.
    /// </summary>
    private bool showPassword;
    private bool showConfirmPassword;

    void Start()
    {
       
        registerButton.onClick.AddListener(OnRegisterClicked);
        backButton.onClick.AddListener(OnBackClicked);

        passwordEyeButton.onClick.AddListener(TogglePassword);
        confirmPasswordEyeButton.onClick.AddListener(ToggleConfirmPassword);

        // Masking here keeps the fields in step with the false flags, and ForceLabelUpdate redraws
        // the text with the new content type.
        passwordInput.contentType = InputField.ContentType.Password;
        confirmPasswordInput.contentType = InputField.ContentType.Password;
        passwordInput.ForceLabelUpdate();
        confirmPasswordInput.ForceLabelUpdate();
    }

    void Update()
    {
         

        // Only the keypad Enter key is checked here, not the main Return key; it goes through the
        // same path as the button, so the click sound and validation run too.
        if (Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            OnRegisterClicked();
        }

    }

    /// <summary>
    /// OnEnable runs each time the page is shown again, so input and messages from an earlier visit
    /// are cleared; the eye flags and sprites are not reset.
    /// </summary>
    private void OnEnable()
    {
        ClearFields();
        ClearErrors();
    }

    void ClearFields()
    {
        mobileInput.text = "";
        emailInput.text = "";
        passwordInput.text = "";
        confirmPasswordInput.text = "";
    }


    void ClearErrors()
    {
        mobileError.text = "";
        emailError.text = "";
        passwordError.text = "";
        confirmPasswordError.text = "";
    }

    void OnBackClicked()
    {
        SoundManager.instance.PlayClick();
        Debug.Log("Back clicked!");
        // Showing the login page before hiding this object matters because deactivating the object
        // stops this script's own code from running further.
        dashManager.loginPage.SetActive(true);
        this.gameObject.SetActive(false);
    }

    void TogglePassword()
    {
        SoundManager.instance.PlayClick();
        showPassword = !showPassword; // 🔁 Toggle state update

        if (showPassword)
        {
            // 👁 Eye OPEN → Show Password
            passwordInput.contentType = InputField.ContentType.Standard;
            passwordEyeImage.sprite = eyeOpenSprite;   // Eye open image
        }
        else
        {
            // 👁 Eye CLOSED → Hide Password
            passwordInput.contentType = InputField.ContentType.Password;
            passwordEyeImage.sprite = eyeCloseSprite;  // Eye close image
        }

        // UI Refresh for proper text visibility
        passwordInput.ForceLabelUpdate();
    }

    void ToggleConfirmPassword()
    {
        SoundManager.instance.PlayClick();
        showConfirmPassword = !showConfirmPassword; // 🔁 Toggle state update

        if (showConfirmPassword)
        {
            // 👁 Eye OPEN → Show Confirm Password
            confirmPasswordInput.contentType = InputField.ContentType.Standard;
            confirmPasswordEyeImage.sprite = eyeOpenSprite;  // Eye open image
        }
        else
        {
            // 👁 Eye CLOSED → Hide Confirm Password
            confirmPasswordInput.contentType = InputField.ContentType.Password;
            confirmPasswordEyeImage.sprite = eyeCloseSprite;  // Eye close image
        }

        // UI Refresh
        confirmPasswordInput.ForceLabelUpdate();
    }

    void OnRegisterClicked()
    {
        SoundManager.instance.PlayClick();
        // Errors are cleared first so only this attempt's messages show, and each field is checked
        // on its own rather than stopping at the first failure, so all problems appear at once.
        ClearErrors();

        string mobile = mobileInput.text.Trim();
        string email = emailInput.text.Trim();
        // Unlike mobile and email the passwords are not trimmed, so leading or trailing spaces
        // count toward the length and the match.
        string pass = passwordInput.text;
        string cpass = confirmPasswordInput.text;

        bool isValid = true;

        if (string.IsNullOrEmpty(mobile))
        {
            mobileError.text = "Please enter mobile number";
            isValid = false;
        }
        else if (!Regex.IsMatch(mobile, @"^[0-9]{10}$"))
        {
            mobileError.text = "Please enter 10-digit mobile number";
            isValid = false;
        }

        if (string.IsNullOrEmpty(email))
        {
            emailError.text = "Please enter email ID";
            isValid = false;
        }
        else if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
        {
            emailError.text = "Please enter valid email ID";
            isValid = false;
        }

        if (string.IsNullOrEmpty(pass))
        {
            passwordError.text = "Please enter password";
            isValid = false;
        }
        else if (pass.Length < 6)
        {
            passwordError.text = "Please enter atleast 6 characters password";
            isValid = false;
        }

        if (string.IsNullOrEmpty(cpass))
        {
            confirmPasswordError.text = "Please enter confirm password";
            isValid = false;
        }
        else if (cpass != pass)
        {
            confirmPasswordError.text = "Password must be match";
            isValid = false;
        }

        if (!isValid) return;
        
        StartCoroutine(RegisterAPI(mobile, email, pass));
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is not
    /// doubled again: a"b becomes a\"b. Null becomes an empty string.
    /// </summary>
    static string EscapeJson(string value)
    {
        if (value == null) return "";
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    IEnumerator RegisterAPI(string mobile, string email, string password)
    {
       
        // Without connectivity the alert popup is parented to this object and nothing is sent; the
        // loading page is never shown on this path.
        if (!GS.instance.IsInternetAvailable())
        {
            Instantiate(GS.instance.InternetAlertPopup, transform);
            yield break;
        }
        
        // The failure branches hide the loading page again; the success branch does not hide it
        // here.
        dashManager.loaddingPage.SetActive(true);
        // The base URL is joined with no separator, so it has to end with a slash.
        string url = GS.instance.URL + "api/users/register";

        // Unique device ID
        string deviceId = SystemInfo.deviceUniqueIdentifier;

        string json =
            "{\"mobile\":\"" + EscapeJson(mobile) +
            "\",\"email\":\"" + EscapeJson(email) +
            "\",\"password\":\"" + EscapeJson(password) +
            "\",\"deviceId\":\"" + EscapeJson(deviceId) + "\"}";

        byte[] bodyRaw = Encoding.UTF8.GetBytes(json);

        using UnityWebRequest www = new UnityWebRequest(url, "POST");
        www.uploadHandler = new UploadHandlerRaw(bodyRaw);
        www.downloadHandler = new DownloadHandlerBuffer();
        www.SetRequestHeader("Content-Type", "application/json");

        yield return www.SendWebRequest();

        // HTTP error statuses land in the else branch, where the response body is still readable
        // through the download handler.
        if (www.result == UnityWebRequest.Result.Success)
        {
            Debug.Log("✔ Registration Success");
        
            // The reply is read as LoginResult and only data.accessToken is used from it.
            LoginResult rs = JsonUtility.FromJson<LoginResult>(www.downloadHandler.text);
        
            string token = rs.data.accessToken;
            Debug.Log("🔥 TOKEN received");

            // Save user login state

            GS.instance.SaveLoginData(email, token);
            
            dashManager.CallGetProfileAPI(token);


        }
        else
        {
            Debug.LogError("SERVER RESPONSE → " + www.downloadHandler.text);
            
            // Session expired check
            if (GS.instance.CheckSessionExpired(www))
            {
                dashManager.loaddingPage.SetActive(false);
                yield break;
            }
            
            // A case-sensitive substring search of the raw body; any other server error shows no
            // field message, only the log line above.
            if (www.downloadHandler.text.Contains("Email already exists"))
            {
                emailError.text = "Email already exists!";
            }

            dashManager.loaddingPage.SetActive(false); 
        }
    }
}
