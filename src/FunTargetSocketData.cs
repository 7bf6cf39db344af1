/*
 * Plain data models for the Socket.IO payloads, each read with GetValue<T> through Json.NET. They
 * are Serializable so the socket manager can show copies in the Inspector, and the Response types
 * wrap their payload in a data field.
 */
using System;
using SocketIOClient;
using UnityEngine;
using Newtonsoft.Json;
using EasyUI.Progress;

#region Data Models

[Serializable]
public class TimerData
{
    public int roundNumber;
    public string phase;
    public int timeLeft;
    public string status;
    /// <summary>
    /// This is text here, while WinnerPreviewData carries the winning number as an int.
    /// </summary>
    public string winningNumber;
}

[Serializable]
public class PhaseChangeData
{
    public int roundNumber;
    public string phase;
    public int duration;
    public bool isJoker;
}


[Serializable]
public class WinnerPreviewData
{
    public int roundNumber;
    public int winningNumber;
    public string phase;
    public int timeLeft;
    public string timestamp;
}

[Serializable]
public class RoundResultData
{
    public int roundNumber;
    public string winningNumber;
    public string winningColor;
    public int multiplier;
}

[Serializable]
public class NewRoundData
{
    public int roundNumber;
    public string phase;
    public int duration;
    public int[] lastTenWinners;
    /// <summary>
    /// When true, the new-round handler shows the previous-bid button and hides Bet OK.
    /// </summary>
    public bool isCheckLastBid;
}

[Serializable]
public class LastTenWinnersData
{
    public int[] lastTenWinners;
    public string fetchedAt;
    public string currentPhase;
    public int count;
}

[Serializable]
public class LastTenWinnersResponse
{
    public bool success;
    public LastTenWinnersData data;
    public string timestamp;
}

[Serializable]
public class BidEntry
{
    /// <summary>
    /// This is the server's number; the restore handler maps 0 to button index 9 and any other n to
    /// n - 1.
    /// </summary>
    public int bidNumber;
    public int amount;
}

[Serializable]
public class UserLastBidData
{
    public System.Collections.Generic.List<BidEntry> bids;
    public bool hasLastBid;
}

[Serializable]
public class UserLastBidResponse
{
    public bool success;
    public string message;
    public UserLastBidData data;
}

[Serializable]
public class BalanceUpdateData
{
    public bool success;
    public string message;
    public BalanceData data;
    public string timestamp;
}

[Serializable]
public class BalanceData
{
    public long coins;
    public long pendingWinningCoins;
    public long totalBalance;
    public long rewardAmount;
    public int roundWinningNumber;
    public bool isManualWinner;
    /// <summary>
    /// Only the value round_won triggers a winning-balance refresh.
    /// </summary>
    public string type;
    public long winningAmount;
    public long winningEntries;
}

#endregion
