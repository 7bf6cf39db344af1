using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class FunTargetSelectBetManager : MonoBehaviour
{
    public Text betLabel;
    internal int betValue;
    public int[] betAmount;
    public FunTargetWheelManager wheelManager;
    public FunTargetManager playManager;
    public Text errorText;

    public Sprite greenBtn;
    public Sprite yellowBtn;
    public Button selectBetButton;
    public Transform buttonParent;

    public List<Button> betButtons = new List<Button>();

    /// <summary>
    /// One select button is made per entry in betAmount, and each gets its index so a click maps
    /// back to that amount.
    /// </summary>
    void Start()
    {
        for (int i = 0; i < betAmount.Length; i++)
        {
            var obj = Instantiate(selectBetButton, buttonParent);
            obj.GetComponent<FunTargetSelectButtonManager>().selectBetManager = this;
            obj.GetComponent<FunTargetSelectButtonManager>().index = i;
            obj.GetComponent<FunTargetSelectButtonManager>().betAmountText.text = betAmount[i].ToString();
            betButtons.Add(obj);
        }

        // Load saved bet amount or default to minimum
        betValue = PlayerPrefs.GetInt("CurrentBetAmount", 1);
        UpdateBetLabel();
    }

    /// <summary>
    /// Every label update also writes PlayerPrefs, so each change of the bet value is saved.
    /// </summary>
    internal void UpdateBetLabel()
    {
        // Persist the chosen bet amount across scene changes
        PlayerPrefs.SetInt("CurrentBetAmount", betValue);
        betLabel.text = betValue.ToString();
    }

    void OnEnable()
    {
        errorText.text = "";
    }

    public void selectButton(int z)
    {
        Debug.Log("Selected Button Index: " + z.ToString());
        // z must be a valid index into both betAmount and betButtons; the two have the same length
        // only when the list held no buttons before Start.
        betValue = betAmount[z];
        UpdateBetLabel();
        for (int i = 0; i < betButtons.Count; i++)
        {
            betButtons[i].GetComponent<Image>().sprite = yellowBtn;
        }
        betButtons[z].GetComponent<Image>().sprite = greenBtn;
    }

    /// <summary>
    /// INCREASE > : Select NEXT amount from the bet amount array
    /// </summary>
    public void IncreaseBet()
    {
        SoundManager.instance.PlayClick();

        // Assumes betAmount is sorted ascending: index 0 is the minimum and the last entry is the
        // maximum.
        int minAmount = betAmount[0];
        int maxAmount = betAmount[betAmount.Length - 1];

        // If betValue is less than minimum, set to minimum
        if (betValue < minAmount)
        {
            selectButton(0);
            return;
        }

        // INCREASE: Find next amount in array
        for (int i = 0; i < betAmount.Length; i++)
        {
            if (betValue == betAmount[i])
            {
                // If not at END, go to NEXT amount
                if (i < betAmount.Length - 1)
                {
                    // selectButton also sets betValue and the label; the next line sets the same
                    // value again.
                    selectButton(i + 1);
                    betValue = betAmount[i + 1];
                }
                else
                {
                    // Already at max - STAY AT MAX - NO LOOP
                    selectButton(i);
                }

                // Safety clamp - NEVER exceed max
                betValue = Mathf.Min(betValue, maxAmount);

                UpdateBetLabel();
                return;
            }
        }

        // If betValue doesn't match exactly, set to max - NO LOOP
        selectButton(betAmount.Length - 1);
    }

    /// <summary>
    /// DECREASE < : Select PREVIOUS amount from the bet amount array
    /// </summary>
    public void DecreaseBet()
    {
        SoundManager.instance.PlayClick();

        int minAmount = betAmount[0];

        // If already at minimum, stay at minimum - NO LOOP
        if (betValue <= minAmount)
        {
            selectButton(0);
            return;
        }

        // DECREASE: Find previous amount in array
        for (int i = 0; i < betAmount.Length; i++)
        {
            if (betValue == betAmount[i])
            {
                // If not at START, go to PREVIOUS amount
                if (i > 0)
                {
                    selectButton(i - 1);
                    betValue = Mathf.Max(betAmount[i - 1], minAmount);
                }
                else
                {
                    // Already at index 0 - STAY AT MIN - NO LOOP
                    betValue = minAmount;
                }

                UpdateBetLabel();
                return;
            }
        }

        // If betValue doesn't match exactly, set to min - NO LOOP
        selectButton(0);
    }

    public void OK()
    {
        SoundManager.instance.PlayClick();
        this.gameObject.SetActive(false);
        errorText.text = "";
    }
}
