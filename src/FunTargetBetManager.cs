/*
 * Tracks the player's bets on ten slot buttons: chip selection, local balance deduction, per-slot
 * totals, highlights of the previous round and a blinking winning slot. Start wires the chip and
 * slot buttons, and both slot clicks and number keys go through SelectBetNum. SelectBetNum takes
 * each bet from FunTargetUIManager.currentTotalCoins and adds it to betData and the slot text,
 * while ResetAllBetButtons refunds the total and clears both. Slot index i shows the number (i +
 * 1) % 10, which FunTargetApiManager shifts to when sending, and which StartWinningButtonBlink and
 * Update shift back from. Slot sprites are shared state: the selected, non-selected,
 * previous-highlight and blink routines each restore them by checking betData.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;
using EasyUI.Toast;

/// <summary>
/// bidNumber -1 means no slot is assigned; the constructor sets the same defaults as the field
/// initializers.
/// </summary>
[System.Serializable]
public class BetData
{
    public int bidNumber = -1;
    public int amount = 0;
    public BetData()
    {
        bidNumber = -1;
        amount = 0;
    }
}
public class FunTargetBetManager : MonoBehaviour
{
    public static FunTargetBetManager instance;
    /// <summary>
    /// Gate read by SelectBetNum and the keyboard handler; FunTargetApiManager sets it false after
    /// a successful bid.
    /// </summary>
    [Header("Bet System States")]
    public bool isCanBet = false;
    /// <summary>
    /// Stored under the PlayerPrefs key "CurrentBetAmount"; after InitializeBetButtons it is always
    /// a value in betAmounts.
    /// </summary>
    public int currentBetAmount;

    /// <summary>
    /// Index-aligned with betAmountButtons: chip button i selects betAmounts[i].
    /// </summary>
    public int[] betAmounts = { 1, 10, 50, 100, 500, 1000, 5000 };

    [Header("Bet Buttons (1, 10, 50...)")]
    public List<Button> betAmountButtons = new List<Button>();

    /// <summary>
    /// Button i is slot i, and it pairs with betAmountText[i] and BetData.bidNumber i.
    /// </summary>
    [Header("Bet Slot Buttons (0-9)")]
    public List<Button> betValueButtons = new List<Button>();

    public Sprite SelectedBetAmountSprite;
    public Sprite nonSelectedBetAmountSprite;

    /// <summary>
    /// Each text holds the running amount on its slot, and SelectBetNum parses it back as the
    /// amount before the new chip is added.
    /// </summary>
    public List<Text> betAmountText = new List<Text>();
    public Text totalBetAmountText;

    /// <summary>
    /// At most one entry per slot, since SelectBetNum updates an existing entry rather than adding
    /// a second one.
    /// </summary>
    [Header("Bet Data")]
    public List<BetData> betData = new List<BetData>();
    /// <summary>
    /// Filled with copies of betData by FunTargetApiManager after a successful bid.
    /// </summary>
    public List<BetData> submittedBetData = new List<BetData>();

    /// <summary>
    /// Private copy made by SavePreviousBet, so it survives later clears of betData.
    /// </summary>
    private List<BetData> previousBetData = new List<BetData>();
    [Header("Previous Bet Highlighting")]
    public Sprite previousBetHighlightSprite;
    private bool isShowingPreviousBet = false;
    private int highlightedBetIndex = -1;

    /// <summary>
    /// -1 when no slot is blinking; ResetAllBetButtons leaves this slot's sprite alone.
    /// </summary>
    private int winningBlinkIndex = -1;

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        InitializeBetButtons();
    }

    private void InitializeBetButtons()
    {
        // A stored amount that is no longer in the list falls back to the first chip; for example,
        // a stored 20 becomes 1.
        currentBetAmount = PlayerPrefs.GetInt("CurrentBetAmount", betAmounts[0]);

        // Validate if stored bet amount is in allowed list
        bool isValid = false;
        for (int i = 0; i < betAmounts.Length; i++)
        {
            if (betAmounts[i] == currentBetAmount)
            {
                isValid = true;
                break;
            }
        }
        if (!isValid && betAmounts.Length > 0)
        {
            currentBetAmount = betAmounts[0];
        }

        for (int i = 0; i < betAmountButtons.Count; i++)
        {
            // Each lambda captures its own copy of the index, not the shared loop variable.
            int index = i;
            betAmountButtons[i].onClick.AddListener(() => OnBetAmountClicked(index));
        }

        for (int i = 0; i < betValueButtons.Count; i++)
        {
            int index = i;
            betValueButtons[i].onClick.AddListener(() => SelectBetNum(index));
        }

        UpdateBetUI();
    }

    void OnBetAmountClicked(int index)
    {

        // Protects against more chip buttons than betAmounts entries.
        if (index < 0 || index >= betAmounts.Length) return;

        if (SoundManager.instance != null) 
        {
            SoundManager.instance.PlayClick();
        }
        currentBetAmount = betAmounts[index];
        PlayerPrefs.SetInt("CurrentBetAmount", currentBetAmount);

        UpdateBetUI();
    }

    void UpdateBetUI()
    {
        for (int i = 0; i < betAmountButtons.Count; i++)
        {
            if (i < betAmounts.Length && betAmounts[i] == currentBetAmount)
            {
                // The selected chip is marked only by its 1.2 scale; every other chip is reset to
                // 1.
                betAmountButtons[i].transform.localScale = new Vector3(1.2f, 1.2f, 1.2f);
            }
            else
            {
                betAmountButtons[i].transform.localScale = Vector3.one;
            }
        }
    }

    public void SelectBetNum(int i)
    {
        // Any slot press, even while betting is closed, stops the winning blink and removes the
        // previous-bet highlight before the isCanBet check.
        StopWinningButtonBlink();
        ClearPreviousBetHighlight();

        if (!isCanBet) 
        {
            return; 
        }

        // Play Click Sound
        if (SoundManager.instance != null)
        {
            SoundManager.instance.PlayClick();
        }

        // 1. Check Balance
        long currentBalance = 0;
        if (FunTargetUIManager.instance != null)
        {
            currentBalance = FunTargetUIManager.instance.currentTotalCoins;
        }
        // For example, with a balance of 40 and a chip of 50, only the toast appears and nothing
        // changes.
        if (currentBetAmount > currentBalance)
        {
            Toast.Show("Insufficient Balance!", 1.5f);
            return; 
        }

        // 2. Deduct Locally
        if (FunTargetUIManager.instance != null)
        {
            // The deduction is local and shown immediately; the server is charged only when the
            // bets are submitted.
            FunTargetUIManager.instance.currentTotalCoins -= currentBetAmount;
            FunTargetUIManager.instance.scoreValueText.text = FunTargetUIManager.instance.currentTotalCoins.ToString();
        }

        // 3. Update Amount
        if (i >= betAmountText.Count || betAmountText[i] == null)
        {
            Debug.LogError($"[FunTargetBetManager] Missing reference for index {i}! Please make sure you have dragged all 10 'bet Amount [x]' Text components into the 'Bet Amount Text' list on the FunTargetBetManager in the Inspector.");
            return;
        }

        int oldAmount = 0;
        // Text that fails to parse counts as 0.
        int.TryParse(betAmountText[i].text, out oldAmount);

        // For example, a slot showing "10" with a 50 chip becomes 60, and that total is stored in
        // betData as well.
        int expectedAmount = currentBetAmount + oldAmount;

        // 4. Update Text
        betAmountText[i].text = expectedAmount.ToString();

        // 5. Highlight Button
        BetData existingBet = betData.Find(x => x.bidNumber == i);
        betValueButtons[i].image.sprite = SelectedBetAmountSprite;

        // Update the existing BetData or add a new one
        if (existingBet != null)
        {
            existingBet.amount = expectedAmount;
            Debug.Log("Updated BetData for index: " + i);
        }
        else
        {
            BetData newBet = new BetData();
            newBet.bidNumber = i;
            newBet.amount = expectedAmount;
            betData.Add(newBet);
            Debug.Log("Added new BetData for index: " + i);
        }

        // 6. Update Totals
        UpdateTotalBetText();

        if (FunTargetUIManager.instance != null)
        {
            // Once any bet is placed, the OK button appears and the previous-bid button is hidden.
            FunTargetUIManager.instance.betOkButton.gameObject.SetActive(true);
            if (FunTargetUIManager.instance.previousBidButton != null)
            {
                FunTargetUIManager.instance.previousBidButton.gameObject.SetActive(false);
            }
        }
    }


    public void UpdateTotalBetText()
    {
        if (totalBetAmountText != null)
        {
            totalBetAmountText.text = GetTotalBetAmount().ToString();
        }
    }

    /// <summary>
    /// Sums the amounts in betData, so it reflects only unsubmitted bets.
    /// </summary>
    public int GetTotalBetAmount()
    {
        int total = 0;
        foreach (var bet in betData)
        {
            total += bet.amount;
        }
        return total;
    }


    /// <summary>
    /// Toggles all slot buttons together with the shared OK and cancel buttons.
    /// </summary>
    public void ManageBetButtons(bool interactable)
    {
        for (int i = 0; i < betValueButtons.Count; i++)
        {
            betValueButtons[i].interactable = interactable;
        }

        if (FunTargetUIManager.instance != null)
        {
            FunTargetUIManager.instance.betOkButton.interactable = interactable;
            FunTargetUIManager.instance.cancelBetButton.interactable = interactable;
        }
    }



    /// <summary>
    /// Refunds the total of betData to the displayed balance; for example, bets of 10 and 50 add 60
    /// back.
    /// </summary>
    public void ResetAllBetButtons()
    {
        // Refund coins to total balance
        long refundAmount = GetTotalBetAmount();
        if (refundAmount > 0 && FunTargetUIManager.instance != null)
        {
            FunTargetUIManager.instance.currentTotalCoins += refundAmount;
            FunTargetUIManager.instance.scoreValueText.text = FunTargetUIManager.instance.currentTotalCoins.ToString();
        }

        // Clear previous bet highlight and showing state
        isShowingPreviousBet = false;
        highlightedBetIndex = -1;

        // Reset all bet buttons with nonSelectedBetAmountSprite (except winning blink)
        for (int i = 0; i < betValueButtons.Count; i++)
        {
            // Skipping the blinking slot keeps its blink cycle running.
            if (i != winningBlinkIndex)
            {
                betValueButtons[i].image.sprite = nonSelectedBetAmountSprite;
            }

            if (i < betAmountText.Count && betAmountText[i] != null)
            {
                betAmountText[i].text = "0";
            }
        }

        if (totalBetAmountText != null)
        {
            totalBetAmountText.text = "0";
        }

        // betData is cleared last because the refund above reads it through GetTotalBetAmount.
        betData.Clear();
    }

    public void StartWinningButtonBlink(int wheelResult)
    {
        // Reverses the send mapping: a wheel result of 3 blinks slot 2, and 0 blinks slot 9.
        int winningBidIndex = wheelResult == 0 ? 9 : wheelResult - 1;
        winningBlinkIndex = winningBidIndex;

        // Stop any previously running blink safely, then start blinking: white -> nonSelectedBetAmountSprite
        CancelInvoke("ToggleWinningButtonBlink");
        // Toggles immediately and then every 0.4 seconds until StopWinningButtonBlink cancels it.
        InvokeRepeating("ToggleWinningButtonBlink", 0f, 0.4f);
    }

    public void StopWinningButtonBlink()
    {
        CancelInvoke("ToggleWinningButtonBlink");
        // Restores the slot to the selected sprite if it holds a current bet, otherwise to the
        // non-selected sprite.
        if (winningBlinkIndex != -1 && winningBlinkIndex < betValueButtons.Count)
        {
            if (betData.Find(x => x.bidNumber == winningBlinkIndex) != null)
            {
                betValueButtons[winningBlinkIndex].image.sprite = SelectedBetAmountSprite;
            }
            else
            {
                betValueButtons[winningBlinkIndex].image.sprite = nonSelectedBetAmountSprite;
            }
        }
        winningBlinkIndex = -1;
    }

    void ToggleWinningButtonBlink()
    {
        if (winningBlinkIndex == -1 || winningBlinkIndex >= betValueButtons.Count) return;

        // Any sprite other than the non-selected one, such as the previous-bet highlight, counts
        // as on, so the first tick switches it to non-selected.
        if (betValueButtons[winningBlinkIndex].image.sprite == nonSelectedBetAmountSprite)
        {
            betValueButtons[winningBlinkIndex].image.sprite = SelectedBetAmountSprite;
        }
        else
        {
            betValueButtons[winningBlinkIndex].image.sprite = nonSelectedBetAmountSprite;
        }
    }


    /// <summary>
    /// Copies the entries as new objects, so clearing or editing betData later leaves the saved
    /// round unchanged.
    /// </summary>
    public void SavePreviousBet()
    {
        previousBetData.Clear();
        foreach (BetData currentBet in betData)
        {
            BetData bet = new BetData();
            bet.bidNumber = currentBet.bidNumber;
            bet.amount = currentBet.amount;
            previousBetData.Add(bet);
        }
        Debug.Log($"[FunTargetBetManager] Saved {previousBetData.Count} previous bets");
    }

    public void ShowPreviousBetHighlight()
    {
        if (previousBetData.Count == 0)
        {
            Debug.LogWarning("[FunTargetBetManager] No previous bets to display");
            return;
        }

        isShowingPreviousBet = true;

        foreach (BetData prevBet in previousBetData)
        {
            // Out-of-range slots are skipped, and nothing is highlighted while
            // previousBetHighlightSprite is unset.
            if (prevBet.bidNumber >= 0 && prevBet.bidNumber < betValueButtons.Count && previousBetHighlightSprite != null)
            {
                betValueButtons[prevBet.bidNumber].image.sprite = previousBetHighlightSprite;
                highlightedBetIndex = prevBet.bidNumber;
            }
        }

        Debug.Log($"[FunTargetBetManager] Highlighted previous bets");
    }

    public void ClearPreviousBetHighlight()
    {
        // Does nothing unless ShowPreviousBetHighlight ran since the last clear or reset.
        if (!isShowingPreviousBet)
            return;

        isShowingPreviousBet = false;

        foreach (BetData prevBet in previousBetData)
        {
            if (prevBet.bidNumber >= 0 && prevBet.bidNumber < betValueButtons.Count)
            {
                // Slots that hold a bet this round go back to the selected sprite, and the others
                // go back to non-selected.
                if (betData.Find(x => x.bidNumber == prevBet.bidNumber) != null)
                {
                    betValueButtons[prevBet.bidNumber].image.sprite = SelectedBetAmountSprite;
                }
                else
                {
                    betValueButtons[prevBet.bidNumber].image.sprite = nonSelectedBetAmountSprite;
                }
            }
        }

        highlightedBetIndex = -1;
        Debug.Log($"[FunTargetBetManager] Cleared previous bet highlighting");
    }


    private void Update()
    {
        // anyKeyDown skips the ten key checks on frames where no key was pressed.
        if (Input.anyKeyDown && isCanBet)
        {
            for (int i = 0; i <= 9; i++)
            {
                // Num Pad Key or Main Keyboard Number
                KeyCode numPadKey = KeyCode.Keypad0 + i;
                KeyCode mainKey = KeyCode.Alpha0 + i;

                if (Input.GetKeyDown(numPadKey) || Input.GetKeyDown(mainKey))
                {
                    // Matches the numbers shown on the slots: key 1 bets on slot 0, and key 0 bets
                    // on slot 9.
                    int index = (i == 0) ? 9 : i - 1;
                    SelectBetNum(index);
                }
            }
        }
    }
}
