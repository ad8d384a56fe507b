/*
 * Drives the hub, profile, friends, avatar and overlay screens through simulated frames and key
 * presses, then compares what the mod speaks or queues with an expected transcript. Each test
 * builds a small scene, mostly with the builders at the bottom of the class, activates a
 * controller and steps frames with arrow, Return, Tab and Escape keys. SpokenText joins everything
 * said since the last read, so a bare Spoken() call is used to drop an opening announcement. Most
 * tests end by deactivating, hiding or closing the screen and pressing a key, expecting silence to
 * show control was handed back. Dispose clears the static gameplay type that Home sets.
 */
using System.Collections.Generic;
using System.Linq;
using _Rainier.Scripts.Utils.Tweening;
using MatchLogic;
using RainierClientSDK.source.Friend;
using SharedLogicUtils.source.DataTypes;
using SharedSDKUtils;
using TMPro;
using TPCI.Avatar.Customizations;
using TPCI.Localization;
using TPCI.UI.PlaySubGroups;
using TPCI.UI.MenuCarousel;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using K = UnityEngine.KeyCode;

public class HubSocialTests : MainModTest
{
    [Fact] // HUBHomeScreen: top nav, mode tabs, the casual mode's content and the bottom row.
    public void HomeScreenSpeaksTabsWalksGroupsAndHandsBack()
    {
        // Home sets the static gameplay type to CasualPlay, so the Casual tab is the selected one
        // when the screen opens.
        var play = Home(out var clicked);
        play.OnActivate();
        Frame();
        // EndsWith because the activation announcement carries text before the focused tab.
        Assert.EndsWith("Casual, selected, 1 of 2", SpokenText());
        Frame(K.RightArrow);
        // "2 of 2" counts the two tabs Home creates.
        Assert.Equal("speak: Ranked, not selected, 2 of 2", SpokenText());
        Frame(K.UpArrow);
        // Up leaves the tabs (y 200) for the top nav row (y 300), whose single button is spoken as
        // selected because nav.isOn is true.
        Assert.Equal("speak: Home, selected, 1 of 1", SpokenText());
        Frame(K.DownArrow); Frame(K.DownArrow);
        // The first Down re-enters the tabs, announcing the group and queueing Ranked, the tab
        // last focused; the second reaches Play at y 0.
        Assert.Equal("speak: Game mode | queue: Ranked, not selected, 2 of 2 | speak: Play, 1 of 1", SpokenText());
        Frame(K.Return);
        // clicked shares its array with the Play handler, so this reads the click directly.
        Assert.True(clicked[0]);
        Frame(K.DownArrow);
        // Decks is the only button under the BottomElements object, below Play.
        Assert.Equal("speak: Decks, 1 of 1", SpokenText());
        play.OnDeactivate();
        Frame(K.UpArrow);
        // No speech after OnDeactivate shows the screen released the keys.
        Assert.Empty(Spoken());
    }

    [Fact] // HUBProfileScreen: friends button, avatar grid (default group) and the rest, walked with the arrows.
    public void ProfileScreenStartsOnAvatarGridAndWalksGroups()
    {
        // The friends hub is not used here, so it is discarded.
        var profile = Profile(out _, out var clicked);
        profile.OnActivate();
        Frame();
        // Focus starts on the avatar grid even though the Friends button sits higher, at y 200.
        Assert.Equal("speak: Hat A, 1 of 2", SpokenText());
        Frame(K.RightArrow); Frame(K.UpArrow);
        Assert.Equal("speak: Hat B, 2 of 2 | speak: Friends, 1 of 1", SpokenText());
        Frame(K.DownArrow); Frame(K.DownArrow);
        // Coming back down, the grid remembers Hat B, and the next Down reaches Edit name at y 0.
        Assert.Equal("speak: Hat B, 2 of 2 | speak: Edit name, 1 of 1", SpokenText());
        Frame(K.Return);
        Assert.True(clicked[0]);
        profile.OnDeactivate();
        Frame(K.UpArrow);
        Assert.Empty(Spoken());
    }

