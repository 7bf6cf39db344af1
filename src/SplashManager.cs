/*
 * Fills a loading bar and then loads the Dash scene. If GS reports no internet, an alert popup is
 * spawned under this object instead, and its reconnect callback starts the same loading coroutine.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Networking;
using System;
using UnityEngine.Rendering;
using Newtonsoft.Json;

public class SplashManager : MonoBehaviour
{
    public Slider loadingBar;
    void Start()
    {
         if(GS.instance.IsInternetAvailable())
        {
            StartCoroutine(LoadAfterRandomTime());
        }
        else
        {
            GameObject alert = Instantiate(GS.instance.InternetAlertPopup, transform);
            alert.GetComponent<InternetAlertManager>().OnReconnectSuccess = () =>
            {
                StartCoroutine(LoadAfterRandomTime());
            };
        }
    }

    IEnumerator LoadAfterRandomTime()
    {
        float waitTime = UnityEngine.Random.Range(5f, 10f);
        waitTime = 1f;
        float timer = 0f;

        while (timer < waitTime)
        {
            timer += Time.deltaTime;

            if (loadingBar != null)
                loadingBar.value = timer / waitTime;

            yield return null;
        }

        SceneManager.LoadScene("Dash");
    }
}
