/*
 * Lets the local player refuse, or break free from, being carried by a separate carry plugin in a
 * Photon-networked Unity game. The Photon client's events with code 188 that name the local view
 * as target are tracked. When refusal is on, or the escape key or jump is pressed, the plugin
 * broadcasts a drop and forces the avatar out of tumbling, retrying for a configurable window. Its
 * own code 189 shares each player's refusal state, kept in a static actor set, and carries
 * "blocked" notices that drive toasts. If the carry plugin's type exists, Harmony prefixes on
 * three of its methods check that set to stop a carry before it runs, while postfixes translate
 * MenuLib labels; Update drives every timer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RefuseCarryFriend
{
    // 可选依赖：检测到 CarryFriend 时拿到它的类型做 Harmony 拦截（真正的"拒绝"生效点）。
    // 不依赖 Harmony 的底线是 CarryFriend 的事件协议：
    // 自己被背起时立即广播 drop(2)，本地 TumbleRequest(false) 强制站起。
    [BepInPlugin(Guid, "RefuseCarryFriend", Version)]
    [BepInDependency("elrotia.carryfriend", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class RefuseCarryPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so every patch made here is registered under it.
        /// </summary>
        public const string Guid = "elrotia.refusecarryfriend";
        public const string Version = "0.1.0";

        /// <summary>
        /// Set in Awake; the static Harmony prefixes use it to reach the config and the toast, and
        /// skip that work while it is null.
        /// </summary>
        private static RefuseCarryPlugin _instance;

        // CarryFriend 事件协议（必须与 CarryFriend 保持一致）
        private const byte CarryEventCode = 188;
        /// <summary>
        /// In code-188 payloads the carrier view is element 0, the target view element 1, and the
        /// action is read from the last element.
        /// </summary>
        private const int ActionCarry = 1;
        private const int ActionDrop = 2;
        private const int TargetTypePlayer = 1;

        // —— 配置 ——
        private ConfigEntry<UiLanguage> _cfgLanguage;
        private ConfigEntry<KeyCode> _cfgEscapeKey;
        private ConfigEntry<KeyCode> _cfgRefuseKey;
        private ConfigEntry<bool> _cfgRefuse;
        private ConfigEntry<bool> _cfgHint;
        private ConfigEntry<float> _cfgRetryWindow;

        private Harmony _harmony;

        // —— 跟随当前背着我的是谁（按 CarryFriend 的 carrierViewId）——
        private int _carrierViewId;
        /// <summary>
        /// Start of the current carry, used by TickCarrierTimeout to clear the state after 4
        /// seconds.
        /// </summary>
        private float _carrierSince;
        /// <summary>
        /// While Time.time is below this, TickRetry keeps asking the tumble to stand up.
        /// </summary>
        private float _retryUntil;
        private float _nextRetry;
        /// <summary>
        /// Throttles TryBreakFree to one run per 0.2 seconds, because Update can call it every
        /// frame while refusal is on.
        /// </summary>
        private float _lastBreakFree;

        // —— 房间身份广播（让其他用户端知道'你拒绝被背起'；发给房间内其他用户端）——
        private LoadBalancingClient _client;
        /// <summary>
        /// True while in a multiplayer Photon room; TickRoomState resets room state whenever it
        /// flips.
        /// </summary>
        private bool _wasInRoom;
        /// <summary>
        /// Last local view id that was announced; a new id makes TickAnnounce send at once.
        /// </summary>
        private int _lastLocalViewId;
        private float _nextAnnounce;
        private float _nextPrune;
        private const byte RefuseEventCode = 189;
        /// <summary>
        /// First element of every code-189 payload; HandleRefuseEvent drops payloads that lack it.
        /// </summary>
        private const string RefuseMagic = "RCF1";
        // 目标类型: 我拒绝背起时向背我的人发送的"被拒绝"通知
        private const int RefuseActionBlocked = 2;
        /// <summary>
        /// Time of the last blocked notice sent over the network, limiting them to one per 0.75
        /// seconds.
        /// </summary>
        private float _lastNotifySent;

        // 房间内声明拒绝被背起的玩家（ActorNumber）
        private static readonly HashSet<int> RefusedActors = new HashSet<int>(8);

        // —— 视图内提示 ——
        private string _toastText;
        private float _toastUntil;
        private GUIStyle _hintStyle;
        private GUIStyle _hintShadow;
        private GUIStyle _toastStyle;
        private GUIStyle _toastShadow;
        /// <summary>
        /// Font size the cached styles were built for; zero forces a rebuild, since real sizes are
        /// at least 14.
        /// </summary>
        private int _styleSize;

        // PlayerTumble/PlayerController 的访问缓存（反射）
        private static readonly FieldInfo F_AvatarTumble = AccessTools.Field(typeof(PlayerAvatar), "tumble");
        private static readonly FieldInfo F_AvatarIsTumbling = AccessTools.Field(typeof(PlayerAvatar), "isTumbling");
        private static readonly FieldInfo F_TumbleIsTumbling = AccessTools.Field(typeof(PlayerTumble), "isTumbling");
        private static readonly FieldInfo F_TumbleInputDisable = AccessTools.Field(typeof(PlayerController), "tumbleInputDisableTimer");
        /// <summary>
        /// Looked up lazily from the first carry-plugin instance seen, and looked up again on each
        /// call while it stays null.
        /// </summary>
        private static FieldInfo F_IsRKeyHold;

        // 菜单 UI 劫持缓存
        private static readonly Dictionary<Type, FieldInfo> LabelFieldCache = new Dictionary<Type, FieldInfo>(8);
        private static readonly Dictionary<Type, PropertyInfo> TextPropCache = new Dictionary<Type, PropertyInfo>(8);
        /// <summary>
        /// Translated menu labels kept so a language change can rewrite them; RefreshLiveLabels
        /// drops dead entries.
        /// </summary>
        private static readonly List<LiveLabel> LiveLabels = new List<LiveLabel>(64);

        /// <summary>
        /// The weak reference lets the menu objects be collected, and Raw keeps the untranslated
        /// key to translate again.
        /// </summary>
        private sealed class LiveLabel
        {
            public WeakReference Tmp;
            public string Raw;
        }

        /// <summary>
        /// Binds config, installs menu hooks before carry hooks, and attaches handlers that react
        /// to live config edits.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            _harmony = new Harmony(Guid);

            _cfgLanguage = Config.Bind("General", "Language", UiLanguage.Auto,
                "界面语言 / UI language（Auto = 跟随游戏语言 / follow game locale）");
            // Runs before the menu hooks are installed so the first labels they translate use the
            // configured language.
            ApplyLanguage();
            // Changing the language also rewrites menu labels that are already on screen.
            _cfgLanguage.SettingChanged += (c, d) => { ApplyLanguage(); RefreshLiveLabels(); };

            _cfgEscapeKey = Config.Bind("General", "Escape Key", KeyCode.Space,
                "被背起时按此键脱落 / Key used to break free while being carried.");
            _cfgRefuseKey = Config.Bind("General", "Refuse Key", KeyCode.F1,
                "一键切换允许/拒绝被背起 / Key to toggle allow & refuse being carried.");
            _cfgRefuse = Config.Bind("General", "Refuse Being Carried", false,
                "开启后自动脱落并拒绝任何人背你（可用上面的按键实时切换）/ When on, auto break free and refuse any carrier.");
            // Toggling by key or menu both land here: toast, tell the room, and if already carried
            // while turning refusal on, break free at once.
            _cfgRefuse.SettingChanged += (c, d) =>
            {
                SetToast(_cfgRefuse.Value ? L10n.T("拒绝被背起", "Refusing carry") : L10n.T("允许被背起", "Allowing carry"), 3f);
                // 立刻告知其他用户端：这台机现在的状态变了。
                SendRefuseState(_cfgRefuse.Value);
                if (_cfgRefuse.Value && _carrierViewId != 0) TryBreakFree();
            };
            _cfgHint = Config.Bind("General", "Show Hint", true,
                "被背起时在左下角显示提示 / Show a small hint in the bottom-left corner while carried.");
            _cfgRetryWindow = Config.Bind("General", "Retry Window (s)", 2.5f,
                new ConfigDescription("按键后持续强制站立的时长（秒）/ How long to keep forcing stand-up after breaking free.",
                    new AcceptableValueRange<float>(0f, 10f)));

            InstallMenuHooks();
            InstallCarryHooks();

            Logger.LogInfo("RefuseCarryFriend v" + Version + " 已加载。");
        }

        // —— 主循环 ——
        private void Update()
        {
            // The network ticks run before any early return so refusal state is announced and
            // pruned even with no avatar or in a menu.
            try
            {
                // 房间身份广播（即使不在单人场景内也要运转）
                SyncClient();
                TickRoomState();
                TickAnnounce();
                TickRefusalPrune();

                TickRetry();

                // Leaving the room drops any carrier, since drop events can no longer arrive.
                if (!PhotonNetwork.InRoom)
                {
                    ClearCarrier();
                }
                TickCarrierTimeout();

                // Toggle is read before the avatar check, so it works in menus and before a level
                // loads.
                if (Input.GetKeyDown(_cfgRefuseKey.Value)) ToggleRefuse();

                // Break-free needs a local avatar and must not fire from key presses in a menu
                // level.
                if (PlayerAvatar.instance == null) return;
                if (SemiFunc.MenuLevel()) return;

                // With refusal on, a known carrier means breaking free every frame; TryBreakFree's
                // 0.2 second throttle limits the actual attempts.
                if (_cfgRefuse.Value && _carrierViewId != 0)
                {
                    TryBreakFree();
                    return;
                }

                if (_carrierViewId == 0) return;

                // Either the configured key or the game's jump input starts a manual escape.
                if (Input.GetKeyDown(_cfgEscapeKey.Value) || SemiFunc.InputDown(InputKey.Jump))
                {
                    TryBreakFree();
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Update 异常: " + ex.Message);
            }
        }

        private void ApplyLanguage()
        {
            L10n.Mode = _cfgLanguage.Value;
            L10n.Refresh();
            // Zero never matches a computed size (minimum 14), so the next draw rebuilds the
            // styles, picking up the new language's text.
            _styleSize = 0; // 强制重建样式
        }

        private void ToggleRefuse()
        {
            // Assigning the config value raises SettingChanged, which does the toast, the
            // broadcast and the break-free.
            _cfgRefuse.Value = !_cfgRefuse.Value; // 会触发 SettingChanged（提示 + 广播）
        }

        // —— PhotonNetwork：监听 CarryFriend 的广播 ——
        // 挂 PhotonNetwork.NetworkingClient 的 EventReceived 来监听被背起的广播（事件码 = CarryEventCode）。
        private void SyncClient()
        {
            // Photon can replace NetworkingClient; the handler must move to the new instance or
            // events stop arriving.
            var c = PhotonNetwork.NetworkingClient;
            if (c == _client) return;
            if (_client != null) _client.EventReceived -= OnPhotonEvent;
            _client = c;
            // A carry tracked on the old client cannot be trusted after the switch.
            ClearCarrier();
            if (_client != null) _client.EventReceived += OnPhotonEvent;
        }

        private void OnPhotonEvent(EventData data)
        {
            try
            {
                // Events with code 189 belong to this plugin and are handled first; anything other
                // than 188 is ignored after that.
                if (data == null) return;
                // 收到另一个用户端广播的拒绝状态 / 拒绝通知
                if (data.Code == RefuseEventCode)
                {
                    HandleRefuseEvent(data);
                    return;
                }
                if (data.Code != CarryEventCode) return;
                var payload = data.CustomData as object[];
                // Four elements are required so indexes 0, 1 and the last (action) all exist.
                if (payload == null || payload.Length < 4) return;

                // Example: {12001, 3001, 1, 1} gives action 1 (carry) with carrier 12001 and
                // target 3001.
                int action = Convert.ToInt32(payload[payload.Length - 1]);
                if (action != ActionCarry && action != ActionDrop) return;

                int localViewId = LocalViewId();
                if (localViewId == 0) return;
                int carrierViewId = Convert.ToInt32(payload[0]);
                int targetViewId = Convert.ToInt32(payload[1]);
                // Only carries of the local avatar matter; events about other players are dropped.
                if (targetViewId != localViewId) return;

                if (action == ActionCarry)
                {
                    // A carry with no carrier view cannot be dropped or reported later, so it is
                    // ignored.
                    if (carrierViewId == 0) return;
                    _carrierViewId = carrierViewId;
                    _carrierSince = Time.time;
                    _retryUntil = 0f;
                    if (_cfgRefuse.Value) TryBreakFree();
                }
                else
                {
                    // A drop clears the state only if it is a wildcard (carrier 0) or comes from
                    // the current carrier, so a stale drop from someone else cannot end a newer
                    // carry.
                    if (carrierViewId == 0 || carrierViewId == _carrierViewId)
                        ClearCarrier();
                }
            }
            catch
            {
            }
        }

        // —— 房间身份广播 ——
        private void TickRoomState()
        {
            // Transitions in either direction reset carrier, refusal set and announce timer, so
            // nothing from the previous room carries over.
            bool now = PhotonNetwork.InRoom && SemiFunc.IsMultiplayer();
            if (now == _wasInRoom) return;
            _wasInRoom = now;
            ClearCarrier();
            RefusedActors.Clear();
            _lastLocalViewId = 0;
            // TickAnnounce runs right after in the same Update and sees the timer already due, so
            // it also sends.
            _nextAnnounce = Time.time;
            if (now && _cfgRefuse.Value) SendRefuseState(true);
        }

        private void TickAnnounce()
        {
            // Only refusers announce; allowing is sent once by SendRefuseState on toggle and never
            // repeated.
            if (!_cfgRefuse.Value || !_wasInRoom) return;
            int viewId = LocalViewId();
            if (viewId != 0 && viewId != _lastLocalViewId)
            {
                _lastLocalViewId = viewId;
                // A new local view id usually means a new avatar, so the announce is forced out
                // now instead of waiting.
                _nextAnnounce = 0f;
            }
            if (Time.time < _nextAnnounce) return;
            // Re-announces every 2.5 seconds so players who join later still learn the state.
            _nextAnnounce = Time.time + 2.5f;
            SendRefuseState(true);
        }

        // 剔除已离开房间的玩家
        private void TickRefusalPrune()
        {
            // Runs at most every 5 seconds; an empty set skips the room lookup.
            if (Time.time < _nextPrune) return;
            _nextPrune = Time.time + 5f;
            if (RefusedActors.Count == 0) return;
            var room = PhotonNetwork.CurrentRoom;
            // With no current room every stored actor is stale.
            if (room == null) { RefusedActors.Clear(); return; }
            List<int> stale = null;
            foreach (int id in RefusedActors)
                if (!room.Players.ContainsKey(id)) { if (stale == null) stale = new List<int>(4); stale.Add(id); }
            if (stale == null) return;
            for (int i = 0; i < stale.Count; i++) RefusedActors.Remove(stale[i]);
        }

        private void SendRefuseState(bool refusing)
        {
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.NetworkingClient == null) return;
                // State payload is two elements: the marker and 1 for refusing, 0 for allowing.
                var payload = new object[] { RefuseMagic, refusing ? 1 : 0 };
                // Others only: the local state is read from config, never from the set.
                var opts = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                PhotonNetwork.RaiseEvent(RefuseEventCode, payload, opts, SendOptions.SendReliable);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("广播拒绝状态失败: " + ex.Message);
            }
        }

        // 收到: 用户端拒绝状态 / 拒绝背起时的通知（blocked notify）
        private void HandleRefuseEvent(EventData data)
        {
            var payload = data.CustomData as object[];
            if (payload == null || payload.Length < 2) return;
            // A non-string or different first element means the event is not from this plugin.
            if (!(payload[0] is string) || (string)payload[0] != RefuseMagic) return;

            // Four elements with action 2 mark a blocked notice {marker, target view, carrier
            // view, 2}; shorter payloads are state updates.
            if (payload.Length >= 4 && Convert.ToInt32(payload[3]) == RefuseActionBlocked)
            {
                HandleBlockedNotify(Convert.ToInt32(payload[1]), Convert.ToInt32(payload[2]));
                return;
            }

            // The sender's actor number identifies whose state this is; non-positive numbers are
            // ignored.
            int actor = data.Sender;
            if (actor <= 0) return;
            // Any non-zero flag counts as refusing.
            if (Convert.ToInt32(payload[1]) != 0) RefusedActors.Add(actor);
            else RefusedActors.Remove(actor);
        }

        // 若我是背人者显示"对方拒绝被背起"，若我是被背者则提醒已拒绝
        private void HandleBlockedNotify(int targetViewId, int carrierViewId)
        {
            int local = LocalViewId();
            if (local == 0) return;
            // As carrier, the toast names the refusing target, falling back to a generic text when
            // no nickname is found.
            if (local == carrierViewId)
            {
                string name = NameOfView(targetViewId);
                SetToast(string.IsNullOrEmpty(name) ? L10n.T("对方拒绝被背起", "They refuse to be carried")
                    : L10n.T(name + " 拒绝被背起", name + " refuses to be carried"), 2.5f);
                return;
            }
            // As target, the toast names who tried; if the local view is neither, nothing is
            // shown.
            if (local == targetViewId)
            {
                string name = NameOfView(carrierViewId);
                SetToast(string.IsNullOrEmpty(name) ? L10n.T("已拒绝被背起请求", "Carry request refused")
                    : L10n.T(name + " 想背你，已拒绝", name + " tried to carry you — refused"), 2.5f);
            }
        }

        private void ShowBlockedToast(int targetViewId, int carrierViewId)
        {
            HandleBlockedNotify(targetViewId, carrierViewId);
            // The local toast always shows, but the network notice is limited to one per 0.75
            // seconds because a carry attempt can hit several prefixes.
            if (Time.time - _lastNotifySent < 0.75f) return; // 防刷
            _lastNotifySent = Time.time;
            SendBlockedNotify(targetViewId, carrierViewId);
        }

        private void SendBlockedNotify(int targetViewId, int carrierViewId)
        {
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.NetworkingClient == null) return;
                // Same event code as state updates; the fourth element makes HandleRefuseEvent
                // treat it as a notice.
                var payload = new object[] { RefuseMagic, targetViewId, carrierViewId, RefuseActionBlocked };
                var opts = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                PhotonNetwork.RaiseEvent(RefuseEventCode, payload, opts, SendOptions.SendReliable);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("广播拒绝提示失败: " + ex.Message);
            }
        }

        // —— 屏幕提示 ——
        private void SetToast(string text, float seconds)
        {
            _toastText = text;
            // Durations under 0.1 seconds are raised to 0.1 so a toast is always visible briefly.
            _toastUntil = Time.time + Mathf.Max(0.1f, seconds);
        }

        // —— 兼容 CarryFriend：拦截它的内建背起流程以真正"拒绝"（可选）——
        private void InstallCarryHooks()
        {
            try
            {
                // Without this type only the event path works: the carry happens, then the local
                // player breaks free.
                var carryType = AccessTools.TypeByName("Elrotia_CarryFriend.CarryFriendBehaviour");
                if (carryType == null)
                {
                    Logger.LogInfo("未检测到 CarryFriend，仅使用事件协议（被背时立即挣脱）。");
                    return;
                }

                int hooked = 0;
                // 主入口：收口拒绝
                var processCarryTransfer = AccessTools.Method(carryType, "ProcessCarryTransfer", new[] { typeof(int), typeof(int), typeof(int) });
                // Each target is patched only if found with the exact parameter types; the count
                // reports how many matched.
                if (processCarryTransfer != null)
                {
                    // A Harmony prefix returning false skips the original method, which is how the
                    // carry is refused.
                    _harmony.Patch(processCarryTransfer, prefix: new HarmonyMethod(AccessTools.Method(typeof(RefuseCarryPlugin), "ProcessCarryTransferPrefix")));
                    hooked++;
                }
                // 兜底：ExecuteCarryEvent
                var executeCarryEvent = AccessTools.Method(carryType, "ExecuteCarryEvent", new[] { typeof(PlayerAvatar), typeof(int), typeof(int) });
                if (executeCarryEvent != null)
                {
                    _harmony.Patch(executeCarryEvent, prefix: new HarmonyMethod(AccessTools.Method(typeof(RefuseCarryPlugin), "ExecuteCarryEventPrefix")));
                    hooked++;
                }
                // 本地兜底：远端背起事件的处理
                var handleCarryAction = AccessTools.Method(carryType, "HandleCarryAction", new[] { typeof(int), typeof(int), typeof(int), typeof(int) });
                if (handleCarryAction != null)
                {
                    _harmony.Patch(handleCarryAction, prefix: new HarmonyMethod(AccessTools.Method(typeof(RefuseCarryPlugin), "HandleCarryActionPrefix")));
                    hooked++;
                }

                Logger.LogInfo("CarryFriend 背起拦截已挂载（" + hooked + " 个方法）。");
                // Zero hooks means the type exists but no signature matched, leaving only the
                // event path.
                if (hooked == 0)
                    Logger.LogWarning("检测到 CarryFriend，但未找到拦截目标，真实拒绝可能不生效。");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("CarryFriend 拦截失败: " + ex.Message);
            }
        }

        // 返回 true = 放行原逻辑；false = 拒绝。
        // 只处理"背起"type==1，其余动作放行。
        // 拦截时同时向对方发送拒绝通知，让他能立刻显示"XX 拒绝被背起"。
        private static bool ProcessCarryTransferPrefix(int __0, int __1, int __2)
        {
            try
            {
                // __0 is the carrier, __1 the target, __2 the action; only action 1 can be
                // blocked.
                if (__2 != ActionCarry) return true;
                return !BlockCarry(__0, __1, notify: true); // BlockCarry==true(拒绝) -> 返回 false(拦截)
            }
            catch
            {
                // On any error the original runs, so a failure here never stops the other plugin's
                // flow.
                return true;
            }
        }

        // __0 本地头像, __1 对方 viewId, __2 动作
        private static bool ExecuteCarryEventPrefix(object __instance, PlayerAvatar __0, int __1, int __2)
        {
            try
            {
                if (__2 != ActionCarry) return true;
                bool rKeyHold = false;
                // The field is resolved from the runtime instance type, since the type is only
                // known through reflection.
                if (F_IsRKeyHold == null && __instance != null)
                    F_IsRKeyHold = AccessTools.Field(__instance.GetType(), "_isRKeyHold");
                if (F_IsRKeyHold != null) rKeyHold = (bool)F_IsRKeyHold.GetValue(__instance);
                int localViewId = ViewIdOf(__0);
                // When _isRKeyHold is true the other view is the carrier and the local avatar the
                // target; otherwise the local avatar carries the other view.
                int carrierViewId = rKeyHold ? __1 : localViewId;
                int targetViewId = rKeyHold ? localViewId : __1;
                if (targetViewId == 0) return true;
                // 按住 R 时自己是被背者：本地已拒绝则直接拦下并提示
                if (rKeyHold && targetViewId == localViewId)
                {
                    // Here the refusal is the local one, so the local player gets a toast and no
                    // network notice is sent.
                    if (!IsRefusingView(localViewId)) return true;
                    if (_instance != null)
                        _instance.SetToast(L10n.T("你已拒绝被背起", "You are refusing to be carried"), 2f);
                    return false;
                }
                // Otherwise the remote target's announced state decides, e.g. target actor 2 in
                // RefusedActors blocks the carry and notifies.
                return !BlockCarry(carrierViewId, targetViewId, notify: true);
            }
            catch
            {
                return true;
            }
        }

        // 本地防线：远端事件处理会直接执行"背起"。
        // 本机已拒绝且被背的是我时，记下背人者并立即挣脱。
        private static bool HandleCarryActionPrefix(int __0, int __1, int __2, int __3)
        {
            try
            {
                // __0 carrier, __1 target, __2 target type, __3 action; only player carries are
                // checked.
                if (__3 != ActionCarry || __2 != TargetTypePlayer) return true;
                int local = LocalViewId();
                // Notices are sent only when the local player is one of the two sides, so
                // bystanders stay quiet.
                bool isMine = local != 0 && (local == __0 || local == __1);
                if (!BlockCarry(__0, __1, notify: isMine)) return true; // 放行
                // When the local player is the refused target, the carrier is recorded so
                // TryBreakFree broadcasts a drop naming it.
                if (local != 0 && local == __1 && _instance != null)
                {
                    _instance._carrierViewId = __0;
                    _instance._carrierSince = Time.time;
                    _instance.TryBreakFree();
                }
                return false;
            }
            catch
            {
                return true;
            }
        }

        private static bool BlockCarry(int carrierViewId, int targetViewId, bool notify)
        {
            // Only the target's refusal matters; view 0 or an unknown view is treated as not
            // refusing.
            if (targetViewId == 0 || !IsRefusingView(targetViewId)) return false;
            if (notify && _instance != null) _instance.ShowBlockedToast(targetViewId, carrierViewId);
            return true;
        }

        // 是否拒绝：本地人看本地开关，他人看最近一次同步的该人开关。
        private static bool IsRefusingView(int viewId)
        {
            if (viewId == 0) return false;
            var local = PlayerAvatar.instance;
            // Local avatar uses the live config value; others use their last announced state.
            if (local != null && ViewIdOf(local) == viewId)
                return _instance != null && _instance._cfgRefuse.Value;
            PlayerAvatar a = FindAvatarByViewId(viewId);
            if (a == null || a.photonView == null) return false;
            // Refusal is keyed by Photon owner actor, so it survives the player's avatar view
            // changing.
            return RefusedActors.Contains(a.photonView.OwnerActorNr);
        }

        private static PlayerAvatar FindAvatarByViewId(int viewId)
        {
            var local = PlayerAvatar.instance;
            // The local avatar is checked first, then a linear scan of the game director's player
            // list.
            if (local != null && ViewIdOf(local) == viewId) return local;
            GameDirector gd = GameDirector.instance;
            if (gd == null || gd.PlayerList == null) return null;
            var list = gd.PlayerList;
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i];
                if (p != null && ViewIdOf(p) == viewId) return p;
            }
            return null;
        }

        private static string NameOfView(int viewId)
        {
            PlayerAvatar a = FindAvatarByViewId(viewId);
            if (a == null || a.photonView == null || a.photonView.Owner == null) return null;
            // Returns null whenever avatar, view or owner is missing; callers then use generic
            // text.
            return a.photonView.Owner.NickName;
        }

        // —— 检测与挣脱逻辑 ——
        private void ClearCarrier()
        {
            _carrierViewId = 0;
            _carrierSince = 0f;
            _retryUntil = 0f;
        }

        // 放下广播可能收不到，这里兜底：超时且本地已不处于翻滚时清掉标记。
        private void TickCarrierTimeout()
        {
            if (_carrierViewId == 0) return;
            // After 4 seconds without a drop, the carry is assumed over once the avatar is no
            // longer tumbling.
            if (Time.time - _carrierSince < 4f) return;
            PlayerAvatar local = PlayerAvatar.instance;
            if (local == null || !IsTumbling(local)) ClearCarrier();
        }

        private void TryBreakFree()
        {
            // Example: calls at 10.00 and 10.15 seconds run once; the next can run at 10.20.
            if (Time.time - _lastBreakFree < 0.2f) return;
            _lastBreakFree = Time.time;

            PlayerAvatar local = PlayerAvatar.instance;
            if (local == null) return;
            int localViewId = ViewIdOf(local);
            int carrierViewId = _carrierViewId;
            // Cleared before sending so the drop and the stand-up run once for this carrier even
            // if more carry events follow.
            ClearCarrier();

            // 1) 主动广播脱落，让背人那头看到"被放下"
            if (localViewId != 0 && carrierViewId != 0)
            {
                // Sent as a normal code-188 drop {carrier, target, 1, 2} so the carrier's side
                // releases the local player.
                BroadcastDrop(carrierViewId, localViewId);
                Logger.LogInfo("挣脱：请求放下 (carrier view " + carrierViewId + ")");
            }

            // 2) 本地强制站立
            ForceStandUp(local);
            // Negative config values are treated as 0, which disables retries; e.g. 2.5 gives up
            // to about ten retries 0.25 seconds apart.
            _retryUntil = Time.time + Mathf.Max(0f, _cfgRetryWindow.Value);
            _nextRetry = 0f;
        }

        private void BroadcastDrop(int carrierViewId, int targetViewId)
        {
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.NetworkingClient == null) return;
                object[] payload = { carrierViewId, targetViewId, TargetTypePlayer, ActionDrop };
                var opts = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                PhotonNetwork.RaiseEvent(CarryEventCode, payload, opts, SendOptions.SendReliable);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("发送解除事件失败: " + ex.Message);
            }
        }

        // 持续一小段时间：仍在翻滚就反复尝试站起，直到站起或超时
        private void TickRetry()
        {
            // Stops at the window end or once the tumble reports it is not tumbling.
            if (Time.time >= _retryUntil) return;
            if (Time.time < _nextRetry) return;
            PlayerAvatar local = PlayerAvatar.instance;
            if (local == null) return;
            PlayerTumble tumble = GetTumble(local);
            if (tumble == null || !IsTumbling(tumble)) return;
            // Retries are spaced 0.25 seconds so the tumble is not asked every frame.
            _nextRetry = Time.time + 0.25f;
            RequestStandUp(tumble);
        }

        // 本地恢复：恢复移动输入 + 强制站起
        private void ForceStandUp(PlayerAvatar avatar)
        {
            try
            {
                PlayerController pc = PlayerController.instance;
                if (pc != null)
                {
                    // Zeroing the input-disable timer and re-enabling the controller gives
                    // movement back immediately after standing.
                    if (F_TumbleInputDisable != null) F_TumbleInputDisable.SetValue(pc, 0f);
                    pc.enabled = true;
                    pc.Crouching = false;
                }
                PlayerTumble tumble = GetTumble(avatar);
                if (tumble != null) RequestStandUp(tumble);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("本地恢复失败: " + ex.Message);
            }
        }

        private void RequestStandUp(PlayerTumble tumble)
        {
            try
            {
                if (tumble == null || !IsTumbling(tumble)) return;
                // A request with false asks the tumble to end; it is sent only while the tumble
                // reports tumbling.
                tumble.TumbleRequest(false, false);
            }
            catch
            {
            }
        }

        private static PlayerTumble GetTumble(PlayerAvatar avatar)
        {
            // Reflection errors return null or false so callers treat them as no tumble.
            if (avatar == null || F_AvatarTumble == null) return null;
            try { return F_AvatarTumble.GetValue(avatar) as PlayerTumble; } catch { return null; }
        }

        private static bool IsTumbling(PlayerAvatar avatar)
        {
            if (avatar == null || F_AvatarIsTumbling == null) return false;
            try { return (bool)F_AvatarIsTumbling.GetValue(avatar); } catch { return false; }
        }

        private static bool IsTumbling(PlayerTumble tumble)
        {
            if (tumble == null || F_TumbleIsTumbling == null) return false;
            try { return (bool)F_TumbleIsTumbling.GetValue(tumble); } catch { return false; }
        }

        private static int ViewIdOf(PlayerAvatar avatar)
        {
            if (avatar == null || avatar.photonView == null) return 0;
            return avatar.photonView.ViewID;
        }

        private static int LocalViewId()
        {
            return ViewIdOf(PlayerAvatar.instance);
        }

        private void OnGUI()
        {
            // OnGUI runs several times per frame for different events; both overlays are drawn
            // each time.
            if (Event.current == null) return;

            if (_cfgHint.Value && _carrierViewId != 0)
                DrawCarriedHint();

            if (Time.time < _toastUntil && !string.IsNullOrEmpty(_toastText))
                DrawToast();
        }

        private void DrawCarriedHint()
        {
            // Scale follows a 1080-pixel height with a floor of 0.75: at 720p 19 × 0.75 rounds to
            // 14, at 1440p 19 × 1.333 rounds to 25.
            float scale = Mathf.Max(0.75f, Screen.height / 1080f);
            int size = Mathf.RoundToInt(19f * scale);
            EnsureStyles(size);

            string line1 = L10n.T("被背起时空格脱落", "Press SPACE to break free");
            string line2 = _cfgRefuse.Value
                ? L10n.T("按 F1 切换 允许/拒绝 被背起（当前：拒绝）", "F1: allow / refuse being carried (now: REFUSED)")
                : L10n.T("按 F1 切换 允许/拒绝 被背起（当前：允许）", "F1: allow / refuse being carried (now: ALLOWED)");

            float lineH = size * 1.4f;
            float margin = 18f * scale;
            float blockH = lineH * 2f;
            // Two lines are stacked upward from the bottom margin, so the block stays in the
            // lower-left corner.
            float y = Screen.height - margin - blockH;
            float width = Screen.width * 0.5f;
            DrawShadowed(new Rect(margin, y, width, lineH), line1, _hintStyle, _hintShadow, scale);
            DrawShadowed(new Rect(margin, y + lineH, width, lineH), line2, _hintStyle, _hintShadow, scale);
        }

        private void DrawToast()
        {
            float scale = Mathf.Max(0.75f, Screen.height / 1080f);
            int size = Mathf.RoundToInt(31f * scale);
            EnsureStyles(size);

            float h = size * 2f;
            float margin = 18f * scale;
            float width = Screen.width * 0.55f;
            // At 1080p the toast is 31 pixels high text in a 62-pixel box centred vertically on
            // the left.
            DrawShadowed(new Rect(margin, Screen.height * 0.5f - h * 0.5f, width, h), _toastText, _toastStyle, _toastShadow, scale);
        }

        // 阴影效果：先画偏移的阴影，再画正文
        private static void DrawShadowed(Rect rect, string text, GUIStyle style, GUIStyle shadow, float scale)
        {
            // The shadow is offset by 1.5 pixels times scale and drawn first so the text lands on
            // top.
            Rect shadowRect = new Rect(rect.x + 1.5f * scale, rect.y + 1.5f * scale, rect.width, rect.height);
            GUI.Label(shadowRect, text, shadow);
            GUI.Label(rect, text, style);
        }

        private void EnsureStyles(int size)
        {
            // Both hint and toast styles are rebuilt together, sized by whichever caller asked
            // last.
            if (_styleSize == size && _hintStyle != null) return;
            _styleSize = size;

            _hintStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                alignment = TextAnchor.MiddleLeft,
                fontStyle = FontStyle.Normal,
                wordWrap = false
            };
            _hintStyle.normal.textColor = Color.white;

            // Shadow copies the main style so only the colour differs.
            _hintShadow = new GUIStyle(_hintStyle);
            _hintShadow.normal.textColor = new Color(0f, 0f, 0f, 0.75f);

            _toastStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                alignment = TextAnchor.MiddleLeft,
                fontStyle = FontStyle.Bold,
                wordWrap = true
            };
            _toastStyle.normal.textColor = Color.white;

            _toastShadow = new GUIStyle(_toastStyle);
            _toastShadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
        }

        // —— MenuLib 文字 Harmony 劫持（把配置菜单文本换成当前语言）——
        private void InstallMenuHooks()
        {
            try
            {
                // MenuLib is looked up by name, so without it the menu keeps untranslated labels.
                var menuType = AccessTools.TypeByName("MenuLib.MenuAPI");
                if (menuType == null)
                {
                    Logger.LogInfo("未检测到 MenuLib，跳过配置菜单中文化。");
                    return;
                }

                var postfix = AccessTools.Method(typeof(RefuseCarryPlugin), nameof(MenuLabelPostfix));
                string[] names = { "CreateREPOLabel", "CreateREPOButton", "CreateREPOToggle",
                                   "CreateREPOSlider", "CreateREPOInputField", "CreateREPOPopupPage" };
                int n = 0;
                foreach (var m in menuType.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (Array.IndexOf(names, m.Name) < 0) continue;
                    var ps = m.GetParameters();
                    // The postfix translates argument 0, so only overloads whose first parameter
                    // is a string are patched.
                    if (ps.Length == 0 || ps[0].ParameterType != typeof(string)) continue;
                    try
                    {
                        // A single method that fails to patch is skipped so the others still get
                        // the postfix.
                        _harmony.Patch(m, postfix: new HarmonyMethod(postfix));
                        n += 1;
                    }
                    catch { }
                }
                Logger.LogInfo("配置菜单中英切换已挂载（" + n + " 个 UI 方法）。");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("配置菜单劫持失败: " + ex.Message);
            }
        }

        private static void MenuLabelPostfix(object[] __args, object __result)
        {
            try
            {
                // The returned component supplies the text object; without a result or a first
                // argument there is nothing to relabel.
                if (__args == null || __args.Length == 0 || __result == null) return;
                string raw = __args[0] as string;
                if (string.IsNullOrEmpty(raw)) return;
                // A null translation means the label is left as the caller passed it and not
                // tracked.
                string translated = L10n.ConfigLabel(raw);
                if (translated == null) return;

                object tmp = GetLabelTmp(__result);
                if (tmp == null) return;
                SetTmpText(tmp, translated);
                // Stored weakly with the raw key so RefreshLiveLabels can translate it again
                // later.
                LiveLabels.Add(new LiveLabel { Tmp = new WeakReference(tmp), Raw = raw });
            }
            catch
            {
            }
        }

        private static object GetLabelTmp(object component)
        {
            try
            {
                Type ct = component.GetType();
                FieldInfo fi;
                if (!LabelFieldCache.TryGetValue(ct, out fi))
                {
                    // Tries labelTMP first and falls back to headerTMP, for components that only
                    // have a header.
                    fi = AccessTools.Field(ct, "labelTMP") ?? AccessTools.Field(ct, "headerTMP");
                    LabelFieldCache[ct] = fi;
                }
                return fi != null ? fi.GetValue(component) : null;
            }
            catch
            {
                return null;
            }
        }

        private static void SetTmpText(object tmp, string text)
        {
            try
            {
                if (tmp == null) return;
                Type ct = tmp.GetType();
                PropertyInfo pi;
                if (!TextPropCache.TryGetValue(ct, out pi))
                {
                    // Looks up a public instance text property by name, cached per type like the
                    // label field.
                    pi = ct.GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
                    TextPropCache[ct] = pi;
                }
                if (pi != null) pi.SetValue(tmp, text);
            }
            catch
            {
            }
        }

        private static void RefreshLiveLabels()
        {
            // Over 512 tracked labels the list is emptied, so those labels keep their current text
            // on language changes.
            if (LiveLabels.Count > 512) LiveLabels.Clear();
            // Walks backwards so RemoveAt does not shift entries not yet visited.
            for (int i = LiveLabels.Count - 1; i >= 0; i--)
            {
                LiveLabel item = LiveLabels[i];
                object tmp = item.Tmp.Target;
                UnityEngine.Object uo = tmp as UnityEngine.Object;
                // A destroyed Unity object compares equal to null through Unity's overloaded ==,
                // even while the C# reference is still alive; the cast tests the reference itself,
                // because the overloaded != would also call a destroyed object null.
                if (tmp == null || ((object)uo != null && uo == null)) { LiveLabels.RemoveAt(i); continue; }
                string translated = L10n.ConfigLabel(item.Raw);
                // Labels that no longer have a translation are dropped instead of being
                // overwritten.
                if (translated == null) { LiveLabels.RemoveAt(i); continue; }
                SetTmpText(tmp, translated);
            }
        }
    }
}
