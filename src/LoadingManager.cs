/*
 * Shows a "Loading" label with one to three cycling dots while this component is enabled. instance
 * points at the most recently awakened copy.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class LoadingManager : MonoBehaviour
{
    public static LoadingManager instance;
    public TMP_Text loadingText;

    bool loading;
    Coroutine dots;

    void Awake()
    {
        instance = this;
        loadingText.gameObject.SetActive(false);
    }

    void OnEnable()
    {
        ShowLoading();
    }

    void OnDisable()
    {
        HideLoading();
    }

    public void ShowLoading()
    {
        // A repeated show while loading is ignored, which keeps a single coroutine running.
        if (loading) return;

        loading = true;
        loadingText.gameObject.SetActive(true);
        dots = StartCoroutine(AnimateDots());
    }

    public void HideLoading()
    {
        loading = false;
        // Stopped here, so a quick show after a hide does not resume the old one beside a new one.
        if (dots != null) StopCoroutine(dots);
        loadingText.gameObject.SetActive(false);
    }

    IEnumerator AnimateDots()
    {
        int dotCount = 0;

        while (loading)
        {
            dotCount++;
            // The count cycles 1, 2, 3, 1, changing every 0.4s.
            if (dotCount > 3)
                dotCount = 1;

            loadingText.text = "Loading" + new string('.', dotCount);

            yield return new WaitForSeconds(0.4f);
        }
    }
}
