/*
 * Gives keyboard and speech access to the Friends panel on the Profile screen. Postfixes on the
 * profile controller's OnActivate and OnDeactivate record which friends HUB controller and panel
 * rect to watch. Poll hands the handler to the router only after it has seen the panel closed and
 * then open. While active, Tick reads arrow, Enter, Escape and Backspace keys and moves through a
 * row list rebuilt from the HUB's cachedFriends field; each row kind maps to one HUB action,
 * called directly or by reflection. The handler leaves the router when the HUB is gone or the
 * panel fails its on-screen test, and closing is requested by playing the game's own close tween.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Speech;
using PokemonTCGLiveAccessibility.Util;
using RainierClientSDK.source.Friend;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    internal sealed class FriendsPanelScreen : IScreenHandler
    {
        public string Name { get { return "Friends"; } }

        /// <summary>
        /// Info rows are spoken but do nothing on Enter.
        /// </summary>
        private enum Kind { AddFriend, Options, AcceptRequest, DeclineRequest, AcceptChallenge, Info }
        private struct Row
        {
            public Kind Kind;
            public string Label;
            public string Id;            // friend id, for the action calls
            public FriendInfo Friend;
        }
        /// <summary>
        /// Rebuilt on enter, resume and respeak; _row indexes into this list.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();

        private static FriendsPanelScreen _instance;
        private readonly ScreenRouter _router;
        private HUBProfileScreenController _profile;   // the Profile screen that owns the panel
        private FriendsHUBScreenController _hub;       // cached on profile activation
        private RectTransform _panelRoot;              // what gets tweened
        private bool _active;                          // we ourselves handed the router over
        private bool _sawClosed;                       // saw the panel closed since we last owned it

        /// <summary>
        /// Each is resolved once and may be null if the method is not found; every caller checks
        /// for null before invoking.
        /// </summary>
        private static readonly MethodInfo M_SelectFriend =
            AccessTools.Method(typeof(FriendsHUBScreenController), "SelectFriend", new[] { typeof(string) });
        private static readonly MethodInfo M_Accept =
            AccessTools.Method(typeof(FriendsHUBScreenController), "AcceptFriendRequestAsync", new[] { typeof(string) });
        private static readonly MethodInfo M_Decline =
            AccessTools.Method(typeof(FriendsHUBScreenController), "OnSelectDeclineFriendRequest", new[] { typeof(string) });
        private static readonly MethodInfo M_OpenSendJoin =
            AccessTools.Method(typeof(FriendsHUBScreenController), "OpenSendJoinMatchOverlay");
        private static readonly MethodInfo M_Prestige =
            AccessTools.Method(typeof(FriendsHUBScreenController), "GetPrestigeForFriend");

        /// <summary>
        /// -1 means no row is selected, which happens when the list is empty.
        /// </summary>
        private int _row = -1;

        public FriendsPanelScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new FriendsPanelScreen(router);

            // The Friends panel lives on the Profile screen: track that screen's OnActivate and
            // OnDeactivate to know which friends controller to watch.
            var on = AccessTools.Method(typeof(HUBProfileScreenController), "OnActivate");
            // Without OnActivate nothing would ever be tracked, so the deactivate hook is skipped
            // too; a missing OnDeactivate is tolerated without a log line.
            if (on == null) { Log.Error("FriendsPanelScreen: could not resolve HUBProfileScreenController.OnActivate"); return; }
            harmony.Patch(on, null, new HarmonyMethod(AccessTools.Method(typeof(FriendsPanelScreen), nameof(ProfileActivated))));
            var off = AccessTools.Method(typeof(HUBProfileScreenController), "OnDeactivate");
            if (off != null) harmony.Patch(off, null, new HarmonyMethod(AccessTools.Method(typeof(FriendsPanelScreen), nameof(ProfileDeactivated))));

            Log.Info("FriendsPanelScreen installed");
        }

        /// <summary>
        /// Each profile activation re-reads the HUB and panel root and clears _sawClosed, so a
        /// panel that is already open is not taken over until it has been seen closed.
        /// </summary>
        private static void ProfileActivated(HUBProfileScreenController __instance)
        {
            if (_instance == null) return;
            _instance._profile = __instance;
            _instance._hub = ReadField<FriendsHUBScreenController>(__instance, "friendsHubScreenController");
            _instance._panelRoot = _instance.ResolvePanelRoot();
            _instance._sawClosed = false;
        }

        private static void ProfileDeactivated(HUBProfileScreenController __instance)
        {
            // Ignores deactivation of any profile controller other than the tracked one.
            if (_instance == null || _instance._profile != __instance) return;
            // The router is only told to deactivate if this handler took it over.
            if (_instance._active)
            {
                _instance._active = false;
                _instance._router.Deactivate(_instance);
            }
            _instance._profile = null;
            _instance._hub = null;
            _instance._panelRoot = null;
        }

        // Takes over the router once the panel goes from closed to open.
        public static void Poll()
        {
            var i = _instance;
            if (i == null || i._active || i._hub == null) return;
            // Example: the panel is already open when the profile activates, so the first poll
            // returns at the _sawClosed check; once a poll sees it closed, the flag is set, and
            // the next poll that finds it open activates.
            if (!i.PanelOpen()) { i._sawClosed = true; return; }
            if (!i._sawClosed) return;   // still open from when it was already there
            i._active = true;
            i._router.Activate(i);
        }

        /// <summary>
        /// The screen name interrupts, then the first row is spoken without interrupting so it
        /// follows the name.
        /// </summary>
        public void OnEnter() { Rebuild(); _router.Speech.Say(Name, interrupt: true); if (_rows.Count > 0) { _row = 0; AnnounceRow(false); } }
        /// <summary>
        /// Keeps the previous row if it is still in range after the rebuild, otherwise falls back
        /// to row 0, or -1 when there are no rows.
        /// </summary>
        public void OnResume() { Rebuild(); if (_row < 0 || _row >= _rows.Count) _row = _rows.Count > 0 ? 0 : -1; if (_row >= 0) AnnounceRow(false); }
        public void OnExit() { }
        public void RespeakAll() { Rebuild(); _router.Speech.Say(Name, interrupt: true); if (_row >= 0 && _row < _rows.Count) AnnounceRow(false); }

        public string StateSignature()
        {
            if (_hub == null) return "Friends|dead";
            return "Friends|" + _row + "|" + _rows.Count;
        }

        public void Tick()
        {
            // _hub is cleared by ProfileDeactivated, so losing it ends this handler.
            if (_hub == null)
            {
                _active = false;
                _router.Deactivate(this);
                return;
            }
            // Keys are ignored while the game window does not have focus.
            if (!Application.isFocused) return;

            // The game decides when the panel closes.
            if (!PanelOpen())
            {
                _active = false;
                _router.Deactivate(this);
                return;
            }

            // Backspace closes only when no text field is selected, so typing in a field is not
            // taken as a close. Deactivation itself waits for PanelOpen to report closed on a
            // later Tick.
            if (Input.GetKeyDown(KeyCode.Escape) || (Input.GetKeyDown(KeyCode.Backspace) && !IsTextInputFocused()))
            {
                ClosePanel();
                return;
            }
            if (_rows.Count == 0) return;

            if (Input.GetKeyDown(KeyCode.DownArrow)) { Move(+1); return; }
            if (Input.GetKeyDown(KeyCode.UpArrow)) { Move(-1); return; }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) { Activate(); return; }
        }

        private void Move(int dir)
        {
            if (_rows.Count == 0) return;
            // Clamps at the ends with no wrap: Up on row 0 stays on 0 and, since nothing changed,
            // nothing is spoken.
            int next = Mathf.Clamp(_row + dir, 0, _rows.Count - 1);
            if (next == _row) return;
            _row = next;
            AnnounceRow(true);
        }

        private void Activate()
        {
            if (_row < 0 || _row >= _rows.Count || _hub == null) return;
            var row = _rows[_row];
            switch (row.Kind)
            {
                case Kind.AddFriend:
                    // The only action that calls a public method directly; the others go through
                    // reflection.
                    _hub.OpenAddFriendOverlay();
                    break;
                case Kind.Options:
                    Invoke(M_SelectFriend, row.Id);
                    break;
                case Kind.AcceptRequest:
                    Invoke(M_Accept, row.Id);
                    break;
                case Kind.DeclineRequest:
                    Invoke(M_Decline, row.Id);
                    break;
                case Kind.AcceptChallenge:
                    AcceptChallenge(row);
                    break;
                case Kind.Info:
                    break;
            }
        }

        // Accepting a challenge goes through the HUB's private OpenSendJoinMatchOverlay.
        private void AcceptChallenge(Row row)
        {
            if (M_OpenSendJoin == null || _hub == null) return;
            SharedLogicUtils.source.Services.Query.Contexts.FriendDirectMatchContext ctx = null;
            // If reading the match context throws, null is passed in its place.
            try { ctx = row.Friend.GetFriendDirectMatchContext(); } catch { ctx = null; }
            try { M_OpenSendJoin.Invoke(_hub, new object[] { row.Id, true, ctx }); }
            catch (Exception e) { Log.Warn("FriendsPanel: accept challenge failed: " + e.Message); }
        }

        private void Invoke(MethodInfo m, string id)
        {
            if (m == null || _hub == null) return;
            // Failures, including exceptions thrown inside the game method and wrapped by
            // reflection, are logged as warnings and not rethrown.
            try { m.Invoke(_hub, new object[] { id }); }
            catch (Exception e) { Log.Warn("FriendsPanel: " + m.Name + " failed: " + e.Message); }
        }

        private void ClosePanel()
        {
            // The panel is closed by playing the HUB's tweenerClose; if that field is missing, the
            // request is only logged and the panel stays open.
            var tween = ReadField<_Rainier.Scripts.Utils.Tweening.TweenRectTransform>(_hub, "tweenerClose");
            if (tween != null) tween.Play();
            else Log.Warn("FriendsPanel: no tweenerClose to close the panel");
        }

        private void Rebuild()
        {
            _rows.Clear();
            if (_hub == null) return;
            // Add friend is always the first row, even when the friend list is empty.
            _rows.Add(new Row { Kind = Kind.AddFriend, Label = "Add friend" });
            var friends = ReadField<List<FriendInfo>>(_hub, "cachedFriends");
            // An empty or missing list gives at most two rows: Add friend and the game's
            // empty-state text.
            if (friends == null || friends.Count == 0)
            {
                // Announce just the game's empty state line.
                var none = NoFriendsMessage();
                if (!string.IsNullOrWhiteSpace(none)) _rows.Add(new Row { Kind = Kind.Info, Label = none });
                return;
            }
            foreach (var f in friends)
            {
                // Entries without an id are skipped because every action is keyed on it.
                if (string.IsNullOrEmpty(f.id)) continue;
                string name = string.IsNullOrWhiteSpace(f.screenName) ? "Unknown" : f.screenName;
                // A pending request yields two rows, accept and decline; otherwise a challenge
                // yields one challenge row; otherwise an options row. A pending friend with a
                // challenge gets only the request rows.
                if (f.requestType == FriendRequestType.Pending)
                {
                    _rows.Add(new Row { Kind = Kind.AcceptRequest, Label = "Accept friend request from " + name, Id = f.id, Friend = f });
                    _rows.Add(new Row { Kind = Kind.DeclineRequest, Label = "Decline friend request from " + name, Id = f.id, Friend = f });
                }
                else if (f.challengeRequest != null)
                {
                    _rows.Add(new Row { Kind = Kind.AcceptChallenge, Label = name + ", battle challenge", Id = f.id, Friend = f });
                }
                else
                {
                    _rows.Add(new Row { Kind = Kind.Options, Label = FriendLabel(f, name), Id = f.id, Friend = f });
                }
            }
        }

        private string FriendLabel(FriendInfo f, string name)
        {
            // For example, "Name, online, rank 3", or "Name, offline" when Prestige is zero or
            // negative.
            string label = name + ", " + (f.online ? "online" : "offline");
            int prestige = Prestige(f);                       // tag rank; unranked friends stay untagged
            if (prestige > 0) label += ", rank " + prestige;
            return label;
        }

        private int Prestige(FriendInfo f)
        {
            if (M_Prestige == null || _hub == null) return -1;
            // Returns -1 when the method or HUB is missing or when the call or the cast to int
            // fails.
            try { return (int)M_Prestige.Invoke(_hub, new object[] { f }); } catch { return -1; }
        }

        private void AnnounceRow(bool interrupt)
        {
            if (_row < 0 || _row >= _rows.Count) return;
            var row = _rows[_row];
            if (row.Kind == Kind.AddFriend || row.Kind == Kind.Info) { _router.Speech.Say(row.Label, interrupt); return; }
            // "N of M" counts friends only - the fixed Add friend row is announced by name.
            int total = 0, pos = 0;
            // Example: rows [Add friend, Accept A, Decline A, Options B] with _row 3 give total 3
            // and pos 3, so "3 of 3"; with _row 1, pos stays 1.
            for (int i = 0; i < _rows.Count; i++)
            {
                if (_rows[i].Kind == Kind.AddFriend || _rows[i].Kind == Kind.Info) continue;
                total++;
                if (i <= _row) pos = total;
            }
            _router.Speech.Say(Announce.Item(row.Label, null, pos, total), interrupt);
        }

        // The empty state text is the label on the game's own noFriendsMessage object - read it
        // here rather than hardcoding a string.
        private string NoFriendsMessage()
        {
            var go = ReadField<GameObject>(_hub, "noFriendsMessage");
            if (go == null) return null;
            // Inactive children are included, and the first non-blank text is returned trimmed.
            var texts = go.GetComponentsInChildren<TMPro.TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
                if (!string.IsNullOrWhiteSpace(texts[i].text)) return texts[i].text.Trim();
            return null;
        }

        // The rect moved by the panel's close tween. Falls back to the controller's own transform.
        private RectTransform ResolvePanelRoot()
        {
            if (_hub == null) return null;
            var tween = ReadField<_Rainier.Scripts.Utils.Tweening.TweenRectTransform>(_hub, "tweenerClose");
            if (tween != null)
            {
                // Reads the tween's private _rectTransform, which is the rect the close tween
                // moves.
                var rt = ReadField<RectTransform>(tween, "_rectTransform");
                if (rt != null) return rt;
            }
            return _hub.transform as RectTransform;
        }

        // Open means: active in the hierarchy AND the panel root's center is on screen.
        private bool PanelOpen()
        {
            if (_hub == null) return false;
            if (!_hub.gameObject.activeInHierarchy) return false;
            var rt = _panelRoot ?? (_panelRoot = ResolvePanelRoot());
            // With no rect to measure, the hierarchy check above is the only test, so this returns
            // true.
            if (rt == null) return _hub.gameObject.activeInHierarchy;
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            Camera cam = ScreenCamera(rt);
            Vector2 min = RectTransformUtility.WorldToScreenPoint(cam, c[0]);
            Vector2 max = RectTransformUtility.WorldToScreenPoint(cam, c[2]);
            // A rect less than 2 screen pixels wide or tall counts as closed.
            if (Mathf.Abs(max.x - min.x) < 2f || Mathf.Abs(max.y - min.y) < 2f) return false;
            Vector2 center = (min + max) * 0.5f;
            // A center off screen counts as closed; for example, on a 1920-pixel-wide screen a
            // center at x 2500 returns false.
            return center.x >= 0f && center.x <= Screen.width && center.y >= 0f && center.y <= Screen.height;
        }

        private static Camera ScreenCamera(RectTransform rt)
        {
            Canvas canvas = rt.GetComponentInParent<Canvas>();
            // A null camera is what RectTransformUtility expects for overlay canvases.
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay) return canvas.worldCamera;
            return null;
        }

        private static bool IsTextInputFocused()
        {
            var es = EventSystem.current;
            GameObject go = es != null ? es.currentSelectedGameObject : null;
            if (go == null) return false;
            return go.GetComponent<UnityEngine.UI.InputField>() != null || go.GetComponent<TMPro.TMP_InputField>() != null;
        }

        private static T ReadField<T>(object instance, string name) where T : class
        {
            const BindingFlags f = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            // Walks base types because GetField on a derived type does not return private fields
            // declared on its base classes; a field of the wrong type yields null through the as
            // cast.
            for (Type t = instance.GetType(); t != null; t = t.BaseType)
            {
                var fi = t.GetField(name, f);
                if (fi != null) return fi.GetValue(instance) as T;
            }
            return null;
        }
    }
}
