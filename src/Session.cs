using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Lamb.UI;
using MMTools;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NebulaLamb
{
    // The whole co-op program, as a component on one object, living for the life of
    // the game. Each frame it: keeps the connection, sends my position, sends the
    // host's world to guests, fetches the host's world as a guest, and shows the
    // other players as puppets.
    public class Session : MonoBehaviour
    {
        public static Session Instance { get; private set; }

        const float StateInterval = 0.05f;   // 20/s
        const float PingInterval = 2f;
        const int ChunkSize = 192 * 1024;
        const string BaseScene = "Base Biome 1";
        const string MenuScene = "Main Menu";

        SessionRole Role => Plugin.Settings.Role;

        // --- connection --------------------------------------------------------

        NetClient client;
        float reconnectAt;
        int failedAttempts;
        bool welcomed;
        byte myId;
        byte hostId;
        string rejectReason;
        float nextBackgroundCheck;

        // --- what we know about the other player -------------------------------

        readonly Dictionary<byte, RemotePeer> peers = new Dictionary<byte, RemotePeer>();

        class RemotePeer
        {
            public byte Id;
            public byte Role;
            public string Name;
            public PlayerSnapshot Latest;          // what has arrived
            public PlayerSnapshot Applied;         // what the puppet is showing
            public Puppet Puppet;
        }

        class Toast
        {
            public string Text;
            public float Created;
            public float Until;
        }

        // --- timing ------------------------------------------------------------

        float nextState, nextPing;
        ulong pingToken;
        float pingSentAt;
        readonly Metrics metrics = new Metrics();

        // --- the status line ---------------------------------------------------

        string status = "Starting";
        int pingMs = -1;
        readonly List<Toast> toasts = new List<Toast>();
        bool statusPinned;                // F9
        float statusShownUntil = 12f;
        string lastStatusSeen;
        int lastPeerCount = -1;

        // --- world sharing -----------------------------------------------------

        bool savingForTransfer;
        bool saveFinished;
        float saveDeadline;
        uint transferCounter;
        WorldDownload download;
        float lastChunkAt;
        readonly List<byte> worldRequests = new List<byte>();
        bool worldRequested;
        bool worldStarted;
        float nextWorldRequest;
        string waitingReason;             // shown while the host cannot serve us yet
        float worldBeganAt;

        void Awake()
        {
            Instance = this;
            overlay = new Overlay();
            // A guest's world is rebuilt from scratch every time, so any slot file
            // left over from last time is stale and must not survive into this run.
            if (Role == SessionRole.Join) WorldFiles.DeleteGuestWorld();
        }

        void OnApplicationQuit()
        {
            client?.Dispose();
            if (Role == SessionRole.Join) WorldFiles.DeleteGuestWorld();
        }


        // --- the frame ---------------------------------------------------------

        void Update()
        {
            // Keep the game, and this panel, alive when the window is in the
            // background. Checked about once a second rather than once at start.
            if (Time.unscaledTime >= nextBackgroundCheck)
            {
                nextBackgroundCheck = Time.unscaledTime + 1f;
                KeepRunningInBackground();
            }

            // Background running is handled first, since it matters even with no role set, for
            // instance while a developer console is in use.
            if (Role == SessionRole.Off) return;
            metrics.Tick();

            if (Input.GetKeyDown(KeyCode.F9))
            {
                statusPinned = !statusPinned;
                statusShownUntil = Time.unscaledTime + 8f;
            }
            if (Input.GetKeyDown(KeyCode.F7)) statsVisible = !statsVisible;
            // F8 toggles the picker: open it, and press it again while it is open
            // to keep the look
            if (Input.GetKeyDown(KeyCode.F8) && InGame())
            {
                if (pickerOpen) ConfirmLook();
                else OpenPicker();
            }

            // Offer the picker when a world first loads: for the host, and for a
            // guest in the host's world
            bool inGameNow = InGame();
            // The picker opens by itself only once per world. A guest still waiting for the host's
            // world gets no picker, since that character is about to be replaced.
            if (inGameNow && !wasInGame && !pickedThisWorld
                && (Role == SessionRole.Host || WorldFiles.PlayingGuestWorld))
                OpenPicker();
            // The flag is per world, and a world being left is what resets it. Going
            // to the main menu ends the world, so coming back in is a new world and
            // must be asked again; anything less deep keeps the same look.
            if (!inGameNow && wasInGame && SceneManager.GetActiveScene().name == MenuScene)
                pickedThisWorld = false;
            wasInGame = inGameNow;

            if (pickerOpen)
            {
                if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.Q)) StepLook(-1);
                if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.E)) StepLook(1);
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) ConfirmLook();
            }

            // A change of status gets the panel to itself for a few seconds.
            if (status != lastStatusSeen || peers.Count != lastPeerCount)
            {
                lastStatusSeen = status;
                lastPeerCount = peers.Count;
                statusShownUntil = Time.unscaledTime + 8f;
            }

            PumpConnection();
            ProcessInbound();

            if (welcomed)
            {
                SendPing();
                SendStats();
                SendState();
                if (Role == SessionRole.Host) ServeWorldRequests();
                else RequestWorld();
            }

            UpdatePuppets();

            metrics.WriteCsv(Role.ToString(), Plugin.Settings.Room, peers.Count + (welcomed ? 1 : 0),
                client?.BytesIn ?? 0, client?.BytesOut ?? 0, SceneManager.GetActiveScene().name);

            // The status is rewritten every frame while playing the host's world, so messages set
            // elsewhere give way here.
            if (Role == SessionRole.Join && worldStarted && welcomed && InGame() && WorldFiles.PlayingGuestWorld)
                status = peers.TryGetValue(hostId, out var host) ? "Playing in " + host.Name + "'s world" : "Playing in the host's world";

            toasts.RemoveAll(toast => Time.unscaledTime > toast.Until);
        }

        // The game freezes when its window is not the active one. Keep it running
        // in the background whenever a session role is set or a developer console
        // is in use.
        public static void KeepRunningInBackground()
        {
            if (Plugin.Settings.Role == SessionRole.Off && Plugin.Settings.DevConsolePort <= 0) return;
            if (!Application.runInBackground) Application.runInBackground = true;
        }

        // A world is loaded when the game has started, is not on the title screen,
        // and is not in the middle of a transition.
        static bool InGame()
        {
            string scene = SceneManager.GetActiveScene().name;
            return PlayerFarming.Instance != null && scene != MenuScene && !MMTransition.IsPlaying;
        }

        // --- the link to the relay ---------------------------------------------

        void PumpConnection()
        {
            if (client == null)
            {
                // reconnectAt starts at zero, so the first connection is tried on the first frame.
                if (Time.unscaledTime >= reconnectAt) Connect();
                return;
            }
            if (!client.Finished) return;
            // Frames that arrived before the end, such as a reject's reason, are handled first.
            ProcessInbound();

            string error = client.Error;
            client.Dispose();
            client = null;

            if (welcomed) { Notify("Lost the connection to Nebula. Reconnecting..."); metrics.Reconnects++; }
            metrics.ClearPing();
            // The state must be dropped before the next connect: a new welcome brings fresh ids
            // and a fresh peer list, and sending game messages before it would go nowhere.
            welcomed = false;
            ClearPeers();

            // Back off a little while the relay is unreachable rather than hammering it
            failedAttempts++;
            // Waits grow by three seconds for each failed attempt and stop growing at 15: three,
            // six, nine, twelve, then 15 from the fifth failure on. A successful welcome resets
            // the count.
            float wait = Mathf.Min(3f * failedAttempts, 15f);
            reconnectAt = Time.unscaledTime + wait;
            // A reason the relay gave for turning us away outranks the socket error, since it
            // tells the player why. It is cleared only when the next connection starts.
            status = rejectReason ?? (string.IsNullOrEmpty(error) ? "Disconnected" : "Can't reach Nebula: " + error);
            Plugin.Log.LogWarning("Connection ended (" + status + "); retrying in " + wait.ToString("0") + "s");
        }

        void Connect()
        {
            var settings = Plugin.Settings;
            if (string.IsNullOrEmpty(settings.Room))
            {
                status = "No room code. Start the game from the Nebula launcher.";
                reconnectAt = Time.unscaledTime + 5f;
                return;
            }

            // Without Steam there is no name for the relay to approve, so wait for
            // it a while (with a developer console there is nothing to verify
            // against, so that path still connects).
            if (!SteamIdentity.Ready && settings.DevConsolePort == 0 && Time.unscaledTime < 20f)
            {
                status = "Waiting for Steam...";
                reconnectAt = Time.unscaledTime + 1f;
                return;
            }

            rejectReason = null;
            byte[] hello = new FrameBuilder(Wire.Hello)
                .U16(Wire.Protocol)
                .Text(settings.Room)
                .U8(Role == SessionRole.Host ? Wire.RoleHost : Wire.RoleJoin)
                .Text(settings.PlayerName)
                .Text(Plugin.Version)
                .U64(SteamIdentity.Id)
                .Build();

            client = new NetClient();
            client.Start(settings.ServerHost, settings.ServerPort, hello);
            status = "Connecting to " + settings.Server + "...";
            Plugin.Log.LogInfo(status);
        }

        void Send(byte[] frame)
        {
            if (client != null) client.Send(frame);
        }

        // --- incoming ----------------------------------------------------------

        void ProcessInbound()
        {
            int budget = 512;
            // At most 512 messages are handled each frame, so a flood from the relay cannot stall
            // one frame. The rest stay queued for the frames after. A message that fails to parse
            // is logged and skipped, and does not stop the loop.
            while (client != null && budget-- > 0 && client.Inbound.TryDequeue(out byte[] body))
            {
                try { Handle(body); }
                catch (Exception e) { Plugin.Log.LogError("Bad message from relay: " + e); }
            }
        }

        void Handle(byte[] body)
        {
            // The first byte is the message type, so parsing starts at offset 1. Types this code
            // does not know fall through and are ignored.
            var r = new FrameParser(body, 1);
            switch (body[0])
            {
                case Wire.Welcome:
                    OnWelcome(r);
                    break;

                case Wire.Reject:
                    rejectReason = r.Text();
                    status = rejectReason;
                    Plugin.Log.LogWarning("Relay rejected us: " + rejectReason);
                    break;

                case Wire.PeerJoined:
                {
                    byte id = r.U8(), role = r.U8();
                    string name = r.Text();
                    var p = AddPeer(id, role, name);
                    Notify(p.Name + " joined the cult");
                    break;
                }
                case Wire.PeerLeft:
                {
                    byte id = r.U8();
                    RemovePeer(id);
                    break;
                }
                case Wire.RoomClosed:
                {
                    string text = r.Text();
                    Notify(text);
                    status = text;
                    // Take all the puppets down rather than leave the room's last
                    // positions frozen. Players come back when they rejoin.
                    ClearPeers();
                    break;
                }
                case Wire.Pong:
                {
                    ulong token = r.U64();
                    if (token == pingToken)
                    {
                        pingMs = Mathf.RoundToInt((Time.realtimeSinceStartup - pingSentAt) * 1000f);
                        metrics.AddPing(pingMs);
                    }
                    break;
                }
                case Wire.Notice:
                {
                    Notify(r.Text());
                    break;
                }
                case Wire.Deliver:
                {
                    byte from = r.U8();
                    HandleGame(from, r);
                    break;
                }
            }
        }

        void OnWelcome(FrameParser r)
        {
            myId = r.U8(); hostId = r.U8();
            byte count = r.U8();
            // A welcome replaces the whole room, including after a reconnect, so stale peers and
            // their puppets go first. The list may include ourselves, which must not become a
            // puppet.
            ClearPeers();
            for (int i = 0; i < count; i++)
            {
                byte id = r.U8(), role = r.U8();
                string name = r.Text();
                if (id != myId) AddPeer(id, role, name);
            }
            welcomed = true;
            failedAttempts = 0;
            status = Role == SessionRole.Host ? "Hosting your world" : "Connected to the host";
            Plugin.Log.LogInfo("Welcome: id=" + myId + " host=" + hostId + " peers=" + peers.Count);
        }

        RemotePeer AddPeer(byte id, byte role, string name)
        {
            // A repeated join for a known id updates the name and role in place and keeps the
            // existing puppet and snapshot.
            if (!peers.TryGetValue(id, out var peer)) { peer = new RemotePeer { Id = id }; peers[id] = peer; }
            peer.Role = role;
            peer.Name = name;
            return peer;
        }

        void RemovePeer(byte id)
        {
            if (!peers.TryGetValue(id, out var peer)) return;
            DestroyPuppet(peer);
            peers.Remove(id);
            // A player who leaves is dropped from pending world requests, so the host does not
            // save and send a world to nobody.
            worldRequests.Remove(id);
            Notify(peer.Name + " left");
        }

        void ClearPeers()
        {
            foreach (var peer in peers.Values) DestroyPuppet(peer);
            peers.Clear();
            worldRequests.Clear();
        }

        static void DestroyPuppet(RemotePeer peer)
        {
            if (peer.Puppet != null) UnityEngine.Object.Destroy(peer.Puppet.gameObject);
            peer.Puppet = null;
            // Clearing Applied forces the next puppet to be posed from the latest snapshot rather
            // than being skipped as already shown.
            peer.Applied = null;
        }

        // --- game messages -----------------------------------------------------

        void HandleGame(byte from, FrameParser r)
        {
            switch (r.U8())
            {
                case Wire.GameState:
                {
                    if (peers.TryGetValue(from, out var peer))
                    {
                        peer.Latest = PlayerSnapshot.Read(r);
                        metrics.StateReceived();
                    }
                    break;
                }
                case Wire.GameWorldRequest:
                    // A guest that asks again while its request is pending is not queued twice, so
                    // it gets one copy of the world.
                    if (Role == SessionRole.Host && !worldRequests.Contains(from)) worldRequests.Add(from);
                    break;

                case Wire.GameWorldNotReady:
                    waitingReason = r.Text();
                    // The host could not serve us yet. Clearing the flag lets RequestWorld ask
                    // again on the next frame with no six-second wait.
                    worldRequested = false;     // ask again sooner than the usual wait
                    break;

                case Wire.GameWorldBegin:
                    // Only the host's first offer counts, and only before a world has started; a
                    // second bundle would overwrite the one being loaded.
                    if (Role == SessionRole.Join && !worldStarted && from == hostId)
                    {
                        download = new WorldDownload();
                        // The reads run left to right: transfer id, total size, chunk count, then
                        // the scene name, matching the order SendWorld writes them.
                        download.Begin(r.U32(), (int)r.U32(), (int)r.U32(), r.Text());
                        download.Extension = r.Text();
                        lastChunkAt = Time.unscaledTime;
                        worldBeganAt = Time.realtimeSinceStartup;
                        waitingReason = null;
                    }
                    break;

                case Wire.GameWorldChunk:
                    if (download != null && !worldStarted && from == hostId)
                    {
                        lastChunkAt = Time.unscaledTime;
                        uint transfer = r.U32();
                        int index = (int)r.U32();
                        // The transfer id lets the download reject chunks from an earlier,
                        // abandoned bundle. Add reports true once the last chunk is in.
                        if (download.Add(transfer, index, r.Rest())) OnWorldReceived(download);
                    }
                    break;
            }
        }

        // --- sending -----------------------------------------------------------

        void SendPing()
        {
            if (Time.unscaledTime < nextPing) return;
            nextPing = Time.unscaledTime + PingInterval;
            pingToken++;
            pingSentAt = Time.realtimeSinceStartup;
            Send(new FrameBuilder(Wire.Ping).U64(pingToken).Build());
        }

        void SendState()
        {
            // Being alone also skips the per-frame snapshot capture, not only the send.
            if (peers.Count == 0) return;                      // alone: nobody to send to
            if (Time.unscaledTime < nextState) return;
            if (!InGame()) return;
            // Scheduling from now rather than from the previous deadline means a slow frame delays
            // later sends instead of bunching them up. At most 20 a second go out.
            nextState = Time.unscaledTime + StateInterval;

            var me = PlayerSnapshot.Capture(PlayerFarming.Instance);
            var frame = FrameBuilder.ToPeers(0, Wire.GameState);
            me.Write(frame);
            Send(frame.Build());
            metrics.StateSent();
        }

        float nextStats;

        // How well this machine is doing, for the other end's panel. Sent every two
        // seconds: nothing about the game itself depends on it being current.
        void SendStats()
        {
            if (Time.unscaledTime < nextStats) return;
            nextStats = Time.unscaledTime + 2f;
            // A ping not yet measured (-1) goes out as 0, and both values are clamped to fit an
            // unsigned 16-bit field.
            ushort ping = (ushort)Mathf.Clamp(pingMs < 0 ? 0 : pingMs, 0, 0xFFFF);
            ushort fps = (ushort)Mathf.Clamp(Mathf.RoundToInt(metrics.Fps), 0, 0xFFFF);
            Send(new FrameBuilder(Wire.Stats).U16(ping).U16(fps).Build());
        }

        // --- sharing the world -------------------------------------------------

        void ServeWorldRequests()
        {
            if (worldRequests.Count == 0)
            {
                // A save begun for guests who have all left is dropped, so the next request saves
                // afresh rather than getting the file as it was then.
                if (savingForTransfer) SaveAndLoad.OnSaveCompleted -= OnHostSaved;
                savingForTransfer = false;
                return;
            }
            // Serving a world happens in two steps over several frames. First a save starts and
            // this method returns. Later frames then wait until the save reports completion or
            // eight seconds pass, and only then read the file.
            if (!savingForTransfer)
            {
                // No world is loaded yet, so there is nothing to save: say so and
                // let the guest ask again.
                if (!InGame())
                {
                    foreach (byte requester in worldRequests)
                        Send(FrameBuilder.ToPeers(requester, Wire.GameWorldNotReady)
                             .Text("Waiting for the host to load their world.").Build());
                    // Everybody currently asking gets the same answer and is removed; each guest
                    // re-asks on its own timer.
                    worldRequests.Clear();
                    return;
                }
                savingForTransfer = true;
                saveFinished = false;
                saveDeadline = Time.unscaledTime + 8f;
                SaveAndLoad.OnSaveCompleted += OnHostSaved;
                SaveAndLoad.Save();
                Plugin.Log.LogInfo("Saving the world to share it");
                return;
            }
            // On a timeout the file is read anyway, so a save that never reports completion sends
            // the last copy on disk instead of hanging the request.
            if (!saveFinished && Time.unscaledTime < saveDeadline) return;

            // Unhook before anything else, so a late completion from this save cannot mark a later
            // save as finished.
            SaveAndLoad.OnSaveCompleted -= OnHostSaved;
            savingForTransfer = false;

            string file = WorldFiles.ExistingSlotFile(SaveAndLoad.SAVE_SLOT);
            if (file == null)
            {
                foreach (byte requester in worldRequests)
                    Send(FrameBuilder.ToPeers(requester, Wire.GameWorldNotReady)
                         .Text("The host's world has not been saved yet.").Build());
                worldRequests.Clear();
                return;
            }

            byte[] bytes = System.IO.File.ReadAllBytes(file);
            string extension = System.IO.Path.GetExtension(file);
            // The file is read once and the same bytes go to every waiting guest, each with its
            // own transfer id.
            foreach (byte requester in worldRequests) SendWorld(requester, bytes, extension);
            worldRequests.Clear();
        }

        void OnHostSaved() => saveFinished = true;

        void SendWorld(byte requester, byte[] bytes, string extension)
        {
            uint transfer = ++transferCounter;
            // This rounds up: a 400,000-byte world at 196,608 bytes a chunk makes three chunks,
            // and the last holds 6,784 bytes.
            int chunks = (bytes.Length + ChunkSize - 1) / ChunkSize;

            Send(FrameBuilder.ToPeers(requester, Wire.GameWorldBegin)
                 .U32(transfer).U32((uint)bytes.Length).U32((uint)chunks)
                 .Text(SceneManager.GetActiveScene().name).Text(extension).Build());

            for (int i = 0; i < chunks; i++)
            {
                int offset = i * ChunkSize;
                int length = Math.Min(ChunkSize, bytes.Length - offset);
                Send(FrameBuilder.ToPeers(requester, Wire.GameWorldChunk)
                     .U32(transfer).U32((uint)i).Raw(bytes, offset, length).Build());
            }
            string who = peers.TryGetValue(requester, out var other) ? other.Name : "a player";
            Notify("Sharing your world with " + who);
            Plugin.Log.LogInfo("Sent world (" + bytes.Length + " bytes, " + chunks + " chunks) to peer " + requester);
        }

        void RequestWorld()
        {
            // Until the welcome names a host (id 0 means none yet) there is nobody to ask.
            if (worldStarted || hostId == 0) return;
            // Chunks are still arriving for a download already under way: let it
            // finish rather than abandoning it and asking again (re-asking re-sends
            // the whole bundle).
            if (download != null && Time.unscaledTime - lastChunkAt < 10f) return;
            // A request stays unanswered for six seconds before being repeated.
            if (worldRequested && Time.unscaledTime < nextWorldRequest) return;
            download = null;
            worldRequested = true;
            nextWorldRequest = Time.unscaledTime + 6f;
            Send(FrameBuilder.ToPeers(hostId, Wire.GameWorldRequest).Build());
        }

        void OnWorldReceived(WorldDownload finished)
        {
            byte[] bytes;
            try
            {
                bytes = finished.Assemble();
                WorldFiles.WriteGuestWorld(bytes, finished.Extension);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not store the host's world: " + e);
                download = null;
                // A failed write clears the request flag, so the whole world is fetched again on
                // the next frame.
                worldRequested = false;
                return;
            }
            worldStarted = true;
            download = null;
            metrics.WorldTransferBytes = bytes.Length;
            metrics.WorldTransferSeconds = Time.realtimeSinceStartup - worldBeganAt;

            status = "Loading the host's world";
            Plugin.Log.LogInfo("Received the host's world (" + bytes.Length + " bytes); loading it");
            // The flag is set before the slot is repointed and the load is queued, so everything
            // that checks it during the transition already sees a guest world.
            WorldFiles.GuestWorldActive = true;

            // Point the save slot at the host's copy and load it through the game's
            // own transition into the base.
            SaveAndLoad.SAVE_SLOT = WorldFiles.GuestSlot;
            MMTransition.Play((MMTransition.TransitionType)1, (MMTransition.Effect)0,
                BaseScene, 3f, "", () => SaveAndLoad.Load(WorldFiles.GuestSlot));
        }

        // --- puppets -----------------------------------------------------------

        void UpdatePuppets()
        {
            var mine = PlayerFarming.Instance;
            string scene = SceneManager.GetActiveScene().name;
            // Puppets exist only in game: on the menu there is nobody to see, and
            // while a world is being built a puppet would be copied into an object
            // that is about to be cleaned up.
            bool ready = mine != null && mine.Spine != null && InGame();
            float worst = 0f;

            foreach (var peer in peers.Values)
            {
                var snap = peer.Latest;
                // Recent, in our scene, and there is a room to put them in
                bool wanted = ready && snap != null && snap.Scene == scene && Time.unscaledTime - snap.ReceivedAt < 10f;

                if (!wanted)
                {
                    if (peer.Puppet != null || peer.Applied != null) DestroyPuppet(peer);
                    continue;
                }

                // They are here now: make sure there is a puppet to show them.
                if (peer.Puppet == null)
                {
                    // A failure to build one puppet is logged, and that peer is skipped this frame
                    // and tried again on the next.
                    try { peer.Puppet = Puppet.Create(mine, peer.Name); peer.Applied = null; }
                    catch (Exception e) { Plugin.Log.LogError("Could not create a puppet: " + e); continue; }
                }

                // Snapshots are compared by reference, so a puppet is posed only when a new
                // snapshot has arrived, not every frame.
                if (peer.Applied != snap)
                {
                    peer.Puppet.Apply(snap);
                    peer.Applied = snap;
                }

                // This gap between where the puppet is and where its player last reported being is
                // what the panel shows as puppet lag. The worst one wins.
                worst = Mathf.Max(worst, Vector3.Distance(peer.Puppet.transform.position, snap.Position));
            }

            metrics.MaxPuppetLag = worst;
        }

        // --- on screen ----------------------------------------------------------

        // Short notices for things that happen (somebody joining, transfers
        // starting), shown for five seconds, at most four at a time.
        void Notify(string text)
        {
            toasts.Add(new Toast { Text = text, Created = Time.unscaledTime, Until = Time.unscaledTime + 5f });
            while (toasts.Count > 4) toasts.RemoveAt(0);
            Plugin.Log.LogInfo(text);
        }

        // The whole state of the session as plain text.
        public string StatusText()
        {
            var lines = new List<string>();
            lines.Add("role=" + Role + " room=" + Plugin.Settings.Room + " server=" + Plugin.Settings.Server);
            lines.Add("status=" + status + " welcomed=" + welcomed + " me=" + myId + " host=" + hostId + " ping=" + pingMs);
            lines.Add(string.Join(" | ", metrics.PanelLines().ToArray()));
            lines.Add("scene=" + SceneManager.GetActiveScene().name + " slot=" + SaveAndLoad.SAVE_SLOT
                      + " guestWorld=" + WorldFiles.PlayingGuestWorld + " worldStarted=" + worldStarted + " waiting=" + waitingReason);
            lines.AddRange(peers.Values.Select(peer => "peer " + peer.Id + " " + peer.Name + " role=" + peer.Role
                + " scene=" + peer.Latest?.Scene + " pos=" + peer.Latest?.Position + " anim=" + peer.Latest?.Animations[0]
                + " puppet=" + (peer.Puppet != null ? peer.Puppet.transform.position.ToString() : "none")));
            return string.Join("\n", lines.ToArray());
        }

        // --- playing as ---------------------------------------------------------

        List<string> pickerLooks = new List<string>();
        int pickerIndex;
        bool pickerOpen;
        // Whether a look has been chosen for the world being played; going back to
        // the main menu clears it.
        bool pickedThisWorld;
        bool wasInGame;

        void OpenPicker()
        {
            var farming = PlayerFarming.Instance;
            if (farming == null) return;
            pickerLooks = Looks.Available(farming.Spine);
            if (pickerLooks.Count == 0) return;
            string current = Looks.Chosen;
            if (string.IsNullOrEmpty(current)) current = Plugin.Settings.LastLook;
            if (string.IsNullOrEmpty(current)) current = Looks.DefaultFor(farming);
            // If the remembered look is not offered for this character, IndexOf gives -1 and the
            // picker starts at the first entry.
            pickerIndex = Math.Max(0, pickerLooks.IndexOf(current));
            pickerOpen = true;
            // Show the look straight away
            Looks.Chosen = pickerLooks[pickerIndex];
            Looks.Apply(farming);
        }

        void StepLook(int direction)
        {
            if (pickerLooks.Count == 0) return;
            // Adding the count before the modulo keeps a step back from 0 in range: with 5 looks,
            // (0 - 1 + 5) % 5 = 4.
            pickerIndex = (pickerIndex + direction + pickerLooks.Count) % pickerLooks.Count;
            Looks.Chosen = pickerLooks[pickerIndex];
            Looks.Apply(PlayerFarming.Instance);
        }

        void ConfirmLook()
        {
            pickerOpen = false;
            pickedThisWorld = true;
            Plugin.Settings.LastLook = Looks.Chosen;
            Notify("You are playing as " + Looks.Label(Looks.Chosen) + ". Press F8 to change.");
        }

        // The other players' looks, read straight from the snapshots that are
        // already here: no extra messages and nothing new to keep in step.
        List<string> OtherLooks() => peers.Values.Where(peer => peer.Latest != null).Select(peer =>
            (peer.Id == hostId ? "★ " : "") + peer.Name + ": " + Looks.Label(peer.Latest.Skin.Split('|')[0])).ToList();

        // --- the panel ----------------------------------------------------------

        Overlay overlay;
        bool statsVisible;

        static int Health(float value, float good, float okay)
        {
            // A negative value means no reading yet and gets neutral colour 0. Otherwise 1 is
            // good, 2 is okay and 3 is poor against the two limits given.
            if (value < 0) return 0;
            return value <= good ? 1 : value <= okay ? 2 : 3;
        }

        // Everything the F7 panel shows, grouped like a game's settings screen: the
        // player's own machine, the connection, and the session itself.
        List<KeyValuePair<string, List<Overlay.StatRow>>> StatsSections()
        {
            var performance = new List<Overlay.StatRow>
            {
                new Overlay.StatRow { Label = "FPS", Value = metrics.Fps.ToString("0"),
                    Health = metrics.Fps >= 55 ? 1 : metrics.Fps >= 30 ? 2 : 3 },
                new Overlay.StatRow { Label = "Frame time", Value = metrics.FrameMs.ToString("0.0") + " ms",
                    Health = Health(metrics.FrameMs, 18f, 34f) },
                new Overlay.StatRow { Label = "Worst frame", Value = metrics.WorstFrameMs.ToString("0.0") + " ms",
                    Health = Health(metrics.WorstFrameMs, 34f, 70f) },
            };

            var network = new List<Overlay.StatRow>
            {
                new Overlay.StatRow { Label = "Ping", Value = metrics.LastPing < 0 ? "waiting" : metrics.LastPing + " ms",
                    Health = Health(metrics.LastPing, 80f, 160f) },
                new Overlay.StatRow { Label = "Average / best / worst", Value = metrics.PingAverage < 0 ? "-"
                    : metrics.PingAverage + " / " + metrics.PingMin + " / " + metrics.PingMax + " ms",
                    Health = Health(metrics.PingAverage, 80f, 160f) },
                new Overlay.StatRow { Label = "Jitter", Value = metrics.Jitter + " ms", Health = Health(metrics.Jitter, 15f, 40f) },
                new Overlay.StatRow { Label = "Updates sent", Value = metrics.StatesSentPerSecond.ToString("0.0") + "/s" },
                new Overlay.StatRow { Label = "Updates received", Value = metrics.StatesReceivedPerSecond.ToString("0.0") + "/s" },
                new Overlay.StatRow { Label = "Data in / out", Value = (((client?.BytesIn ?? 0) / 1024f).ToString("0") + " / "
                    + ((client?.BytesOut ?? 0) / 1024f).ToString("0") + " KB") },
                new Overlay.StatRow { Label = "Puppet lag", Value = metrics.MaxPuppetLag.ToString("0.00"),
                    Health = peers.Count == 0 ? 0 : Health(metrics.MaxPuppetLag, 0.6f, 1.5f) },
                new Overlay.StatRow { Label = "Reconnects", Value = metrics.Reconnects.ToString(),
                    Health = metrics.Reconnects == 0 ? 1 : 2 },
            };

            var session = new List<Overlay.StatRow>
            {
                new Overlay.StatRow { Label = "Room", Value = string.IsNullOrEmpty(Plugin.Settings.Room) ? "none" : Plugin.Settings.Room },
                new Overlay.StatRow { Label = "Role", Value = Role == SessionRole.Host ? "Host" : "Guest" },
                new Overlay.StatRow { Label = "Players", Value = (peers.Count + (welcomed ? 1 : 0)).ToString() },
                new Overlay.StatRow { Label = "World transfer", Value = metrics.WorldTransferSeconds < 0 ? "none"
                    : (metrics.WorldTransferBytes / 1024f).ToString("0") + " KB in " + metrics.WorldTransferSeconds.ToString("0.0") + " s" },
                new Overlay.StatRow { Label = "Saving", Value = WorldFiles.PlayingGuestWorld ? "off (guest world)" : "normal" },
            };

            return new List<KeyValuePair<string, List<Overlay.StatRow>>>
            {
                new KeyValuePair<string, List<Overlay.StatRow>>("Performance", performance),
                new KeyValuePair<string, List<Overlay.StatRow>>("Network", network),
                new KeyValuePair<string, List<Overlay.StatRow>>("Session", session),
            };
        }

        void OnGUI()
        {
            if (Role == SessionRole.Off) return;

            // What the player can do with it.
            var lines = new List<string>();
            string room = Plugin.Settings.Room;
            int players = peers.Count + (welcomed ? 1 : 0);
            lines.Add(status);
            if (welcomed)
            {
                lines.Add("Room " + room + ", " + players + " player" + (players == 1 ? "" : "s")
                          + (pingMs >= 0 ? ", " + pingMs + " ms" : ""));
                foreach (var peer in peers.Values)
                    lines.Add((peer.Id == hostId ? "★ " : "• ") + peer.Name);
            }
            if (Role == SessionRole.Join && !worldStarted && welcomed)
                lines.Add(download != null
                    ? "Downloading world " + Mathf.RoundToInt(download.Progress * 100) + "%"
                    : (waitingReason ?? "Asking the host for their world..."));

            // A change of status earns the panel a few seconds to itself; after
            // that it fades away and leaves the game alone, and F9 brings it back.
            float now = Time.unscaledTime;
            // Once the time runs out the panel fades over 0.8 s: 0.4 s after the deadline alpha is
            // 0.5, and pinning holds it fully shown.
            float alpha = statusPinned ? 1f : Mathf.Clamp01((statusShownUntil - now) / 0.8f);
            var banners = toasts.Select(toast => new Overlay.Banner
            {
                Text = toast.Text,
                Alpha = Mathf.Clamp01(Mathf.Min((now - toast.Created) / 0.25f, (toast.Until - now) / 0.8f)),
            }).ToList();
            overlay.Draw(alpha, lines, banners);

            // The developer panel, when asked for: this session's numbers, grouped
            // like a game's settings screen.
            if (statsVisible) overlay.DrawStats(StatsSections());

            if (pickerOpen && pickerLooks.Count > 0)
            {
                int pressed = overlay.DrawPicker(Looks.Label(pickerLooks[pickerIndex]), pickerIndex + 1, pickerLooks.Count, OtherLooks());
                // The picker reports -1 for back, 1 for forward and 2 for confirm. Any other value
                // means nothing was pressed.
                if (pressed < 0) StepLook(-1);
                else if (pressed == 1) StepLook(1);
                else if (pressed == 2) ConfirmLook();
            }

            // Names stand over the players, not over the panel, so they survive the
            // panel being switched off with F9.
            bool paused = UIMenuBase.ActiveMenus != null && UIMenuBase.ActiveMenus.Count > 0;
            foreach (var peer in peers.Values)
                if (!paused && peer.Puppet != null) overlay.NameTag(peer.Puppet.Body, peer.Name, peer.Id == hostId);
            var me = PlayerFarming.Instance;
            // Our own tag shows only when someone else is in the room to play alongside.
            if (!paused && welcomed && peers.Count > 0 && me != null && me.Spine != null && InGame())
                overlay.NameTag(me.Spine.GetComponent<MeshRenderer>(), Plugin.Settings.PlayerName, Role == SessionRole.Host);
        }
    }
}
