/*
 * Drives the top-bar and message UI of a timed betting round: other code pushes coin totals, a
 * server countdown and recent winning numbers through the public Update methods, which write them
 * into the text fields. A static instance set in Awake gives callers access. The timer update also
 * chooses the bottom message and starts or stops a repeating sprite blink, which shares the
 * isTimerBlinkOn flag with ToggleTimerBackground. The exit button opens a quit popup over the
 * nearest canvas.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System;
using TMPro;
using EasyUI.Toast;

public class FunTargetUIManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it holds the most recently awakened manager.
    /// </summary>
    public static FunTargetUIManager instance;

    [Header("Top Bar UI")]
    public TMP_Text timerValueText;
    public TMP_Text scoreValueText;
    public TMP_Text winningCoinsText;

    [Header("Action Buttons")]
    public Button takeButton;
    public Button betOkButton;
    public Button cancelBetButton;
    public Button previousBidButton;
    public Button exitButton;

    [Header("Overlays & Messages")]
    public GameObject loadingPage;
    public Text bottomMessageText;

    [Header("Timer Settings")]
    public Image timerBackgroundImage;
    public Sprite timerNormalSprite;
    public Sprite timerWarningSprite;
    public float timerBlinkSpeed = 0.3f;
    /// <summary>
    /// Decides which sprite the next blink tick shows, and is flipped on every tick.
    /// </summary>
    private bool isTimerBlinkOn = false;

    [Header("Last Win Rounds")]
    public List<TMP_Text> lastWinRounds = new List<TMP_Text>();

    [HideInInspector] public long currentTotalCoins;
    [HideInInspector] public long currentPendingWinningCoins;

    void Awake()
    {
        instance = this;
    }

    void Start()
    {
        exitButton.onClick.AddListener(OnExitClicked);

        if (previousBidButton != null) previousBidButton.gameObject.SetActive(false);
        if (lastWinRounds != null)
        {
            foreach (var item in lastWinRounds)
            {
                if (item != null) item.text = "";
            }
        }
    }

    public void OnExitClicked()
    {
        SoundManager.instance.PlayClick();
        // Falls back to this transform when there is no exit button or enclosing canvas, so the
        // popup always gets a parent.
        Transform popupParent = transform;
        if (exitButton != null)
        {
            Canvas parentCanvas = exitButton.GetComponentInParent<Canvas>();
            if (parentCanvas != null)
            {
                popupParent = parentCanvas.transform;
            }
        }
        QuitPopup popup = Instantiate(GS.instance.quitPopup, popupParent);
        popup.isExit = true;
        // Moving it last among its siblings draws it above the rest of the canvas.
        popup.transform.SetAsLastSibling();
    }

    public void UpdateTotalCoins(long coins)
    {
        currentTotalCoins = coins;
        if (scoreValueText != null)
        {
            scoreValueText.text = coins.ToString();
        }
    }

    public void UpdateWinningCoins(long coins)
    {
        currentPendingWinningCoins = coins;
        if (winningCoinsText != null)
        {
            winningCoinsText.text = FormatNumber(coins);
        }
    }

    public void UpdateServerTimer(int serverTimeLeft)
    {
        int minutes = serverTimeLeft / 60;
        int seconds = serverTimeLeft % 60;
        timerValueText.text = string.Format("{0:00}:{1:00}", minutes, seconds);

        // For example, 75 shows "01:15" with the minimum-bet message, 5 shows "Bet Time is Over",
        // and 0 or a negative value hides the message.
        if (serverTimeLeft > 10)
        {
            bottomMessageText.gameObject.SetActive(true);
            bottomMessageText.text = "Your minimum bet is 1";
            bottomMessageText.color = Color.black;
        }
        else if (serverTimeLeft > 0 && serverTimeLeft <= 10)
        {
            bottomMessageText.gameObject.SetActive(true);
            bottomMessageText.text = "Bet Time is Over";
            bottomMessageText.color = Color.black;
        }
        else
        {
            bottomMessageText.text = "";
            bottomMessageText.gameObject.SetActive(false);
        }

        // Blinking runs only from 15 down to 11. Each call cancels and restarts the repeat with no
        // delay, so every server update starts a fresh cycle. Any other value stops the blink and
        // restores the normal sprite.
        if (serverTimeLeft <= 15 && serverTimeLeft > 10)
        {
            CancelInvoke("ToggleTimerBackground");
            InvokeRepeating("ToggleTimerBackground", 0f, timerBlinkSpeed);
        }
        else
        {
            CancelInvoke("ToggleTimerBackground");
            if (timerBackgroundImage != null && timerNormalSprite != null)
            {
                timerBackgroundImage.sprite = timerNormalSprite;
            }
        }
    }

    private void ToggleTimerBackground()
    {
        if (timerBackgroundImage == null) return;
        // Shows the warning sprite while the flag is set and then flips the flag, so successive
        // ticks alternate.
        timerBackgroundImage.sprite = isTimerBlinkOn ? timerWarningSprite : timerNormalSprite;
        isTimerBlinkOn = !isTimerBlinkOn;
    }

    public void ShowLoading(bool show)
    {
        if (loadingPage != null)
        {
            loadingPage.SetActive(show);
        }
    }

    /// <summary>
    /// Skips leading zeros up to the first nonzero entry, then keeps only values 0 through 9 in
    /// order. For example, {0,0,3,0,12,7} gives 3,0,7. Slots past the kept count are cleared, and
    /// winners past the slot count are dropped.
    /// </summary>
    public void UpdateLastWinRounds(int[] winners)
    {
        List<int> filteredWinners = new List<int>();
        if (winners != null)
        {
            bool startFiltering = false;
            for (int i = 0; i < winners.Length; i++)
            {
                if (!startFiltering && winners[i] != 0)
                {
                    startFiltering = true;
                }
                if (startFiltering)
                {
                    if (winners[i] >= 0 && winners[i] <= 9)
                    {
                        filteredWinners.Add(winners[i]);
                    }
                }
            }
        }

        for (int i = 0; i < lastWinRounds.Count; i++)
        {
            if (lastWinRounds[i] == null) continue;
            if (i < filteredWinners.Count)
            {
                lastWinRounds[i].text = filteredWinners[i].ToString();
            }
            else
            {
                lastWinRounds[i].text = "";
            }
        }
    }
    public static string FormatNumber(long num)
    {
        // Float division with "0.#" keeps one optional decimal. For example, 12345 gives "12.3K",
        // 2500000 gives "2.5M", and 9999 stays "9999" because K starts at 10000.
        if (num >= 1_000_000_000)
            return (num / 1_000_000_000f).ToString("0.#") + "B";
        else if (num >= 1_000_000)
            return (num / 1_000_000f).ToString("0.#") + "M";
        else if (num >= 10_000)
            return (num / 1_000f).ToString("0.#") + "K";
        else
            return num.ToString();
    }
}
