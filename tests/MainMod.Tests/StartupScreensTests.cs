/*
 * Tests the startup and overlay screens: language select, messages, loading text, consent, modals,
 * tooltips, dialogue, error, confirm and info popups. Each test builds a small hierarchy, calls
 * the game's own entry point, presses keys through Frame, and compares the joined speech. Most
 * tests finish with AssertLeft, which checks that once the screen has closed, the keys it handled
 * produce no speech. The later tests cover routing between stacked screens, fallback names when no
 * text is set, screens that stay silent until shown, and closing only on a screen's own object.
 * Tests that set a ManagerSingleton instance clear it at their end.
 */
using System.Collections.Generic;
using TMPro;
using TPCI.Rainier.FTUE;
using TPCI.Shared.Singletons;
using TPCI.Localization;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class StartupScreensTests : MainModTest
{
    [Fact] // LanguageSelectScreen: Initialize speaks the title (ReadTitleText) and the first language; arrows move; Enter picks and leaves.
    public void LanguageSelectReadsTitleWalksAndPicks()
    {
        var root = Root("LanguageSelect");
        var ls = root.AddComponent<LanguageSelect>();
        // The Title gets font size 60 and the Hint none, and only the Title is spoken.
        Text(root, "Title", "Choose a language").fontSize = 60;
        Text(root, "Hint", "You can change it later");
        // Clicking English sets the flag that the later assertion checks and that lets the screen
        // leave.
        Button(root, "En", "English", () => ls.hasPlayerSelectedLanguage = true);
        var fr = Button(root, "Fr", "French");
        // French sits at y -50 below English, so Down reaches it as 2 of 2.
        fr.transform.position = new Vector3(0, -50, 0);
        // The skip button is not counted in "1 of 2", so it stays out of the language list.
        Set(ls, "skipDebugButton", Button(root, "Skip", "Skip"));
        ls.Initialize();
        Assert.Equal("speak: Choose a language | speak: English, 1 of 2", SpokenText());
        Frame(KeyCode.DownArrow);
        Assert.Equal("speak: French, 2 of 2", SpokenText());
        // Up returns to English, Enter clicks it, and the extra Frame lets the screen act on the
        // selection.
        Frame(KeyCode.UpArrow); Frame(KeyCode.Return); Frame();
        Assert.True(ls.hasPlayerSelectedLanguage);
        AssertLeft(KeyCode.DownArrow);
    }

    [Fact] // SimpleMessageScreen: both OpenNewMessage overloads speak title, body and the first button; Enter/Escape click; Close leaves.
    public void SimpleMessageOpensByBothOverloadsAndCloses()
    {
        var root = Root("SimpleMessage");
        var msg = root.AddComponent<SimpleMessage>();
        // The spoken title and body come from these LocTexts, not from the "t", "m" and "b"
        // strings passed to OpenNewMessage.
        Set(msg, "messageTitleLoc", Loc(root, "Title", "Update"));
        Set(msg, "messageTextLoc", Loc(root, "Body", "A new version is ready"));
        int accepted = 0;
        // OK counts its click and closes. The close button at x 100 is reached by Right.
        Set(msg, "acceptButton", Button(root, "Accept", "OK", () => { accepted++; msg.Close(); }));
        var later = Button(root, "CloseX", "Later", () => msg.Close());
        later.transform.position = new Vector3(100, 0, 0);
        Set(msg, "closeButton", later);
        msg.OpenNewMessage("t", "m", "b", null, null, true);
        Assert.Equal("speak: Update. A new version is ready | queue: OK, 1 of 2", SpokenText());
        Frame(KeyCode.RightArrow);
        Assert.Equal("speak: Later, 2 of 2", SpokenText());
        // Left back to OK, then Enter, clicks it once and closes the message.
        Frame(KeyCode.LeftArrow); Frame(KeyCode.Return);
        Assert.Equal(1, accepted);
        Assert.False(root.activeSelf);
        AssertLeft(KeyCode.RightArrow);
        // The overload with format arguments speaks the same title, body and first button.
        msg.OpenNewMessage("t", "m", new object[] { 1 }, "b", null, null, true);
        Assert.Equal("speak: Update. A new version is ready | queue: OK, 1 of 2", SpokenText());
        // accepted stays 1, so Escape did not click OK, yet the message still leaves, as the
        // AssertLeft below checks.
        Frame(KeyCode.Escape);
        Assert.Equal(1, accepted);
        AssertLeft(KeyCode.RightArrow);
    }

    [Fact] // LoadingScreen: UpdateLoadString speaks each new phrase once it moves (step > 0), counters stripped, and leaves on final.
    public void LoadingSpeaksNewPhrasesAndLeavesOnFinal()
    {
        var sst = Root("Startup").AddComponent<StartupScreenText>();
        var text = Text(sst.gameObject, "LoadingText", "Connecting");
        Set(sst, "loadingText", text);
        // Step 0 says nothing, even with "Connecting" shown.
        sst.UpdateLoadString(0, false);
        Assert.Empty(Spoken());
        // The counters "1/3" and "2/3" are stripped, leaving the same phrase "Loading assets"
        // twice, and it is queued once.
        text.text = "Loading assets 1/3"; sst.UpdateLoadString(1, false);
        text.text = "Loading assets 2/3"; sst.UpdateLoadString(2, false);
        // The final call with new text queues "Ready" and then leaves.
        text.text = "Ready"; sst.UpdateLoadString(3, true);
        Assert.Equal("queue: Loading assets | queue: Ready", SpokenText());
        // After leaving, a new run starting at step 1 speaks its phrase again.
        text.text = "Loading assets 1/3"; sst.UpdateLoadString(1, false);
        Assert.Equal("queue: Loading assets", SpokenText());
        // A final call whose text is unchanged from the last phrase adds nothing.
        sst.UpdateLoadString(2, true);
        Assert.Empty(Spoken());
    }

    [Fact] // ConsentScreen: polled once InitializeConsentUI ran and the flow blocks; each MenuGroup step is read; Tab cycles the terms groups; Space ticks; confirm leaves.
    public void ConsentWalksItsStepsAndLeaves()
    {
        var root = Root("Consent");
        var flow = root.AddComponent<ConsentFlow>();
        // The flow is read while its CanvasGroup blocks raycasts. Continue clears blocksRaycasts,
        // and that ends the screen.
        var cg = root.AddComponent<CanvasGroup>();
        Set(flow, "canvasGroup", cg);
        var intro = Child(root, "Intro").AddComponent<MenuGroup>();
        var terms = Child(root, "Terms").AddComponent<MenuGroup>();
        // Terms starts hidden. Next swaps the two groups, so each step is read as its MenuGroup
        // becomes active.
        terms.gameObject.SetActive(false);
        Text(intro.gameObject, "Head", "Welcome");
        Button(intro.gameObject, "Next", "Next", () => { intro.gameObject.SetActive(false); terms.gameObject.SetActive(true); });
        Text(terms.gameObject, "Head", "Please accept the terms");
        Button(terms.gameObject, "Read", "Read the terms");
        var tos = Add<Toggle>(terms.gameObject, "Tos"); Text(tos.gameObject, "L", "Terms of service");
        var privacy = Add<Toggle>(terms.gameObject, "Privacy"); Text(privacy.gameObject, "L", "Privacy notice");
        Set(flow, "tos", tos); Set(flow, "privacy", privacy);
        Set(flow, "tosConfirm", Button(terms.gameObject, "Confirm", "Continue", () => cg.blocksRaycasts = false));
        flow.InitializeConsentUI();
        Frame();
        Assert.Equal("speak: Welcome | queue: Next, 1 of 1", SpokenText());
        Frame(KeyCode.Return); Frame();
        Assert.Equal("speak: Please accept the terms | queue: Read the terms, 1 of 1", SpokenText());
        // Tab moves from the Read button to the toggle group, which is read with its state and
        // position.
        Frame(KeyCode.Tab);
        Assert.Equal("speak: Terms of service, unchecked, 1 of 2", SpokenText());
        // Space ticks the focused toggle, and only the new state is spoken.
        Frame(KeyCode.Space);
        Assert.True(tos.isOn);
        Assert.Equal("speak: checked", SpokenText());
        // The second Tab reaches the Continue group. Enter clicks it, which stops raycast
        // blocking.
        Frame(KeyCode.Tab); Frame(KeyCode.Return);
        Assert.Equal("speak: Continue, 1 of 1", SpokenText());
        AssertLeft(KeyCode.Tab);
    }

    [Fact] // ModalContainerScreen: Open speaks title, body and the first body control; Tab moves to the bottom buttons; Escape closes a closing blocker.
    public void ModalContainerReadsGroupsAndClosesOnBack()
    {
        var root = Root("Modal");
        var modal = root.AddComponent<ModalElementContainer>();
        Set(modal, "titleText", Loc(root, "Title", "Rewards"));
        Set(modal, "bodyText", Loc(root, "Body", "Pick one"));
        // Details is not among the bottom buttons, so it forms the body group on its own (1 of 1).
        Button(root, "Info", "Details");
        var ok = Button(root, "Ok", "Claim");
        var no = Button(root, "No", "Skip");
        no.transform.position = new Vector3(100, 0, 0);
        Set(modal, "bottomButtons", new List<Button> { ok, no });
        // With this blocker state, Escape closes the modal. In the later test, a modal without it
        // stays open on Escape.
        Set(modal, "backgroundBlockerState", ModalElementContainer.BlockerState.BlockAndClosesOnClick);
        modal.Open();
        Assert.Equal("speak: Rewards. Pick one | queue: Details, 1 of 1", SpokenText());
        Frame(KeyCode.Tab);
        Assert.Equal("speak: Claim, 1 of 2", SpokenText());
        Frame(KeyCode.RightArrow);
        Assert.Equal("speak: Skip, 2 of 2", SpokenText());
        Frame(KeyCode.Escape);
        Assert.False(root.activeSelf);
        AssertLeft(KeyCode.Tab);
    }

    [Fact] // ProfessorTooltipScreen: ActivateWithText speaks the balloon, a chained text is spoken again, Enter dismisses it (OnDeActivate leaves).
    public void ProfessorTooltipSpeaksAndDismisses()
    {
        var tip = Root("Tooltip").AddComponent<ProfessorTooltip>();
        var loc = Loc(tip.gameObject, "Text", "Tap a card");
        Set(tip, "tooltipText", loc);
        tip.ActivateWithText("Tap a card");
        Assert.Equal("speak: Tap a card", SpokenText());
        // The shown text changes before the second ActivateWithText, and the new line is spoken in
        // full.
        loc.GetComponent<TMP_Text>().text = "Now attack";
        tip.ActivateWithText("Now attack");
        Assert.Equal("speak: Now attack", SpokenText());
        // Enter and a frame dismiss the tooltip by deactivating its object.
        Frame(KeyCode.Return); Frame();
        Assert.False(tip.gameObject.activeSelf);
        // Reactivating the object by hand does not bring the screen back: Return is silent and the
        // object stays active.
        tip.gameObject.SetActive(true);
        AssertLeft(KeyCode.Return);
        Assert.True(tip.gameObject.activeSelf);
    }

    [Fact] // DialogueScreen: SetSpeaker speaks each line of the open dialogue; Enter advances through NextSpeaker; HideDialogue leaves.
    public void DialogueSpeaksLinesAdvancesAndHides()
    {
        var dm = Root("Dialogue").AddComponent<DialogueManager>();
        // The instance is set so that the dialogue can be found, and it is cleared at the end.
        ManagerSingleton<DialogueManager>.instance = dm;
        dm.lines.AddRange(new[] { "Hello", "I am Tommy", "Let us play" });
        Set(dm, "hasExitCondition", true);
        // A non-null currentDialogue marks the dialogue as open. The last test sets it to null to
        // end one unhidden.
        Set(dm, "currentDialogue", new object());
        dm.SetSpeaker();
        Assert.Equal("speak: Hello", SpokenText());
        // Enter advances to the second line. A direct NextSpeaker call speaks the third.
        Frame(KeyCode.Return);
        Assert.Equal("speak: I am Tommy", SpokenText());
        dm.NextSpeaker();
        Assert.Equal("speak: Let us play", SpokenText());
        dm.HideDialogue();
        AssertLeft(KeyCode.Return);
        ManagerSingleton<DialogueManager>.instance = null;
    }

    [Fact] // DialogueScreen: while the tutorial runs and the line cannot advance, it says the highlighted control, swallows Escape, and Enter presses it.
    public void DialogueOffersTheTutorialActionWhenItCannotAdvance()
    {
        var ftue = Root("Ftue").AddComponent<FTUEManager>();
        // Marks the tutorial as running, which is the state in which the dialogue offers the
        // highlighted control.
        ftue.GuidedBehaviorSet = new GuidedBehaviorSet { RunningStrategy = new GuidedBehaviorRunningStrategy { IsRunning = true } };
        ManagerSingleton<FTUEManager>.instance = ftue;
        int played = 0;
        var play = Button(ftue.gameObject, "Play", "Play Snorlax", () => played++);
        var menu = ftue.gameObject.AddComponent<MenuButtonController>();
        // The play button is the element held as previously selected on the menu, and it is the
        // control read after the line.
        menu.previousElement = new PreviousElementData { elements = new List<Selectable> { play } };
        var dm = Root("Dialogue").AddComponent<DialogueManager>();
        ManagerSingleton<DialogueManager>.instance = dm;
        dm.lines.AddRange(new[] { "Put Snorlax in play", "Well done" });
        // Unlike the previous test, hasExitCondition is left unset here.
        Set(dm, "currentDialogue", new object());
        dm.SetSpeaker();
        Frame();
        Assert.Equal("speak: Put Snorlax in play | queue: Play Snorlax", SpokenText());
        // Escape is swallowed. Enter presses Play once, and neither key adds speech.
        Frame(KeyCode.Escape); Frame(KeyCode.Return);
        Assert.Equal(1, played);
        Assert.Empty(Spoken());
        menu.Unfocus();
        dm.HideDialogue();
        ManagerSingleton<DialogueManager>.instance = null;
        ManagerSingleton<FTUEManager>.instance = null;
    }

    [Fact] // ErrorOverlayScreen: OnActivate speaks the error and the action, then the first button; arrows walk; Enter clicks; closing leaves.
    public void ErrorOverlaySpeaksAndCloses()
    {
        var ov = Root("Error").AddComponent<TPCI.UI.Screens.ErrorOverlay>();
        Set(ov, "errorLocText", Loc(ov.gameObject, "Err", "Connection lost"));
        // The action text is a plain text rather than a LocText, and it is joined to the error
        // with ". ".
        Set(ov, "userActionText", Text(ov.gameObject, "Act", "Try again"));
        // Retry closes the overlay through OnDeActivate. Quit at x 100 is reached by Right.
        Button(ov.gameObject, "Retry", "Retry", () => ov.OnDeActivate());
        Button(ov.gameObject, "Quit", "Quit").transform.position = new Vector3(100, 0, 0);
        ov.OnActivate();
        Assert.Equal("speak: Connection lost. Try again | speak: Retry, 1 of 2", SpokenText());
        Frame(KeyCode.RightArrow);
        Assert.Equal("speak: Quit, 2 of 2", SpokenText());
        Frame(KeyCode.LeftArrow); Frame(KeyCode.Return);
        Assert.False(ov.gameObject.activeSelf);
        AssertLeft(KeyCode.RightArrow);
    }

    [Fact] // ConfirmOverlayScreen: OnActivate speaks title and message, then the first button; Right moves; Escape cancels and leaves.
    public void ConfirmOverlaySpeaksAndCancels()
    {
        var ov = Root("Confirm").AddComponent<ConfirmOverlay>();
        Set(ov, "titleLocText", Loc(ov.gameObject, "Title", "Challenge"));
        Set(ov, "messageLocText", Loc(ov.gameObject, "Msg", "Challenge this user?"));
        Button(ov.gameObject, "Yes", "Yes");
        Button(ov.gameObject, "No", "No").transform.position = new Vector3(100, 0, 0);
        ov.OnActivate();
        Assert.Equal("speak: Challenge. Challenge this user? | queue: Yes, 1 of 2", SpokenText());
        Frame(KeyCode.RightArrow);
        Assert.Equal("speak: No, 2 of 2", SpokenText());
        Frame(KeyCode.Escape);
        Assert.False(ov.gameObject.activeSelf);
        // Focus was last on No, so Left would have moved if the screen were still handled.
        AssertLeft(KeyCode.LeftArrow);
    }

    [Fact] // InfoPopupScreen: Activate speaks its texts (repeats once) and focuses the first button silently; Down moves; Escape closes and leaves.
    public void InfoPopupSpeaksTextsAndCloses()
    {
        var pop = Root("Info").AddComponent<InfoPopup>();
        Loc(pop.gameObject, "Head", "Daily bonus");
        Loc(pop.gameObject, "Body", "Come back tomorrow").transform.position = new Vector3(0, -20, 0);
        // A third text repeats "Daily bonus", and it is spoken only once.
        Loc(pop.gameObject, "Again", "Daily bonus").transform.position = new Vector3(0, -40, 0);
        // The buttons sit below the texts. The first is focused without being read, so Down reads
        // More as 2 of 2.
        Button(pop.gameObject, "Ok", "OK").transform.position = new Vector3(0, -60, 0);
        Button(pop.gameObject, "More", "More").transform.position = new Vector3(0, -80, 0);
        pop.Activate();
        Assert.Equal("speak: Daily bonus. Come back tomorrow", SpokenText());
        Frame(KeyCode.DownArrow);
        Assert.Equal("speak: More, 2 of 2", SpokenText());
        Frame(KeyCode.Escape);
        Assert.False(pop.gameObject.activeSelf);
        AssertLeft(KeyCode.UpArrow);
    }

    [Fact] // Router: a message over a modal drops the title it repeats; a stale message's Close is ignored; closing resumes the modal.
    public void MessageOverModalDropsRepeatedTitleAndResumesIt()
    {
        var root = Root("Modal");
        var modal = root.AddComponent<ModalElementContainer>();
        Set(modal, "titleText", Loc(root, "Title", "Shop"));
        Button(root, "Info", "Details");
        modal.Open();
        var stale = Root("Stale").AddComponent<SimpleMessage>();
        var msg = Root("Msg").AddComponent<SimpleMessage>();
        // "shop " differs from the modal's "Shop" only in case and trailing space, and it is still
        // dropped as a repeat, leaving only the body.
        Set(msg, "messageTitleLoc", Loc(msg.gameObject, "Title", "shop "));
        Set(msg, "messageTextLoc", Loc(msg.gameObject, "Body", "Not enough coins"));
        Set(msg, "acceptButton", Button(msg.gameObject, "Accept", "OK", () => msg.Close()));
        Spoken();
        msg.OpenNewMessage("t", "m", "b", null, null, false);
        Assert.Equal("speak: Not enough coins | queue: OK, 1 of 1", SpokenText());
        // The stale message was never opened, and its Close leaves the open message in place.
        stale.Close();
        // The message has no close button set, and it stays active after Escape.
        Frame(KeyCode.Escape);
        Assert.True(msg.gameObject.activeSelf);
        // OK closes the message, and the modal resumes by reading its control again.
        Frame(KeyCode.Return);
        Assert.Equal("speak: Details, 1 of 1", SpokenText());
        modal.Close();
        AssertLeft(KeyCode.DownArrow);
    }

    [Fact] // Fallbacks: no title reads the screen's name; empty overlays read their names; an error without a usable button closes its group on Back.
    public void ScreensWithoutTextsSpeakTheirNames()
    {
        // With no title text, the screen name is spoken in its place.
        var ls = Root("LanguageSelect").AddComponent<LanguageSelect>();
        Button(ls.gameObject, "Es", "Español");
        ls.Initialize();
        Assert.Equal("speak: Select Language | speak: Español, 1 of 1", SpokenText());
        // Setting the flag and running a frame lets the language screen leave before the next
        // screen opens.
        ls.hasPlayerSelectedLanguage = true;
        Frame();
        // An error overlay with no texts or buttons reads only its name, and Escape and a frame
        // close it.
        var err = Root("Error").AddComponent<TPCI.UI.Screens.ErrorOverlay>();
        err.OnActivate();
        Assert.Equal("speak: Error", SpokenText());
        Frame(KeyCode.Escape); Frame();
        Assert.False(err.gameObject.activeSelf);
        // A confirm with no texts reads its name, then its only button.
        var ok = Root("Confirm").AddComponent<ConfirmOverlay>();
        Button(ok.gameObject, "Ok", "OK");
        ok.OnActivate();
        Assert.Equal("speak: Confirm | queue: OK, 1 of 1", SpokenText());
        ok.OnDeActivate(); Frame();
        // An empty info popup reads only its name.
        Root("Info").AddComponent<InfoPopup>().Activate();
        Assert.Equal("speak: Information", SpokenText());
        AssertLeft(KeyCode.Escape);
    }

    [Fact] // Silent until the game shows it: a chosen language, a speaker with no dialogue, a consent flow that does not block.
    public void ScreensStaySilentUntilShown()
    {
        var ls = Root("LanguageSelect").AddComponent<LanguageSelect>();
        Button(ls.gameObject, "En", "English");
        // The flag is set before Initialize, so the screen never speaks.
        ls.hasPlayerSelectedLanguage = true;
        ls.Initialize();
        var dm = Root("Dialogue").AddComponent<DialogueManager>();
        ManagerSingleton<DialogueManager>.instance = dm;
        // Lines are present but no currentDialogue is set, so SetSpeaker stays silent.
        dm.lines.Add("Hello");
        dm.SetSpeaker();
        var flow = Root("Consent").AddComponent<ConsentFlow>();
        var cg = flow.gameObject.AddComponent<CanvasGroup>();
        // A flow that does not block raycasts is not read, even after InitializeConsentUI.
        cg.blocksRaycasts = false;
        Set(flow, "canvasGroup", cg);
        Button(Child(flow.gameObject, "Step").AddComponent<MenuGroup>().gameObject, "Next", "Next");
        flow.InitializeConsentUI();
        Frame();
        Assert.Empty(Spoken());
        // Once blocking starts, the next frame queues the step's button. Turning blocking off
        // again makes the flow leave.
        cg.blocksRaycasts = true; Frame();
        Assert.Equal("queue: Next, 1 of 1", SpokenText());
        cg.blocksRaycasts = false;
        AssertLeft(KeyCode.Return);
        ManagerSingleton<DialogueManager>.instance = null;
    }

    [Fact] // Only its own object closes a screen: another overlay's OnDeActivate, another container's Close (an inner modal's hands the outer one back); a dialogue that ends unhidden leaves; BlockOnly ignores Back.
    public void ScreensCloseOnlyOnTheirOwnObject()
    {
        var tip = Root("Tooltip").AddComponent<ProfessorTooltip>();
        Set(tip, "tooltipText", Loc(tip.gameObject, "Text", "Tap"));
        tip.ActivateWithText("Tap");
        // Another popup's OnDeActivate leaves the tooltip in charge, and Escape still dismisses
        // the tooltip.
        Root("Other").AddComponent<InfoPopup>().OnDeActivate();
        Frame(KeyCode.Escape);
        Assert.False(tip.gameObject.activeSelf);
        var modal = Root("Modal").AddComponent<ModalElementContainer>();
        Button(modal.gameObject, "Info", "Details");
        Button(modal.gameObject, "Help", "Help").transform.position = new Vector3(0, -50, 0);
        modal.Open();
        // Closing another container leaves this modal open. Escape does not close it either, since
        // it sets no blocker state.
        Root("Other2").AddComponent<ModalElementContainer>().Close();
        Frame(KeyCode.Escape);
        Assert.True(modal.gameObject.activeSelf);
        // Discards earlier speech so that the check holds only the Down move to Help.
        Spoken(); Frame(KeyCode.DownArrow);
        Assert.Equal("speak: Help, 2 of 2", SpokenText());
        // After the inner modal closes, the outer one is read again from its first control, so
        // Down returns to Help.
        var inner = Root("Inner").AddComponent<ModalElementContainer>();
        inner.Open();
        inner.Close();
        Frame(KeyCode.DownArrow);
        Assert.Equal("queue: Details, 1 of 2 | speak: Help, 2 of 2", SpokenText());
        modal.Close();
        var dm = Root("Dialogue").AddComponent<DialogueManager>();
        ManagerSingleton<DialogueManager>.instance = dm;
        dm.lines.Add("Hello");
        Set(dm, "currentDialogue", new object());
        dm.SetSpeaker();
        // Clearing currentDialogue while it is shown ends the dialogue screen, and Return then
        // says nothing.
        Set(dm, "currentDialogue", null);
        Spoken();
        AssertLeft(KeyCode.Return);
        // Setting a dialogue again and calling SetSpeaker speaks the line once more.
        Set(dm, "currentDialogue", new object());
        dm.SetSpeaker();
        Assert.Equal("speak: Hello", SpokenText());
        dm.HideDialogue();
        ManagerSingleton<DialogueManager>.instance = null;
    }

    // ---- helpers ----

    /// <summary>The screen has handed the router back: the keys it read do nothing more.</summary>
    private static void AssertLeft(params KeyCode[] keys)
    {
        // Running a frame and discarding speech first clears anything said while closing, so only
        // the keys' own speech is checked.
        Frame(); Spoken();
        Frame(keys);
        Assert.Empty(Spoken());
    }

    /// <summary>A LocText with the text shown by its TextMeshPro and held as its CurrentText.</summary>
    private static LocText Loc(GameObject parent, string name, string text)
    {
        var t = Text(parent, name, text);
        var loc = t.gameObject.AddComponent<LocText>();
        loc.CurrentText = text;
        return loc;
    }
}
