/// <summary>
/// Holds a login reply, read through its fields, including the access token.
/// </summary>
[System.Serializable]
public class LoginResult
{
    public int statusCode;
    public int status;
    public string message;
    public LoginResultData data;
}

[System.Serializable]
public class LoginResultData
{
    public string accessToken;
}
