/*
 * Coordinates the FunTarget scene. Start gathers the other managers from their singletons, wires
 * the Take, Bet OK, Cancel and Previous Bid buttons to handlers here, requests the profile and
 * winning balance, and starts a coroutine that gives every Button it finds a click sound. Update
 * maps F11 to a fullscreen toggle and Space to Take. The isWindowsFullscreen flag is shared by the
 * toggle and the focus handler, which hide or show the Windows taskbar through user32 calls.
 * Destroy and quit show the taskbar again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;

public class FunTargetManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; an instance that wakes later replaces an earlier one.
    /// </summary>
    public static FunTargetManager instance;

    /// <summary>
    /// This class only clears it, in SpinCompleted.
    /// </summary>
    internal bool isWheelSpinning = false;

    // FunTarget-specific managers
    [HideInInspector] public FunTargetUIManager uiManager;
    [HideInInspector] public FunTargetBetManager FunTargetBetManager;
    [HideInInspector] public FunTargetWheelManager FunTargetWheelManager;
    [HideInInspector] public FunTargetApiManager apiManager;
    /// <summary>
    /// Start does not look this one up, unlike the three manager fields above, so it must be
    /// assigned in the Inspector. CheckPreviousBid skips the last-bid request while it is null.
    /// </summary>
    public FunTargetSocketManager FunTargetSocketManager;

    // Windows fullscreen state
    private bool isWindowsFullscreen = false;

    // Audio clip for new buttons
    [Header("Audio Settings")]
    [SerializeField] private AudioClip newButtonClickSound;

    // Windows API functions
    [DllImport("user32.dll", SetLastError = true)]
    static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    const int SW_HIDE = 0;
    const int SW_SHOW = 5;

    private Coroutine buttonWatchCoroutine;

    void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Reading the other singletons here rather than in Awake relies on their Awake having already
    /// run.
    /// </summary>
    void Start()
    {
        // Find managers
        uiManager = FunTargetUIManager.instance;
        FunTargetBetManager = global::FunTargetBetManager.instance;
        FunTargetWheelManager = FindAnyObjectByType<FunTargetWheelManager>();
        apiManager = FunTargetApiManager.instance;

        // Setup button listeners
        if (uiManager != null)
        {
            // Each button is optional. A missing reference just leaves that action without a
            // listener, and only the Previous Bid button logs a warning.
            if (uiManager.takeButton != null)
            {
                uiManager.takeButton.onClick.AddListener(OnTakeClicked);
            }

            if (uiManager.betOkButton != null)
            {
                uiManager.betOkButton.onClick.AddListener(BetOk);
            }

            if (uiManager.cancelBetButton != null)
            {
                uiManager.cancelBetButton.onClick.AddListener(CancelBet);
            }

            if (uiManager.previousBidButton != null)
            {
                uiManager.previousBidButton.onClick.AddListener(CheckPreviousBid);
                Debug.Log("✓ Previous Bid Button listener added successfully");
            }
            else
            {
                Debug.LogWarning("⚠ previousBidButton is NOT assigned in FunTargetUIManager Inspector!");
            }
        }

        // API calls for FunTarget
        if (apiManager != null)
        {
            // Both requests go out once per scene start. The socket manager requests the winning
            // balance again after a round_won balance update.
            apiManager.CallGetProfile();
            apiManager.CallWinningBalanceAPI();
        }

        // Initialize Windows fullscreen state
        isWindowsFullscreen = Screen.fullScreen;

        // Assign custom click sound to SoundManager if available
        if (SoundManager.instance != null && newButtonClickSound != null)
        {
            SoundManager.instance.funTargetClick = newButtonClickSound;
        }

        // Start watching for all button clicks
        buttonWatchCoroutine = StartCoroutine(WatchAndRegisterButtonClicks());
    }

    #region Callback Methods

    public void SpinCompleted()
    {
        isWheelSpinning = false;
    }

    #endregion

    #region Button Click Methods

    /// <summary>
    /// Clears the board through the bet manager without contacting the server.
    /// </summary>
    public void CancelBet()
    {
        // Play click sound
        if (SoundManager.instance != null)
        {
            SoundManager.instance.PlayClick();
        }

        if (FunTargetBetManager != null)
        {
            FunTargetBetManager.ResetAllBetButtons();
        }
    }

    public void BetOk()
    {
        // Play click sound
        if (SoundManager.instance != null)
        {
            SoundManager.instance.PlayClick();
        }

        if (FunTargetBetManager != null)
        {
            if (uiManager != null && uiManager.previousBidButton != null)
            {
                uiManager.previousBidButton.gameObject.SetActive(false);
            }

            // An empty betData list means nothing is on the board: the player gets a toast,
            // nothing is saved and no bid is sent.
            if (FunTargetBetManager.betData.Count <= 0)
            {
                EasyUI.Toast.Toast.Show("Please select at least one bet!", 1.5f);
                Debug.LogWarning("? Bet Amount should be greater than 0");
                return;
            }

            // The board is saved as the previous bet before the bid request, and the save happens
            // even when apiManager is null.
            FunTargetBetManager.SavePreviousBet();

            if (apiManager != null)
            {
                apiManager.CallPlaceBid(FunTargetBetManager.betData);
            }
        }
    }

    /// <summary>
    /// The restore happens in two steps. The highlight and button changes run at once, and the
    /// actual bets arrive later in the socket manager's userLastBidResponse handler, which only
    /// fills an empty board.
    /// </summary>
    public void CheckPreviousBid()
    {
        // Play click sound
        if (SoundManager.instance != null)
        {
            SoundManager.instance.PlayClick();
        }

        Debug.Log("Check Previous Bid Clicked");

        // Show previous bet highlight on board
        if (FunTargetBetManager != null)
        {
            FunTargetBetManager.ShowPreviousBetHighlight();
        }

        // Enable Bet OK button
        if (uiManager != null)
        {
            // Bet OK is shown and enabled so the restored bets can be submitted; the new-round
            // handler hides it while the previous-bid option is offered.
            uiManager.betOkButton.gameObject.SetActive(true);
            uiManager.betOkButton.interactable = true;

            // Hide previous bid button temporarily
            if (uiManager.previousBidButton != null)
            {
                uiManager.previousBidButton.gameObject.SetActive(false);
            }
        }

        // Call user's last bid from socket
        if (FunTargetSocketManager != null)
        {
            FunTargetSocketManager.GetUserLastBid();
        }
    }

    public void OnTakeClicked()
    {
        // Play click sound
        if (SoundManager.instance != null)
        {
            SoundManager.instance.PlayTake();
        }

        // Apply pending winning coins to total before claiming
        if (uiManager != null && uiManager.currentPendingWinningCoins > 0)
        {
            // Pending winnings move into the on-screen total before the claim request. For
            // example, a total of 500 with 120 pending shows 620 and a winnings display of 0. The
            // claim call below goes out even when nothing was pending.
            uiManager.currentTotalCoins += uiManager.currentPendingWinningCoins;
            uiManager.UpdateTotalCoins(uiManager.currentTotalCoins);
            uiManager.UpdateWinningCoins(0);
        }

        // Call claim API
        if (apiManager != null)
        {
            apiManager.CallClaimWinnings();
        }
    }

    #endregion

    // Update is called once per frame
    void Update()
    {
        // Detect F11 key press for Windows fullscreen toggle
        if (Input.GetKeyDown(KeyCode.F11))
        {
            ToggleWindowsFullscreen();
        }

        if (Input.GetKeyDown(KeyCode.Space))
        {
            if (uiManager != null && uiManager.takeButton != null)
            {
                // Space only counts as Take while the button is active in the hierarchy and
                // interactable, so the key cannot claim when a click could not.
                if (uiManager.takeButton.gameObject.activeInHierarchy && uiManager.takeButton.interactable)
                {
                    OnTakeClicked();
                }
            }
        }

    }

    /// <summary>
    /// Toggle between Windows fullscreen and normal window
    /// </summary>
    private void ToggleWindowsFullscreen()
    {
        isWindowsFullscreen = !isWindowsFullscreen;

        Resolution res = Screen.currentResolution;

        // Falls back to the display's native size when the current resolution reports a zero
        // dimension.
        int w = res.width > 0 ? res.width : Display.main.systemWidth;
        int h = res.height > 0 ? res.height : Display.main.systemHeight;

        if (isWindowsFullscreen)
        {
            // The taskbar is hidden before switching to exclusive fullscreen. On the way back it
            // is shown only after fullscreen is left.
            HideWindowsTaskbar(true);
            Screen.SetResolution(w, h, FullScreenMode.ExclusiveFullScreen);
            Screen.fullScreen = true;
        }
        else
        {
            Screen.fullScreen = false;
            HideWindowsTaskbar(false);

            if (GS.instance != null)
            {
                GS.instance.ApplyWindowsStartupWindowMode();
            }
            else
            {
                Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
            }
        }
    }
    /// <summary>
    /// Losing focus always brings the taskbar back so other windows are usable. Regaining focus
    /// hides it again only while the toggle flag says fullscreen.
    /// </summary>
    private void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus)
        {
            HideWindowsTaskbar(false);
        }
        else
        {
            if (isWindowsFullscreen)
            {
                HideWindowsTaskbar(true);
            }
        }
    }
    void OnDestroy()
    {
        // Restoring the taskbar here means leaving the scene in fullscreen does not leave it
        // hidden.
        HideWindowsTaskbar(false);

        if (buttonWatchCoroutine != null)
        {
            StopCoroutine(buttonWatchCoroutine);
            buttonWatchCoroutine = null;
        }
    }

    void OnApplicationQuit()
    {
        HideWindowsTaskbar(false);
    }

    /// <summary>
    /// Hide or Show Windows Taskbar
    /// </summary>
    private void HideWindowsTaskbar(bool hide)
    {
        // Shell_TrayWnd is the main Windows taskbar and Shell_SecondaryTrayWnd the taskbar on
        // additional monitors. FindWindow returns IntPtr.Zero when one does not exist, and that
        // window is then skipped.
        IntPtr hwnd = FindWindow("Shell_TrayWnd", null);
        if (hwnd != IntPtr.Zero)
        {
            ShowWindow(hwnd, hide ? SW_HIDE : SW_SHOW);
        }

        IntPtr hwndSecondary = FindWindow("Shell_SecondaryTrayWnd", null);
        if (hwndSecondary != IntPtr.Zero)
        {
            ShowWindow(hwndSecondary, hide ? SW_HIDE : SW_SHOW);
        }
    }

    // ==================== GLOBAL BUTTON CLICK SOUND SYSTEM ====================

    private HashSet<Button> registeredButtons = new HashSet<Button>();

    /// <summary>
    /// Continuously watch for new buttons and register them
    /// </summary>
    private IEnumerator WatchAndRegisterButtonClicks()
    {
        // Rescans every 0.2 seconds with no exit condition; the loop runs until OnDestroy stops
        // it.
        while (true)
        {
            // Without an inactive-objects flag this returns only active buttons, so a button shown
            // later is picked up by the first scan after it activates.
            Button[] allButtons = FindObjectsByType<Button>(FindObjectsSortMode.None);

            foreach (var btn in allButtons)
            {
                // The registeredButtons set gives each button exactly one sound listener, however
                // many scans see it.
                if (btn != null && !registeredButtons.Contains(btn))
                {
                    registeredButtons.Add(btn);

                    btn.onClick.AddListener(() =>
                    {
                        PlayNewButtonClickSound();
                    });
                }
            }

            yield return new WaitForSeconds(0.2f);
        }
    }

    private void PlayNewButtonClickSound()
    {
        if (SoundManager.instance != null)
        {
            SoundManager.instance.PlayClick();
        }
    }
}
