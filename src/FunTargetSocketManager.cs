/*
 * Keeps one Socket.IO connection to the game server, authenticated with the login token, and turns
 * its round events into bet, wheel and UI changes. Handlers run off Unity's main thread, so each
 * parses its payload there and queues a closure in mainThreadActions, which Update runs on the
 * main thread. A round moves from newRound, which opens betting, through phaseChange into locked
 * phases that close it, to playSpin, which spins the wheel to the server's number. lastTenWinners
 * and userLastBidResponse bring history, betting state and earlier bids back in step after a
 * reconnect or on request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;
using SocketIOClient;
using SocketIOClient.Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;


public class FunTargetSocketManager : MonoBehaviour
{
    /// <summary>
    /// Created in Start and set back to null when disposed, which is what GetUserLastBid checks
    /// for.
    /// </summary>
    private SocketIOUnity socket;
    /// <summary>
    /// Socket callbacks enqueue from background threads and Update dequeues on the main thread,
    /// hence a concurrent queue.
    /// </summary>
    readonly ConcurrentQueue<Action> mainThreadActions = new ConcurrentQueue<Action>();
    /// <summary>
    /// Needs GS.instance with its URL and login token before this runs. Listeners are registered
    /// before ConnectAsync so none of the first events is missed, and a failed first connect is
    /// only logged.
    /// </summary>
    async void Start()
    {
        var uri = new Uri(GS.instance.URL);
        socket = new SocketIOUnity(uri, new SocketIOOptions
        {
            Transport = SocketIOClient.Transport.TransportProtocol.WebSocket,
            Reconnection = true,
            ReconnectionAttempts = 9999,
            ReconnectionDelay = 2000,
            Auth = new Dictionary<string, object>
            {
                { "token", GS.instance.loginData.token }
            }
        });

        // Lets GetValue<T> deserialize payloads with Json.NET into the data models.
        socket.JsonSerializer = new NewtonsoftJsonSerializer();

        // Connection event handlers
        socket.OnConnected += (sender, e) =>
        {
            Debug.Log("?? Connected to Socket.IO server!");
        };

        // Every reason except a client-side disconnect shows the loading screen first. Connect is
        // then called for a server-side disconnect, or for any reason if Reconnection were off;
        // with Reconnection true as configured, other drops are left to the client's retries.
        socket.OnDisconnected += (sender, e) =>
        {
            Debug.Log("?? Disconnected from Socket.IO server: " + e);
            // A manual disconnect stays disconnected.
            if (e == DisconnectReason.IOClientDisconnect) return;
            mainThreadActions.Enqueue(() =>
            {
                if (FunTargetUIManager.instance != null) FunTargetUIManager.instance.ShowLoading(true);
                // After a dropped connection the socket's own reconnection runs; only a disconnect
                // by the server is reconnected here.
                if (e != DisconnectReason.IOServerDisconnect && socket.Options.Reconnection) return;
                Debug.Log("?? Attempting auto reconnect...");
                Connect();
            });
        };

        // After a reconnect the loading screen is hidden and both sync requests are sent again, so
        // phase, history and the last bid catch up through the handlers in RegisterEvents.
        socket.OnReconnected += (sender, attempt) =>
        {
            Debug.Log("?? Reconnected to Socket.IO server! Attempt ? " + attempt);
            mainThreadActions.Enqueue(() =>
            {
                if (FunTargetUIManager.instance != null) FunTargetUIManager.instance.ShowLoading(false);
                string lastTenWinnersEvent = GS.instance.eventStartPoint + "lastTenWinners";
                socket.Emit(lastTenWinnersEvent);
                string userLastBidEvent = GS.instance.eventStartPoint + "getUserLastBid";
                socket.Emit(userLastBidEvent);
            });
        };

        socket.OnError += (sender, e) =>
        {
            Debug.LogError("? Socket.IO Error: " + e);
        };

        // All Listeners
        RegisterEvents();

        try
        {
            await socket.ConnectAsync();
        }
        catch (Exception ex)
        {
            Debug.LogError("? Connection failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Every game event name starts with GS.instance.eventStartPoint, read once here when the
    /// listeners are added; only the force-logout event has a fixed name. Each handler parses
    /// inside a try block, so a malformed payload is logged and nothing is queued.
    /// </summary>
    void RegisterEvents()
    {
        // Force Logout Listener
        socket.On("device-forceLogout", (response) =>
        {
            Debug.Log($"🔔 [FunTarget] Received device-forceLogout socket event: {response}");
            try
            {
                var response_data = response.GetValue<ForceLogoutData>(0);
                // Only a payload with forceLogout set acts; otherwise the event is ignored.
                if (response_data.forceLogout)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        Debug.LogWarning("⛔ Logged in from a new device! " + response_data.message);

                        // With a popup prefab, the popup is created under GS's transform and given
                        // a ForceLogoutUIManager that shows the message. Without one, a
                        // three-second toast shows the message and the logout runs at once.
                        if (GS.instance.forceLogoutPopupPrefab != null)
                        {
                            GameObject popupObj = GameObject.Instantiate(GS.instance.forceLogoutPopupPrefab, GS.instance.transform);
                            popupObj.SetActive(true);

                            ForceLogoutUIManager ui = popupObj.AddComponent<ForceLogoutUIManager>();
                            ui.Init(response_data.message);
                        }
                        else
                        {
                            // Fallback: use EasyUI toast if prefab not assigned in Inspector
                            EasyUI.Toast.Toast.Show(response_data.message, 3f);
                            GS.instance.ExecuteForceLogout();
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("Error parsing device-forceLogout in FunTarget: " + ex.ToString());
            }
        });

        // Welcome/Sync (hung Game start Event)
        socket.On(GS.instance.eventStartPoint + "welcome", response =>
        {
            Debug.Log("?? welcome");
            mainThreadActions.Enqueue(() =>
            {
                if (FunTargetUIManager.instance != null) FunTargetUIManager.instance.ShowLoading(false);
            });
        });

        // Timer Update
        socket.On(GS.instance.eventStartPoint + "timerUpdate", response =>
        {
            try
            {
                // Each update shows the server's remaining time and plays one tick, so ticks
                // follow the server's pace rather than a local clock.
                var data = response.GetValue<TimerData>(0);
                mainThreadActions.Enqueue(() =>
                {
                    if (FunTargetUIManager.instance != null)
                    {
                        FunTargetUIManager.instance.UpdateServerTimer(data.timeLeft);
                    }

                    // Play Second tick sound
                    if (SoundManager.instance != null)
                    {
                        SoundManager.instance.PlaySecond();
                    }
                });
            }
            catch (Exception e)
            {
                Debug.LogError("? TimerUpdate Parse Error: " + e.Message);
            }
        });

        // Phase Change
        socket.On(GS.instance.eventStartPoint + "phaseChange", response =>
        {
            try
            {
                var data = response.GetValue<PhaseChangeData>(0);
                mainThreadActions.Enqueue(() =>
                {
                    // 1. First, ALWAYS disable all bet buttons on going phase change
                    if (FunTargetBetManager.instance != null)
                    {
                        // This disable runs for every phase, including ones outside the locked
                        // list below. Betting reopens only through newRound or a lastTenWinners
                        // reply in the bidding phase.
                        FunTargetBetManager.instance.ManageBetButtons(false);
                    }

                    // 2. In a locked phase, lock all bets and update the bet buttons
                    if (data.phase == "calculating" || data.phase == "playSpin" || data.phase == "hold" || data.phase == "autosubmit")
                    {
                        if (FunTargetBetManager.instance != null)
                        {
                            FunTargetBetManager.instance.isCanBet = false;
                        }

                        var wheelMgr = UnityEngine.Object.FindAnyObjectByType<FunTargetWheelManager>();
                        if (wheelMgr != null)
                        {
                            // The joker flag is copied to the wheel only for locked phases.
                            wheelMgr.isJokerRound = data.isJoker;
                        }

                        if (FunTargetUIManager.instance != null)
                        {
                            if (FunTargetUIManager.instance.previousBidButton != null)
                            {
                                FunTargetUIManager.instance.previousBidButton.gameObject.SetActive(false);
                            }

                            FunTargetUIManager.instance.betOkButton.gameObject.SetActive(true);
                        }

                        // Auto-Submit Bids on Server-side if player didn't manually press Bet Ok
                        if (data.phase == "autosubmit")
                        {
                            // In autosubmit, whatever betData holds at that moment is sent through
                            // the API manager.
                            if (FunTargetApiManager.instance != null && FunTargetBetManager.instance != null)
                            {
                                FunTargetApiManager.instance.CallPlaceBid(FunTargetBetManager.instance.betData);
                            }
                        }

                        if (FunTargetBetManager.instance != null)
                        {
                            FunTargetBetManager.instance.ManageBetButtons(false);
                        }
                    }
                });
            }
            catch (Exception e)
            {
                Debug.LogError("? PhaseChange Parse Error: " + e.Message);
            }
        });

        // Winner Preview
        socket.On(GS.instance.eventStartPoint + "playSpin", response =>
        {
            try
            {
                var data = response.GetValue<WinnerPreviewData>(0);
                // Kept for viewing in the Inspector only.
                debugWinnerPreview = data;
                mainThreadActions.Enqueue(() =>
                {
                    var wheelMgr = UnityEngine.Object.FindAnyObjectByType<FunTargetWheelManager>();
                    if (wheelMgr != null)
                    {
                        // The server's number is stored on the wheel before Spin is called.
                        wheelMgr.wheelResultVal = data.winningNumber;
                        wheelMgr.Spin();
                    }
                });
            }
            catch (Exception e)
            {
                Debug.LogError("? WinnerPreview Parse Error: " + e.Message);
            }
        });

        // RoundResult
        socket.On(GS.instance.eventStartPoint + "roundResult", response =>
        {
            try
            {
                // The result is only logged; balance changes arrive through the balanceUpdate
                // handler.
                var data = response.GetValue<RoundResultData>(0);
                mainThreadActions.Enqueue(() =>
                {
                    Debug.Log("?? Round Result: " + data.winningNumber);
                });
            }
            catch (Exception e)
            {
                Debug.LogError("? RoundResult Parse Error: " + e.Message);
            }
        });

        // New Round
        socket.On(GS.instance.eventStartPoint + "newRound", response =>
        {
            try
            {
                // Opens a round: bet buttons on, betting allowed, submitted bets cleared and the
                // board reset before history is shown. When the server reports a last bid to
                // check, the previous-bid button is shown and Bet OK hidden until CheckPreviousBid
                // shows it again.
                var data = response.GetValue<NewRoundData>(0);
                mainThreadActions.Enqueue(() =>
                {
                    // Play New Round sound
                    if (SoundManager.instance != null)
                    {
                        SoundManager.instance.PlayNewRound();
                    }

                    if (FunTargetBetManager.instance != null)
                    {
                        FunTargetBetManager.instance.ManageBetButtons(true);
                        FunTargetBetManager.instance.isCanBet = true;
                        FunTargetBetManager.instance.submittedBetData.Clear();
                        FunTargetBetManager.instance.ResetAllBetButtons();
                    }

                    if (FunTargetUIManager.instance != null)
                    {
                        FunTargetUIManager.instance.UpdateLastWinRounds(data.lastTenWinners);
                        if (FunTargetUIManager.instance != null && FunTargetUIManager.instance.previousBidButton != null)
                        {
                            FunTargetUIManager.instance.previousBidButton.gameObject.SetActive(data.isCheckLastBid);
                        }
                        if (data.isCheckLastBid)
                        {
                            FunTargetUIManager.instance.betOkButton.gameObject.SetActive(false);
                        }
                    }
                    // Mirrors the history into the Inspector debug field.
                    debugNewRound.lastTenWinners = data.lastTenWinners;
                });
            }
            catch (Exception e)
            {
                Debug.LogError("? NewRound Parse Error: " + e.Message);
            }
        });

        // lastTenWinners (Refresh history on late join / socket reconnect)
        socket.On(GS.instance.eventStartPoint + "lastTenWinners", response =>
        {
            try
            {
                // A locked phase closes betting and bidding opens it. Any other phase, or an empty
                // one, leaves the betting state as it is, and the history is refreshed in every
                // case.
                var res = response.GetValue<LastTenWinnersResponse>(0);
                mainThreadActions.Enqueue(() =>
                {
                    if((!string.IsNullOrEmpty(res.data.currentPhase) && (res.data.currentPhase == "calculating" || res.data.currentPhase == "playSpin" 
                        || res.data.currentPhase == "hold" || res.data.currentPhase == "autosubmit")))
                    {
                        if (FunTargetBetManager.instance != null)
                        {
                            FunTargetBetManager.instance.isCanBet = false;
                            FunTargetBetManager.instance.ManageBetButtons(false);
                        }
                    }
                    else if (res.data.currentPhase == "bidding")
                    {
                        if (FunTargetBetManager.instance != null)
                        {
                            FunTargetBetManager.instance.isCanBet = true;
                            FunTargetBetManager.instance.ManageBetButtons(true);
                        }
                    }
                    if (FunTargetUIManager.instance != null)
                    {
                        FunTargetUIManager.instance.UpdateLastWinRounds(res.data.lastTenWinners);
                    }
                });
            }
            catch (Exception e)
            {
                Debug.LogError("? lastTenWinners Parse Error ? " + e.Message);
            }
        });

        // Balance Update Parsing
        socket.On(GS.instance.eventStartPoint + "balanceUpdate", response =>
        {
            try
            {
                // Only the round_won type has an effect, a winning-balance API refresh; the
                // balance figures in the payload are not read.
                var balanceUpdate = response.GetValue<BalanceUpdateData>(0);
                mainThreadActions.Enqueue(() =>
                {
                    // If winner announcement, call API to refresh balance
                    if (balanceUpdate.data.type == "round_won")
                    {
                        if (FunTargetApiManager.instance != null)
                        {
                            FunTargetApiManager.instance.CallWinningBalanceAPI();
                        }
                    }
                });
            }
            catch (Exception e)
            {
                Debug.LogError("? balanceUpdate Parse Error: " + e.Message);
            }
        });

        // userLastBidResponse
        socket.On(GS.instance.eventStartPoint + "userLastBidResponse", response =>
        {
            try
            {
                var res = response.GetValue<UserLastBidResponse>(0);
                mainThreadActions.Enqueue(() =>
                {
                    var bidsList = res.data.bids;

                    // Only an empty board takes the restore, so a second restore in the same round
                    // (the button and a reconnect) places nothing again.
                    if (FunTargetBetManager.instance != null && bidsList != null
                        && FunTargetBetManager.instance.betData.Count == 0 && FunTargetBetManager.instance.submittedBetData.Count == 0)
                    {
                        // The bids are summed first, and the whole restore is refused if the sum
                        // exceeds the coins on screen. Bids of 50 and 30 give 80, so with 70 coins
                        // only a toast appears; with 100 coins the total drops to 20 and both bets
                        // are placed.
                        long restoreTotalAmount = 0;
                        foreach (var bid in bidsList)
                        {
                            restoreTotalAmount += bid.amount;
                        }

                        long currentCoins = 0;
                        if (FunTargetUIManager.instance != null) currentCoins = FunTargetUIManager.instance.currentTotalCoins;

                        if (restoreTotalAmount > currentCoins)
                        {
                            EasyUI.Toast.Toast.Show("Insufficient Balance for Previous Bid!", 1.5f);
                            return;
                        }

                        if (FunTargetUIManager.instance != null)
                        {
                            FunTargetUIManager.instance.currentTotalCoins -= restoreTotalAmount;
                            FunTargetUIManager.instance.scoreValueText.text = FunTargetUIManager.instance.currentTotalCoins.ToString();
                        }

                        foreach (var bid in bidsList)
                        {
                            // Server bid numbers map to button indices with 0 going to the last
                            // slot: 0 becomes 9, 1 becomes 0 and 7 becomes 6. betData keeps this
                            // index, not the server number, and a bid whose index falls outside
                            // the button list is skipped.
                            int machineIndex = (bid.bidNumber == 0) ? 9 : bid.bidNumber - 1;
                            if (machineIndex >= 0 && machineIndex < FunTargetBetManager.instance.betValueButtons.Count)
                            {
                                FunTargetBetManager.instance.betValueButtons[machineIndex].image.sprite = FunTargetBetManager.instance.SelectedBetAmountSprite;
                                FunTargetBetManager.instance.betAmountText[machineIndex].text = bid.amount.ToString();
                                BetData restoredBet = new BetData();
                                restoredBet.bidNumber = machineIndex;
                                restoredBet.amount = bid.amount;
                                FunTargetBetManager.instance.betData.Add(restoredBet);
                            }
                        }

                        // Totals are refreshed once, after all restored bets are added.
                        FunTargetBetManager.instance.UpdateTotalBetText();
                    }
                });
            }
            catch (Exception e)
            {
                Debug.LogError("? userLastBidResponse Parse Error ? " + e.Message);
            }
        });
    }

    /// <summary>
    /// Does nothing before Start creates the socket or after it is disposed; the answer arrives as
    /// userLastBidResponse.
    /// </summary>
    public void GetUserLastBid()
    {
        if (socket == null) return;

        socket.Emit(GS.instance.eventStartPoint + "getUserLastBid");
    }

    void Update()
    {
        // Drains the whole queue each frame, running actions in the order the socket events queued
        // them.
        while (mainThreadActions.TryDequeue(out var action))
        {
            action?.Invoke();
        }
    }

    // Disconnect
    public async void Disconnect()
    {
        try
        {
            // Only a connected socket is disconnected, and errors are logged as warnings rather
            // than thrown.
            if (socket != null && socket.Connected)
            {
                await socket.DisconnectAsync();
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning("?? Manual disconnect error: " + ex.Message);
        }
    }

    // Connect
    public async void Connect()
    {
        try
        {
            // Skips the call when already connected; the disconnect handler uses this after a
            // server-side drop.
            if (socket != null && !socket.Connected)
            {
                await socket.ConnectAsync();
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("? Manual connection failed: " + ex.Message);
        }
    }

    // Disconnect when the scene is destroyed
    async void OnDestroy()
    {
        // Disconnects if needed, then disposes and clears the socket so later GetUserLastBid calls
        // do nothing.
        try
        {
            if (socket != null)
            {
                if (socket.Connected)
                {
                    await socket.DisconnectAsync();
                }
                socket.Dispose();
                socket = null;
            }
        }
        catch (Exception)
        {
            // Suppress
        }
    }

    async void OnApplicationQuit()
    {
        try
        {
            // Same teardown as OnDestroy, run on application exit.
            if (socket != null)
            {
                if (socket.Connected)
                {
                    await socket.DisconnectAsync();
                }
                socket.Dispose();
                socket = null;
            }
        }
        catch (Exception)
        {
            // Suppress
        }
    }

    /// <summary>
    /// Of these Inspector fields, only debugWinnerPreview and debugNewRound are written by this
    /// class.
    /// </summary>
    [Header("DEBUG DATA (See in Inspector)")]
    [SerializeField] private TimerData debugTimerData;
    [SerializeField] private PhaseChangeData debugPhaseData;
    [SerializeField] private WinnerPreviewData debugWinnerPreview;
    [SerializeField] private RoundResultData debugRoundResult;
    [SerializeField] private NewRoundData debugNewRound;
}
