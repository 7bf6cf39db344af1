/*
 * Serializable data shapes for login and account messages: an email and token for a login, the
 * fields of a forced-logout notice naming the old and new device ids, and a profile response whose
 * data holds a user with account number, mobile and coin count.
 */
using UnityEngine;
using System;
using UnityEngine.Networking;
using TMPro;
using DG.Tweening;
using UnityEngine.UI;


[System.Serializable]
public class LoginData
{
    public string email;
    public string token;
}
[System.Serializable]
public class ForceLogoutData
{
    public bool success;
    public string oldDeviceId;
    public string newDeviceId;
    public string message;
    public string reason;
    public string timestamp;
    public bool forceLogout;
}

[System.Serializable]
public class ProfileResponse
{
    public int statusCode;
    public int status;
    public string message;
    public ProfileData data;
}

[System.Serializable]
public class ProfileData
{
    public ProfileUser user;
}

[System.Serializable]
public class ProfileUser
{
    public string _id;
    public string acnumber;
    public string mobile;
    public int coins;

}