    [Fact] // AvatarCategoryScreen: SelectCategory opens the item grid, Up past the top reaches Back, ResetFromClose hands back.
    public void AvatarCategoryWalksItemsSelectsAndCloses()
    {
        var ctrl = Root("HubProfile").AddComponent<HUBProfileController>();
        // With two items per row, cap and beanie share the first row and beret is alone in the
        // second, so Down from beanie, which has nothing under it, lands on beret.
        Set(ctrl, "_itemsPerRow", 2);
        // The three items give the three spoken states seen below: a price from Cost and
        // currencyType, owned from ownedIds, and equipped.
        Set(ctrl, "_currSortedItemData", new List<CustomizationData> {
            new AvatarCustomizationData { ID = "cap" }, new AvatarCustomizationData { ID = "beanie", Cost = 50, currencyType = CurrencyType.PTCGGold },
            new AvatarCustomizationData { ID = "beret" } });
        ctrl.ownedIds.Add("beret");
        var groups = Add<AvatarGroupObjectsController>(ctrl.gameObject, "Groups");
        Set(ctrl, "_avatarGroupObjectsController", groups);
        Set(groups, "_closeListButton", Button(groups.gameObject, "Close", "Back", () => ctrl.ResetFromClose()));
        // The category heading is spoken first and the first item queued after it.
        ctrl.SelectCategory((AvatarCustomizationType)3);
        Frame();
        Assert.Equal("speak: Hats | queue: cap, equipped, 1 of 3", SpokenText());
        Frame(K.RightArrow); Frame(K.DownArrow);
        Assert.Equal("speak: beanie, 50 coins, 2 of 3 | speak: beret, owned, 3 of 3", SpokenText());
        Frame(K.Return);
        // Enter on beret stores its index 2 in the private _selectedItemIndex, read here by
        // reflection.
        Assert.Equal(2, (int)typeof(HUBProfileController).GetField("_selectedItemIndex", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(ctrl));
        Frame(K.UpArrow); Frame(K.UpArrow);
        // Up from the second row returns to cap; a further Up past the top row reaches the close
        // button, read by its label and with no position count.
        Assert.Equal("speak: beret, owned, 3 of 3 | speak: cap, equipped, 1 of 3 | speak: Back", SpokenText());
        // Return on Back runs ResetFromClose, after which keys produce no speech.
        Frame(K.Return);
        Frame(K.UpArrow);
        Assert.Empty(Spoken());
    }

    [Fact] // FriendsPanelScreen: taken over when the panel slides on screen; rows walked, Enter selects, Escape closes.
    public void FriendsPanelOpensWalksFriendsAndCloses()
    {
        var profile = Profile(out var hub, out _);
        profile.OnActivate();
        Frame();
        // Drops the profile's own opening speech so only the panel's is checked.
        Spoken();
        // The Profile builder left the panel beyond the right edge; moving it on screen is what
        // lets the mod take it over on the next frame.
        SlideOn(hub);
        Frame();
        Assert.Equal("speak: Friends | queue: Add friend", SpokenText());
        Frame(K.DownArrow); Frame(K.DownArrow);
        // Each friend row is read from its FriendInfo: Ash's name with online status, Misty's as a
        // pending request.
        Assert.Equal("speak: Ash, online, 1 of 3 | speak: Accept friend request from Misty, 2 of 3", SpokenText());
        Frame(K.UpArrow); Frame(K.Return);
        // Enter on Ash writes the row's id into selectedFriendId.
        Assert.Equal("f1", hub.selectedFriendId);
        Frame(K.Escape); Frame();
        // Escape closes the panel and the profile grid focus is queued again.
        Assert.EndsWith("queue: Hat A, 1 of 2", SpokenText());
        profile.OnDeactivate();
    }

    [Fact] // AddFriendOverlayScreen: the panel's open request, then the poll: name field, buttons, result spoken, Escape closes.
    public void AddFriendOverlayTypesSendsAndCloses()
    {
        var profile = Profile(out var hub, out _);
        // The overlay is its own root, hidden until the hub's OnOpenAddFriend event turns it on.
        var overlay = Root("AddFriend").AddComponent<AddFriendOverlayScreenGroup>();
        var input = Add<TMP_InputField>(overlay.gameObject, "Input");
        input.placeholder = Text(input.gameObject, "Placeholder", "Friend code");
        Set(overlay, "_inputField", input);
        // Send reports success through the overlay's event with a localization id, which the mod
        // reads as "Friend request sent".
        Set(overlay, "sendRequestButton", Button(overlay.gameObject, "Send", "Send", () => overlay.OnAddFriendSuccess.Invoke("friend_add_friend_success")));
        // Cancel sits right of Send, so Send is first of the two buttons.
        At(Button(overlay.gameObject, "Cancel", "Cancel", overlay.Close), 100, 0);
        overlay.gameObject.SetActive(false);
        hub.OnOpenAddFriend.AddListener(() => overlay.gameObject.SetActive(true));
        profile.OnActivate();
        Frame();
        Spoken();
        hub.OpenAddFriendOverlay();
        Frame();
        // The empty field is read by its placeholder text and marked blank.
        Assert.Equal("speak: Add friend | queue: Friend code, blank, edit field", SpokenText());
        // Tab leaves the field for the buttons; Return then presses Send.
        Frame(K.Tab); Frame(K.Return);
        Assert.Equal("speak: Send, 1 of 2 | speak: Friend request sent", SpokenText());
        Frame(K.Escape); Frame();
        Assert.False(overlay.gameObject.activeSelf);
        // After Escape the overlay is inactive and the profile grid focus comes back.
        Assert.EndsWith("Hat A, 1 of 2", SpokenText());
        profile.OnDeactivate();
    }

    [Fact] // FriendOptionsOverlayScreen: OverlayScreenGroup.OnActivate; header, options and close, Enter on close closes.
    public void FriendOptionsSpeaksHeaderAndCloses()
    {
        var ov = Root("FriendOptions").AddComponent<FriendOptionsOverlayScreenGroup>();
        Set(ov, "headerText", Text(ov.gameObject, "Header", "Ash"));
        var challenged = new bool[1];
        var ch = Button(ov.gameObject, "Challenge", "Challenge", () => challenged[0] = true);
        Set(ov, "challengeOption", ch);
        Set(ov, "removeOption", Button(ov.gameObject, "Remove", "Remove"));
        At(ch, 0, 100);
        // Although it sits highest, the close button is read last (3 of 3) and spoken as "Close"
        // despite its "X" label.
        At(Button(ov.gameObject, "CloseButton", "X"), 300, 200);
        ov.OnActivate();
        Frame();
        Assert.Equal("speak: Ash | speak: Challenge, 1 of 3", SpokenText());
        // Return on Challenge runs its handler before the arrows move on.
        Frame(K.Return); Frame(K.DownArrow); Frame(K.DownArrow);
        Assert.True(challenged[0]);
        Assert.Equal("speak: Remove, 2 of 3 | speak: Close, 3 of 3", SpokenText());
        Frame(K.Return); Frame();
        // Return on the close entry hides the overlay.
        Assert.False(ov.gameObject.activeSelf);
        Frame(K.UpArrow);
        Assert.Empty(Spoken());
    }

    [Fact] // SendJoinMatchOverlayScreen: OverlayScreenGroup.OnActivate; title with the deck and its invalid mark, buttons, Escape closes.
    public void SendJoinMatchSpeaksDeckAndCloses()
    {
        var ov = Root("SendJoin").AddComponent<SendJoinMatchOverlayScreenGroup>();
        Set(ov, "deckNameText", Text(ov.gameObject, "Deck", "Pikachu"));
        // The Invalid child is active, so the title gains the invalid mark.
        Set(ov, "invalidIcon", Child(ov.gameObject, "Invalid"));
        var sent = new bool[1];
        // Send stays at the origin, left of Cancel at x 100, making it first of the two.
        Button(ov.gameObject, "Send", "Send", () => sent[0] = true);
        At(Button(ov.gameObject, "Back", "Cancel"), 100, 0);
        ov.OnActivate();
        Frame();
        Assert.Equal("speak: Battle request. Deck Pikachu, invalid | queue: Send, 1 of 2", SpokenText());
        Frame(K.RightArrow); Frame(K.LeftArrow); Frame(K.Return);
        // Right and Left each speak the new button; Return presses Send, the button focused again.
        Assert.Equal("speak: Cancel, 2 of 2 | speak: Send, 1 of 2", SpokenText());
        Assert.True(sent[0]);
        Frame(K.Escape); Frame();
        Assert.False(ov.gameObject.activeSelf);
        Frame(K.LeftArrow);
        Assert.Empty(Spoken());
    }

    [Fact] // MatchmakingOverlayScreen: OnActivate(OverlayManager) speaks the status and Cancel, MatchCreated announced, Escape cancels.
    public void MatchmakingSpeaksStatusMatchAndCancels()
    {
        var mm = Root("Matchmaking").AddComponent<MatchmakingOverlay>();
        // Each LocText is named after the field it fills, and its text becomes part of the status
        // line.
        foreach (var (f, t) in new[] { ("gameplayTypeHeader", "Standard"), ("searchingText", "Searching") })
        {
            var l = Add<LocText>(mm.gameObject, f);
            l.CurrentText = t;
            Set(mm, f, l);
        }
        Set(mm, "cancelButton", Button(mm.gameObject, "Cancel", "Cancel").gameObject);
        // No OverlayManager is passed; activation still speaks the status.
        mm.OnActivate(null);
        Frame();
        // Header and searching text are joined with ". ", and the Cancel button is queued after
        // them.
        Assert.Equal("speak: Standard. Searching | queue: Cancel, 1 of 1", SpokenText());
        mm.MatchCreated();
        // MatchCreated speaks at once, without waiting for a frame.
        Assert.Equal("speak: Opponent found, starting match", SpokenText());
        Frame(K.Escape); Frame();
        // Escape ends with the overlay inactive even though the Cancel button has no handler of
        // its own.
        Assert.False(mm.gameObject.activeSelf);
        Frame(K.Return);
        Assert.Empty(Spoken());
    }

    [Fact] // Home rules: Enter on an unselected tab selects it and dives into the content once it is rebuilt; a stale
           // controller's OnDeactivate is ignored; a tutorial spotlight narrows the screen until the tutorial ends; a
           // destroyed controller hands the router back.
    public void HomeTabDiveStaleDeactivateAndDestroyedController()
    {
        var play = Home(out _);
        play.OnActivate();
        Frame(); Spoken();
        // Return on the unselected Ranked tab selects it, so the tab is spoken again as selected.
        Frame(K.RightArrow); Frame(K.Return);
        Assert.Equal("speak: Ranked, not selected, 2 of 2 | speak: Ranked, selected, 2 of 2", SpokenText());
        // Two frames: the content is rebuilt for the new tab, then focus dives into its Play
        // button.
        Frame(); Frame();
        Assert.Equal("speak: Play, 1 of 1", SpokenText());
        // A second, never activated controller is deactivated; the live screen must keep the keys,
        // as the next Down shows.
        Root("Stale").AddComponent<HUBPlayScreenController>().OnDeactivate();
        Frame(K.DownArrow);
        Assert.Equal("speak: Decks, 1 of 1", SpokenText());
        // The spotlight narrows the screen to the Play button, which is spoken on its own.
        var spotlight = Spotlight(play.GetComponentsInChildren<Button>().First(b => b.name == "Play"));
        Assert.Equal("speak: Play, 1 of 1", SpokenText());
        EndTutorial(spotlight);
        // When the tutorial ends the whole screen returns and focus is reported on the selected
        // Ranked tab.
        Assert.Equal("speak: Ranked, selected, 2 of 2", SpokenText());
        Frame(K.UpArrow);
        Assert.Equal("speak: Home, selected, 1 of 1", SpokenText());
        Object.Destroy(play.gameObject);
        // The extra frame lets the destroyed controller be seen before the key press, which must
        // then be silent.
        Frame(); Frame(K.UpArrow);
        Assert.Empty(Spoken());
    }

    [Fact] // Friends rules: a panel already on screen when the profile opens is not taken over until seen closed;
           // with no friends the game's empty-state line is read; profile deactivation releases both screens.
    public void FriendsPanelOpenAtStartEmptyStateAndProfileClose()
    {
        var profile = Profile(out var hub, out _);
        // An empty friends list makes the panel fall back to the NoFriends message.
        Set(hub, "cachedFriends", new List<FriendInfo>());
        var none = Child(hub.gameObject, "NoFriends");
        Text(none, "Text", "No friends yet");
        Set(hub, "noFriendsMessage", none);
        // The panel is on screen before the profile opens, so it is not taken over.
        SlideOn(hub);
        profile.OnActivate();
        Frame(); Spoken();
        Frame(K.RightArrow);
        // RightArrow still moves in the avatar grid, which shows the panel was left alone.
        Assert.Equal("speak: Hat B, 2 of 2", SpokenText());
        hub.GetComponent<TweenRectTransform>().Play();
        // Playing the tween moves the panel off screen, a frame sees it closed, and only after it
        // slides back on does the next frame take it over.
        Frame(); SlideOn(hub); Frame(); Frame(K.DownArrow);
        // Down on an empty list reads the text under the NoFriends object.
        Assert.Equal("speak: Friends | queue: Add friend | speak: No friends yet", SpokenText());
        profile.OnDeactivate();
        Frame(K.UpArrow);
        Assert.Empty(Spoken());
    }

    [Fact] // Add friend rules: an overlay still fading in waits; a failure id is spoken through its fallback; an overlay
           // faded out without its close event hands back.
    public void AddFriendFailureAndFadedOverlay()
    {
        var profile = Profile(out var hub, out _);
        var overlay = Root("AddFriend").AddComponent<AddFriendOverlayScreenGroup>();
        // The CanvasGroup alpha tells the mod whether the overlay is visible yet.
        var fade = overlay.gameObject.AddComponent<CanvasGroup>();
        // The failure id is spoken through its fallback line, as the assertion below shows.
        Button(overlay.gameObject, "Send", "Send", () => overlay.OnAddFriendFail.Invoke("friend_max_friend_title"));
        profile.OnActivate();
        Frame(); Spoken();
        fade.alpha = 0; // still fading in
        hub.OpenAddFriendOverlay();
        Frame();
        // At alpha 0 the open request is held and nothing is spoken.
        Assert.Empty(Spoken());
        fade.alpha = 1;
        Frame(); Frame(K.Return);
        Assert.Equal("speak: Add friend | queue: Send, 1 of 1 | speak: Your friend list is full", SpokenText());
        // Fading out without any close event is enough for the next frame to hand back and queue
        // the grid focus.
        fade.alpha = 0;
        Frame();
        Assert.Equal("queue: Hat A, 1 of 2", SpokenText());
        profile.OnDeactivate();
    }

    [Fact] // Friend options rules: a hidden option and a full-screen blocker are left out, the close button is found
           // without "close" in its name, and a second OnActivate re-reads the new header.
    public void FriendOptionsSkipsHiddenOptionAndBlockerAndRereads()
    {
        var ov = Root("FriendOptions").AddComponent<FriendOptionsOverlayScreenGroup>();
        var header = Text(ov.gameObject, "Header", "Ash");
        Set(ov, "headerText", header);
        Set(ov, "challengeOption", Button(ov.gameObject, "Challenge", "Challenge"));
        var remove = Button(ov.gameObject, "Remove", "Remove");
        // The inactive Remove option drops out, so the counts become "of 2".
        remove.gameObject.SetActive(false);
        Set(ov, "removeOption", remove);
        var blocker = Button(ov.gameObject, "Blocker");
        ((RectTransform)blocker.transform).SetWorldCorners(Vector3.zero, new Vector3(1920, 1080));
        At(blocker, 0, 500);
        // "Dismiss" has no "close" in its name, yet it is read as Close, second of two.
        At(Button(ov.gameObject, "Dismiss", "X"), 0, -100);
        ov.OnActivate();
        Frame(); Frame(K.DownArrow);
        Assert.Equal("speak: Ash | speak: Challenge, 1 of 2 | speak: Close, 2 of 2", SpokenText());
        header.text = "Misty";
        // A second OnActivate re-reads the header at once and restarts on Challenge.
        ov.OnActivate();
        Assert.Equal("speak: Misty | speak: Challenge, 1 of 2", SpokenText());
        // After Escape hides the overlay the Down key is silent.
        Frame(K.Escape); Frame(); Frame(K.DownArrow);
        Assert.False(ov.gameObject.activeSelf);
        Assert.Empty(Spoken());
    }

    [Fact] // Matchmaking rules: no status texts speak a default; MatchCreated of another overlay is ignored; Escape does
           // not cancel while the Cancel button is hidden; hiding the overlay hands back.
    public void MatchmakingDefaultsForeignMatchAndHiddenCancel()
    {
        var mm = Root("Matchmaking").AddComponent<MatchmakingOverlay>();
        var cancel = Button(mm.gameObject, "Cancel", "Cancel");
        // A hidden Cancel button means Escape must not cancel.
        cancel.gameObject.SetActive(false);
        Set(mm, "cancelButton", cancel.gameObject);
        // With no status texts set, the default "Searching for opponent" is used, spoken on the
        // first frame.
        mm.OnActivate(null);
        // MatchCreated on another overlay instance produces no speech.
        Root("Other").AddComponent<MatchmakingOverlay>().MatchCreated();
        Frame(K.Escape);
        Assert.Equal("speak: Searching for opponent", SpokenText());
        // Escape with the Cancel button hidden leaves the overlay active.
        Assert.True(mm.gameObject.activeSelf);
        // Hiding the overlay directly is enough for the next frame to hand back.
        mm.gameObject.SetActive(false);
        Frame(); Frame(K.Escape);
        Assert.Empty(Spoken());
    }

    [Fact] // Avatar category rules (Hair): Up past the grid walks to the tint slider (Left/Right step it), then the colour
           // strip (Enter equips a swatch), Down comes back; Escape collapses the category through SetState.
    public void AvatarHairSliderColorsAndEscape()
    {
        var ctrl = Root("HubProfile").AddComponent<HUBProfileController>();
        // A single item, so it is read as 1 of 1.
        Set(ctrl, "_currSortedItemData", new List<CustomizationData> { new AvatarCustomizationData { ID = "h1" } });
        var groups = Add<AvatarGroupObjectsController>(ctrl.gameObject, "Groups");
        Set(ctrl, "_avatarGroupObjectsController", groups);
        var tint = Add<Slider>(groups.gameObject, "Tint");
        // The slider starts at 0.5, spoken as 50 percent; one Right step raises it to 0.55, spoken
        // as 55 percent.
        tint.value = 0.5f;
        Set(groups, "_colorHairSlider", tint);
        var strip = Child(groups.gameObject, "HairColors");
        var scroll = strip.AddComponent<ScrollRect>();
        scroll.content = (RectTransform)Child(strip, "Content").transform;
        var swatches = scroll.content.gameObject.AddComponent<ToggleGroup>();
        // Two swatch toggles in one ToggleGroup with the first on: Color 1 reads equipped and
        // Color 2 available.
        for (int i = 0; i < 2; i++) { var t = Add<Toggle>(scroll.content.gameObject, "Swatch"); t.group = swatches; t.isOn = i == 0; }
        // The HairColor entry tells the screen which strip and scroll view hold the swatches.
        Set(groups, "_colorGroupObjectDict", new Dictionary<ColorGroupID, ColorGroupObjects> {
            [ColorGroupID.HairColor] = new ColorGroupObjects { _localGameObject = strip, _localScrollRect = scroll } });
        ctrl.SelectCategory((AvatarCustomizationType)2);
        Frame();
        Assert.EndsWith(", equipped, 1 of 1", SpokenText());
        Frame(K.UpArrow); Frame(K.RightArrow);
        Assert.Equal("speak: Hair tint, 50 percent | speak: 55 percent", SpokenText());
        Assert.Equal(0.55f, tint.value, 3);
        // Up moves from the slider to the colour strip, Right to Color 2, and Return turns it on
        // so it reads equipped.
        Frame(K.UpArrow); Frame(K.RightArrow); Frame(K.Return);
        Assert.Equal("speak: Hair color | queue: Color 1, equipped, 1 of 2 | speak: Color 2, available, 2 of 2 | speak: Color 2, equipped, 2 of 2", SpokenText());
        // Down returns to the slider; Escape collapses the category, leaving currentType at -1.
        Frame(K.DownArrow); Frame(K.Escape);
        Assert.Equal("speak: Hair tint, 55 percent", SpokenText());
        Assert.Equal(-1, (int)ctrl.currentType);
        Frame(K.UpArrow);
        Assert.Empty(Spoken());
    }

    public override void Dispose()
    {
        // Home writes this static, so it is reset here to keep later tests from starting with
        // CasualPlay.
        HUBGameModeController.gameplayType = default;
        base.Dispose();
    }

    // ---- scene builders ----

    private static void At(Component c, float x, float y) => c.transform.position = new Vector3(x, y, 0);

    private HUBProfileScreenController Profile(out FriendsHUBScreenController hub, out bool[] clicked)
    {
        // A lambda cannot capture an out parameter, so the array is also held in a local the Edit
        // name handler can use.
        var hit = clicked = new bool[1];
        var profile = Root("Profile").AddComponent<HUBProfileScreenController>();
        var friends = Button(profile.gameObject, "FriendsButton", "Friends");
        At(friends, 0, 200);
        Set(profile, "friendsButton", friends);
        foreach (var (name, x) in new[] { ("Hat A", 0f), ("Hat B", 100f) })
        {
            var item = Add<AvatarCustomizationGridItem>(profile.gameObject, name);
            Text(item.gameObject, "Label", name);
            // The grid items are plain components, so each gets a Button to be focusable.
            item.gameObject.AddComponent<Button>();
            At(item, x, 100);
        }
        At(Button(profile.gameObject, "EditName", "Edit name", () => hit[0] = true), 0, 0);
        hub = Add<FriendsHUBScreenController>(profile.gameObject, "FriendsHub");
        var tween = hub.gameObject.AddComponent<TweenRectTransform>();
        Set(tween, "_rectTransform", hub.transform);
        tween.endBottomLeft = new Vector3(1920, 0);
        tween.endTopRight = new Vector3(2400, 1080);
        // Playing the tween places the panel at its end corners beyond x 1920, so the profile
        // starts with the friends panel off screen.
        tween.Play();
        Set(hub, "tweenerClose", tween);
        // Ash is online with a non-default request type and Misty has defaults, giving the two row
        // readings the friends tests expect.
        Set(hub, "cachedFriends", new List<FriendInfo> {
            new FriendInfo { id = "f1", screenName = "Ash", online = true, requestType = (FriendRequestType)1 },
            new FriendInfo { id = "f2", screenName = "Misty" } });
        Set(profile, "friendsHubScreenController", hub);
        return profile;
    }

    /// <summary>
    /// Puts the panel's corners inside the 1920 by 1080 screen, the on-screen state the mod
    /// detects.
    /// </summary>
    private static void SlideOn(Component panel) => ((RectTransform)panel.transform).SetWorldCorners(new Vector3(1400, 0), new Vector3(1920, 1080));

    private HUBPlayScreenController Home(out bool[] clicked)
    {
        var hit = clicked = new bool[1];
        // Makes Casual the gameplay type the mode controller reports.
        HUBGameModeController.gameplayType = GameplayType.CasualPlay;
        var top = Root("Top").AddComponent<HUBTopController_L>();
        var nav = Add<PersistentNavButtonGroup>(top.gameObject, "NavHome");
        // isOn is what makes the Home nav button read as selected.
        nav.isOn = true;
        nav.navButton = Button(nav.gameObject, "NavButton", "Home");
        At(nav, 0, 300);
        Set(top, "persistentNavButtons", new List<PersistentNavButtonGroup> { nav });
        var play = Root("Play").AddComponent<HUBPlayScreenController>();
        var modes = Add<HUBGameModeController>(play.gameObject, "Modes");
        Set(play, "gameModeController", modes);
        var group = Add<ToggleGroup>(modes.gameObject, "Tabs");
        foreach (var (name, x) in new[] { ("Casual", 0f), ("Ranked", 100f) })
        {
            var tab = Add<PageDragTab>(group.gameObject, name);
            tab.toggle = tab.gameObject.AddComponent<Toggle>();
            Text(tab.gameObject, "Label", name);
            tab.toggle.group = group;
            // Only the first tab, Casual, starts on.
            tab.toggle.isOn = x == 0;
            At(tab, x, 200);
        }
        At(Button(modes.gameObject, "Play", "Play", () => hit[0] = true), 0, 0);
        var bottom = Child(modes.gameObject, "Bottom");
        // Marks Bottom as the mode controller's bottom row, which holds the Decks button under
        // Play.
        Set(modes, "BottomElements", bottom);
        At(Button(bottom, "Decks", "Decks"), 0, -100);
        return play;
    }
}
