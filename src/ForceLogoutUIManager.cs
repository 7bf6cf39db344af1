/*
 * Shows a five-second logout countdown on a text child found by name, then calls
 * GS.instance.ExecuteForceLogout and destroys its own object. Nothing happens until Init is
 * called. The countdown and logout still run if the text is not found.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class ForceLogoutUIManager : MonoBehaviour
{
    private Text timeInfoText;

    public void Init(string message)
    {
        Debug.Log("🟢 ForceLogoutUIManager Init started.");

        try
        {
            // Use Recursive search to find the exact target bypassing active/inactive sub-canvases
            timeInfoText = FindTextRecursive(this.transform, "TimeInfoText (Legacy) (1)");

            if (timeInfoText == null)
            {
                Debug.LogWarning("⚠ TimeInfoText not found!");
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("Error mapping UI Texts: " + e);
        }

        Debug.Log("⏳ Starting 5sec logout countdown...");
        StartCoroutine(LogoutCountdown());
    }

    /// <summary>
    /// The node itself is tested first. If the name matches but the node has no Text, the result is
    /// null, its children are not searched, and the caller moves on to the next sibling.
    /// </summary>
    private Text FindTextRecursive(Transform parent, string targetName)
    {
        if (parent.name == targetName)
        {
            return parent.GetComponent<Text>();
        }

        foreach (Transform child in parent)
        {
            Text found = FindTextRecursive(child, targetName);
            if (found != null) return found;
        }
        return null;
    }

    IEnumerator LogoutCountdown()
    {
        // Counts from 5 down to 1, waiting one second per step, so the logout fires about five
        // seconds after Init.
        for (int i = 5; i > 0; i--)
        {
            if (timeInfoText != null)
            {
                timeInfoText.text = "LOG OUT IN " + i + "...";
            }
            Debug.Log("⏳ Tick: " + i);
            yield return new WaitForSeconds(1f);
        }

        Debug.Log("☢️ 5 Seconds passed. Firing native GS log out.");

        GS.instance.ExecuteForceLogout();
        
        Destroy(this.gameObject);
    }
}
