using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SocketIOClient;
using SocketIOClient.Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

/// <summary>
/// Global settings and session, kept across scenes. The first instance survives scene loads, and
/// any later copy destroys its own GameObject.
/// </summary>
public class GS : MonoBehaviour
{
    public static GS instance;

    [Header("Server")]
    public string URL;
    [HideInInspector] public string URLEndPoint;
    [HideInInspector] public string eventStartPoint;

    [Header("Saved Login")]
    public LoginData loginData;
    public string savedLoginJson;

    [Header("Popups")]
    public GameObject InternetAlertPopup;
    public QuitPopup quitPopup;
    public GameObject timeoutPopupPrefab;
    public GameObject forceLogoutPopupPrefab;

    const string LoginKey = "token";

    private SocketIOUnity socket;
    /// <summary>
    /// Socket.IO callbacks run off the main thread, so they are queued here and run in Update.
    /// </summary>
    readonly ConcurrentQueue<Action> mainThreadActions = new ConcurrentQueue<Action>();

    void Awake()
    {
        if (instance == null)
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
            return;
        }

        // The saved login is the JSON of LoginData; without one, an empty LoginData keeps
        // loginData.token readable.
        savedLoginJson = PlayerPrefs.GetString(LoginKey, "");
        loginData = string.IsNullOrEmpty(savedLoginJson) ? new LoginData() : JsonUtility.FromJson<LoginData>(savedLoginJson);

        ApplyWindowsStartupWindowMode();
    }

    void Update()
    {
        while (mainThreadActions.TryDequeue(out var action))
        {
            action?.Invoke();
        }
    }

    void OnDestroy()
    {
        if (instance == this) DisconnectGlobalSocket();
    }

    public bool IsInternetAvailable()
    {
        return Application.internetReachability != NetworkReachability.NotReachable;
    }

    public void SaveLoginData(string email, string token)
    {
        loginData = new LoginData { email = email, token = token };
        savedLoginJson = JsonUtility.ToJson(loginData);
        PlayerPrefs.SetString(LoginKey, savedLoginJson);
        PlayerPrefs.Save();
    }

    public void ClearLoginData()
    {
        loginData = new LoginData();
        savedLoginJson = "";
        PlayerPrefs.DeleteKey(LoginKey);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// One socket for the whole session; it only listens for a sign-in from another device.
    /// </summary>
    public async void ConnectGlobalSocket()
    {
        if (socket != null) return;

        socket = new SocketIOUnity(new Uri(URL), new SocketIOOptions
        {
            Transport = SocketIOClient.Transport.TransportProtocol.WebSocket,
            Reconnection = true,
            ReconnectionAttempts = 9999,
            ReconnectionDelay = 2000,
            Auth = new Dictionary<string, object>
            {
                { "token", loginData.token }
            }
        });
        socket.JsonSerializer = new NewtonsoftJsonSerializer();

        socket.On("device-forceLogout", (response) =>
        {
            try
            {
                var data = response.GetValue<ForceLogoutData>(0);
                if (data.forceLogout)
                {
                    mainThreadActions.Enqueue(() => ShowForceLogout(data.message));
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("Error parsing device-forceLogout in GS: " + ex.ToString());
            }
        });

        try
        {
            await socket.ConnectAsync();
            Debug.Log("🟢 Global socket connected.");
        }
        catch (Exception ex)
        {
            Debug.LogError("Global socket connection failed: " + ex.Message);
        }
    }

    void ShowForceLogout(string message)
    {
        // A table scene has a socket of its own that shows the same popup.
        if (FindAnyObjectByType<FunTargetSocketManager>() != null) return;

        Debug.LogWarning("⛔ Logged in from a new device! " + message);
        if (forceLogoutPopupPrefab != null)
        {
            GameObject popupObj = Instantiate(forceLogoutPopupPrefab, transform);
            popupObj.SetActive(true);
            popupObj.AddComponent<ForceLogoutUIManager>().Init(message);
        }
        else
        {
            EasyUI.Toast.Toast.Show(message, 3f);
            ExecuteForceLogout();
        }
    }

    public async void DisconnectGlobalSocket()
    {
        if (socket == null) return;

        SocketIOUnity oldSocket = socket;
        socket = null;
        try
        {
            if (oldSocket.Connected)
            {
                await oldSocket.DisconnectAsync();
            }
            oldSocket.Dispose();
        }
        catch (Exception ex)
        {
            Debug.LogWarning("Global socket disconnect error: " + ex.Message);
        }
    }

    /// <summary>
    /// A 401 means the token is no longer valid (signed in on another device, or forgotten by the
    /// server): the player is logged out, and the caller only hides its loading state.
    /// </summary>
    public bool CheckSessionExpired(UnityWebRequest www)
    {
        if (www.responseCode != 401) return false;

        Debug.LogWarning("⛔ Session expired → " + www.downloadHandler?.text);
        EasyUI.Toast.Toast.Show("Session expired! Please login again.", 2f);
        ExecuteForceLogout();
        return true;
    }

    public void ExecuteForceLogout()
    {
        DisconnectGlobalSocket();
        ClearLoginData();
        // DashManager shows the login page when no login is saved.
        SceneManager.LoadScene("Dash");
    }

    public void ApplyWindowsStartupWindowMode()
    {
        Screen.fullScreen = false;
        Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
    }
}
