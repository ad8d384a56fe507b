// BattleScreen: the match board, opened by MatchManager.StartGame and closed by LoadEndBattleScreen.
using System.Collections.Generic;
using System.Linq;
using CardDatabase.DataAccess;
using MatchLogic;
using RainierClientSDK;
using TPCI.Rainier.Match.Cards;
using TPCI.Rainier.Match.Cards.Ownership;
using TPCI.Rainier.Match.Targeting;
using UnityEngine;
using Xunit;

public class BattleScreenTests : MainModTest
{
    /// <summary>
    /// Expected reply to T on the board Start builds: the prizes 6 and 5 and the opponent's hand of
    /// 7 come from the match-info entity counts, your hand of 2 from its two slots, and the hit
    /// points from the totalHP given to Card.
    /// </summary>
    private const string Status = "speak: Your turn. Prizes left: you 6, opponent 5. Cards in hand: you 2, opponent 7. "
        + "Your active: Raichu, 120 of 120 hit points. Opponent's active: Snorlax, 150 of 150 hit points";

    [Fact] // Board job: zones by key (Shift for the opponent's), a card's detail, play from hand, actions, end turn, end.
    public void BoardReadsZonesPlaysActsAndEndsTurn()
    {
        var mgr = Start(out var pika, out _);
        bool thunder = false;
        // Two buttons on the attack overlay make two action entries, so Thunder is read as 1 of 2;
        // its callback sets thunder, which is checked after Return.
        Button(mgr.attackOverlay.gameObject, "Thunder", "Thunder", () => thunder = true);
        Button(mgr.attackOverlay.gameObject, "Retreat", "Retreat");
        // Hand order follows the slot order in Start: pika first, then the energy, hence 1 of 2
        // and 2 of 2.
        Says("speak: Your hand, 2 cards. Pikachu, Basic Pokémon, 1 of 2", KeyCode.C);
        Says("speak: Lightning Energy, Energy, 2 of 2", KeyCode.RightArrow);
        Says("speak: Pikachu, Basic Pokémon, 1 of 2", KeyCode.LeftArrow);
        // Down reads the focused card's detail; pika was made with 60 hit points.
        Says("speak: 60 of 60 hit points", KeyCode.DownArrow);
        Says("speak: Your prizes, 6 cards", KeyCode.P);
        ModHarness.FrameHolding(KeyCode.LeftShift, KeyCode.A);
        // Says with no keys runs one plain frame before checking what FrameHolding produced.
        Says("speak: Opponent's active, 1 card. Snorlax, 150 of 150 hit points, 1 of 1");
        Says(Status, KeyCode.T);
        Frame(KeyCode.C);
        Spoken();
        // Only one target is offered because Start put just your bench's board position in pika's
        // placeableBoardPos.
        Says("speak: Play Pikachu where? | queue: Your bench, 1 of 1", KeyCode.Return);
        Says("speak: Pikachu to your bench", KeyCode.Return);
        // Confirming the target hands pika to the targeting handler.
        Assert.Same(pika, mgr.TargetingHandler.targetedCard);
        Frame(); // the drop is armed
        Frame(KeyCode.A);
        Spoken();
        // The cost string LLC from Start is read as 2 Lightning, 1 Colorless, and the Damage field
        // as 120 damage.
        Says("speak: Actions for Raichu | queue: Thunder. cost 2 Lightning, 1 Colorless, 120 damage, 1 of 2", KeyCode.Return);
        Frame(KeyCode.Return);
        // Return on the entry runs Thunder's callback and leaves the overlay closed.
        Assert.True(thunder && !mgr.attackOverlay.isOpen);
        Says("speak: Ending turn", KeyCode.E);
        Says("queue: Opponent's turn");
        // A second E is refused, so after the first E the board treats the turn as over.
        Says("speak: It's not your turn", KeyCode.E);
        mgr.LoadEndBattleScreen();
        // After LoadEndBattleScreen, a frame with T gives only the end-of-match line.
        Says("queue: Match over", KeyCode.T);
    }

    [Fact] // Energy attach handed over by BattlePromptScreen: its prompt, the energy, back, the energy, the Pokémon (dropped there), then Done.
    public void AttachPromptPicksEnergyThenPokemonThenDone()
    {
        var mgr = Start(out _, out var raichu);
        // A menu built by hand: one energy card in its own HandController and raichu as the only
        // valid receiver.
        var go = Child(mgr.gameObject, "AttachMenu");
        var menu = go.AddComponent<AttachmentDistributionSelectionMenu>();
        menu.isOpen = true;
        menu.handController = Child(go, "AttachHand").AddComponent<HandController>();
        var energy = Card(go, "e2", "Lightning Energy", 0);
        menu.handController.slots.Add(new HandCardSlot { cards = { energy } });
        menu.validReceivers.Add(raichu);
        var opener = Child(mgr.gameObject, "Opener").AddComponent<SelectionOverlayOpener>();
        opener.overlays.Add(menu);
        // The localization instance resolves the request's locId to the spoken prompt and is
        // cleared right after, so no other test sees it.
        TPCI.Localization.LocalizationManager.Instance = new TPCI.Localization.LocalizationManager { strings = { ["attach_q"] = "Attach up to 2 energy" } };
        opener.RunSelectionRequest(new PlayerSelection { variableSelection = new ReparentSelection { locId = "attach_q" } });
        TPCI.Localization.LocalizationManager.Instance = null;
        const string energies = "speak: Choose an energy to attach, or Done | queue: Lightning Energy, Energy, 1 of 2";
        // The prompt is spoken and the instructions and first entry are queued; 1 of 2 counts the
        // energy plus Done.
        Says("speak: Attach up to 2 energy | queue: Choose an energy to attach, or Done | queue: Lightning Energy, Energy, 1 of 2");
        Says("speak: Attach Lightning Energy to which Pokémon? | queue: Raichu, 120 of 120 hit points, 1 of 1", KeyCode.Return);
        // Escape from the receiver choice goes back to the energy list.
        Says(energies, KeyCode.Escape);
        Frame(KeyCode.Return);
        Spoken();
        Says("speak: Lightning Energy to Raichu", KeyCode.Return);
        Assert.Same(energy, mgr.TargetingHandler.targetedCard);
        Frame();
        ICardPlacementReceiver placedOn = null;
        // Placing on raichu reports raichu as receiver, showing the drop was aimed there.
        mgr.TargetingHandler.EvaluatePlacement(new List<Card3D> { raichu }, (c, r) => placedOn = r);
        Assert.Same(raichu, placedOn);
        menu.handController.slots.Clear(); // the game attaches it
        ModHarness.Frames(5);
        // With the slots cleared only Done is left, so it reads 1 of 1.
        Says("queue: No energy left to attach | queue: Done, 1 of 1");
        Says("speak: Done, 1 of 1", KeyCode.Tab);
        // Return on Done ends the prompt and the menu's object is deactivated.
        Frame(KeyCode.Return);
        Says("queue: Attaching finished");
        Assert.False(go.activeSelf);
        Says(Status, KeyCode.T);
        mgr.LoadEndBattleScreen();
    }

    [Fact] // Decks, prizes and the opponent's hand are counted from the match info; empty zones say so; keys on them too.
    public void CountedAndEmptyZones()
    {
        var mgr = Start(out _, out _);
        ModHarness.FrameHolding(KeyCode.LeftShift, KeyCode.C);
        // Seven comes from the seven CardEntity entries Start put under the opponent's hand; there
        // are no card objects there, so Right finds none and Return has no card.
        Says("speak: Opponent's hand, 7 cards");
        Says("speak: No cards here", KeyCode.RightArrow);
        Says("speak: No card selected", KeyCode.Return);
        // The deck has one entity, read in the singular.
        Says("speak: Your deck, 1 card", KeyCode.D);
        // Start creates the bench owner with no cards, so it reads as empty and Down has no card
        // to describe.
        Says("speak: Your bench, empty", KeyCode.B);
        Says("speak: No card selected", KeyCode.DownArrow);
        ModHarness.FrameHolding(KeyCode.LeftShift, KeyCode.X);
        // No owner and no entities were made for the discard pile, yet it still reads as empty.
        Says("speak: Opponent's discard pile, empty");
        mgr.LoadEndBattleScreen();
    }

    [Fact] // Escape opens the battle menu over the board (or says it is missing); leaving it gives the board back.
    public void EscapeOpensBattleMenuAndLeavingItReturnsToBoard()
    {
        var mgr = Start(out _, out _);
        // With no BattleSettings yet, Escape reports the menu as missing.
        Says("speak: Battle menu unavailable", KeyCode.Escape);
        var settings = Child(mgr.gameObject, "BattleSettings").AddComponent<BattleSettings>();
        Button(settings.gameObject, "Concede", "Concede");
        // Made inactive, so Escape has to show it; the second Escape hides it again.
        settings.gameObject.SetActive(false);
        Frame(KeyCode.Escape);
        Assert.StartsWith("speak: Battle menu | queue: Concede", SpokenText());
        Frame(KeyCode.Escape);
        Assert.False(settings.gameObject.activeSelf);
        Spoken();
        // After the menu closes, T reads the same board status as before.
        Says(Status, KeyCode.T);
        mgr.LoadEndBattleScreen();
    }

    [Fact] // Enter opens actions only for your own Pokémon with actions; Escape closes them back to the card.
    public void ActionsOnlyForYourPokemonWithActions()
    {
        var mgr = Start(out _, out _);
        ModHarness.FrameHolding(KeyCode.LeftShift, KeyCode.A);
        Spoken();
        Says("speak: No actions for Snorlax, Basic Pokémon", KeyCode.Return);
        Frame(KeyCode.A);
        Spoken();
        // raichu has a Thunder action info, yet with no overlay buttons it has no actions, so the
        // list is built from the overlay's buttons.
        Says("speak: No actions for Raichu, Basic Pokémon", KeyCode.Return);
        Assert.False(mgr.attackOverlay.isOpen);
        Button(mgr.attackOverlay.gameObject, "Retreat", "Retreat");
        // With one Retreat button the list reads 1 of 1; Escape returns to the card in its zone.
        Says("speak: Actions for Raichu | queue: Retreat, 1 of 1", KeyCode.Return);
        Says("speak: Raichu, 120 of 120 hit points, 1 of 1", KeyCode.Escape);
        Assert.False(mgr.attackOverlay.isOpen);
        mgr.LoadEndBattleScreen();
    }

    [Fact] // A card drawn into the hand is named (a trainer plays at once); the message bar's instruction and Done (Tab, Enter).
    public void BoardSpeaksDrawnCardsAndMessageBarDone()
    {
        var mgr = Start(out _, out _);
        // The hand is fetched back from owners under the board position Start stored it at.
        var hand = (HandController)mgr.owners[Board.GetBoardPos(PlayerPos.HAND, PlayerID.ONE)];
        hand.slots.Add(new HandCardSlot { cards = { Card(mgr.gameObject, "t1", "Potion", 0) } });
        // A slot added at runtime is noticed on the next frame and queued; as the third card,
        // Potion is 3 of 3 below.
        Says("queue: Added to your hand: Potion");
        Frame(KeyCode.C);
        Spoken();
        Says("speak: Potion, Item, 3 of 3", KeyCode.End);
        // Potion was made with 0 hit points and excluded from energy, so it is an item and Return
        // plays it without asking where.
        Says("speak: Playing Potion", KeyCode.Return);
        bool done = false;
        // A message bar with instruction text and a Done button, set as the screen-space bar: its
        // text is queued, Tab names Done and Return presses it.
        var bar = Child(mgr.gameObject, "MessageBar").AddComponent<CentralMessageBar>();
        bar.CurrText = "Choose a Pokémon to switch";
        bar.DoneButtonTransform = Button(bar.gameObject, "Done", "Done", () => done = true).transform;
        mgr.MessageBarScreenSpace = bar;
        Says("queue: Choose a Pokémon to switch");
        Says("speak: Done button", KeyCode.Tab);
        Frame(KeyCode.Return);
        Assert.True(done);
        mgr.LoadEndBattleScreen();
    }

    [Fact] // A match starting behind a tutorial dialogue waits silently under it and speaks when the dialogue ends;
    // the board closes when the match manager goes away without LoadEndBattleScreen.
    public void BoardWaitsUnderDialogueAndClosesWithItsManager()
    {
        var dm = Root("Dialogue").AddComponent<DialogueManager>();
        TPCI.Shared.Singletons.ManagerSingleton<DialogueManager>.instance = dm;
        // A non-null currentDialogue set through Set makes the dialogue count as showing.
        Set(dm, "currentDialogue", new object());
        dm.lines.Add("Put Snorlax in play");
        dm.SetSpeaker();
        Says("speak: Put Snorlax in play");
        // behindDialogue makes Start expect silence on its first frame instead of the greeting.
        var mgr = Start(out _, out _, behindDialogue: true);
        dm.HideDialogue();
        TPCI.Shared.Singletons.ManagerSingleton<DialogueManager>.instance = null;
        // HideDialogue alone brings the greeting out; no frame runs before the check.
        Assert.StartsWith("speak: Battle. Your turn", SpokenText());
        Object.Destroy(mgr.gameObject);
        Says("", KeyCode.T);
        // After the manager's object is destroyed, two frames with T say nothing, so the board has
        // closed.
        Says("", KeyCode.T);
    }

    [Fact] // Under the tutorial its highlighted card is named, and Enter on any other card says which one it wants.
    public void TutorialNamesItsCardAndRefusesOthers()
    {
        var mgr = Start(out var pika, out _);
        var ftue = Child(mgr.gameObject, "FTUE").AddComponent<FTUEMatchManager>();
        FTUEMatchManager.Instance = ftue;
        ftue.focusedCard = pika;
        // Only pika is accepted as a target while the tutorial is active.
        mgr.TargetingHandler.SecondaryIsCardTargetable = c => c == pika;
        Says("queue: Tutorial: Pikachu, Basic Pokémon");
        Frame(KeyCode.C);
        Frame(KeyCode.RightArrow);
        Spoken();
        // Return on the energy is refused and names the card the tutorial focuses.
        Says("speak: The tutorial wants Pikachu, Basic Pokémon", KeyCode.Return);
        Frame(KeyCode.LeftArrow);
        Spoken();
        // Back on pika, Return goes on to the normal placement question.
        Says("speak: Play Pikachu where? | queue: Your bench, 1 of 1", KeyCode.Return);
        FTUEMatchManager.Instance = null;
        mgr.LoadEndBattleScreen();
    }

    /// <summary>
    /// Clears the static match info Start sets, so later tests begin without it.
    /// </summary>
    public override void Dispose()
    {
        NetworkMatchController.currentMatchInfo = null;
        base.Dispose();
    }

    /// <summary>
    /// Runs one frame with the given keys and compares the text SpokenText returns with expected.
    /// </summary>
    private static void Says(string expected, params KeyCode[] keys)
    {
        Frame(keys);
        Assert.Equal(expected, SpokenText());
    }

    // A started match: you hold Pikachu and Lightning Energy, Raichu is your active, your bench is empty, Snorlax is theirs.
    private MatchManager Start(out Card3D pika, out Card3D raichu, bool behindDialogue = false)
    {
        var root = Root("Match");
        var mgr = root.AddComponent<MatchManager>();
        mgr.TargetingHandler = new CardTargetingHandler();
        var overlay = Child(root, "AttackOverlay");
        mgr.attackOverlay = overlay.AddComponent<AttackOverlay>();
        // The attack overlay's object starts inactive.
        overlay.SetActive(false);
        Owner(mgr, PlayerPos.BENCH, PlayerID.ONE);
        pika = Card(root, "p1", "Pikachu", 60);
        pika.cardInfo.placeableBoardPos.Add(Board.GetBoardPos(PlayerPos.BENCH, PlayerID.ONE));
        var hand = Child(root, "Hand").AddComponent<HandController>();
        mgr.owners[Board.GetBoardPos(PlayerPos.HAND, PlayerID.ONE)] = hand;
        hand.slots.Add(new HandCardSlot { cards = { pika } });
        hand.slots.Add(new HandCardSlot { cards = { Card(root, "e1", "Lightning Energy", 0) } });
        raichu = Card(root, "r1", "Raichu", 120);
        // Thunder's cost and damage strings are what the actions list reads aloud.
        raichu.cardDataRow.actionInfos.Add(new CardDataRow.ActionInfo { LocalizedName = "Thunder", Cost = "LLC", Damage = "120" });
        Owner(mgr, PlayerPos.ACTIVE, PlayerID.ONE).ownedCards.Add(raichu);
        Owner(mgr, PlayerPos.ACTIVE, PlayerID.TWO).ownedCards.Add(Card(root, "o1", "Snorlax", 150));
        var info = new MatchInfo { myPlayerInfo = new PlayerInfo { isMyTurn = true } };
        // Counted zones come only from matchEntities: six and five prizes, seven cards in the
        // opponent's hand and one in your deck, each an empty CardEntity.
        foreach (var (pos, who, n) in new[] { (PlayerPos.PRIZE, PlayerID.ONE, 6), (PlayerPos.PRIZE, PlayerID.TWO, 5),
                     (PlayerPos.HAND, PlayerID.TWO, 7), (PlayerPos.DECK, PlayerID.ONE, 1) })
            info.matchEntities[Board.GetBoardPos(pos, who)] = Enumerable.Range(0, n).Select(i => new CardEntity()).ToList();
        NetworkMatchController.currentMatchInfo = info;
        mgr.StartGame();
        Frame();
        string said = SpokenText();
        // Start then checks for the greeting, or for silence when a dialogue is showing.
        if (behindDialogue) Assert.Equal("", said); else Assert.StartsWith("speak: Battle. Your turn", said);
        return mgr;
    }

    /// <summary>
    /// Creates a child owner named from position and player, stores it in owners under that board
    /// position and returns it.
    /// </summary>
    private static BaseCardOwner Owner(MatchManager mgr, PlayerPos pos, PlayerID who) =>
        mgr.owners[Board.GetBoardPos(pos, who)] = Child(mgr.gameObject, pos + "" + who).AddComponent<BaseCardOwner>();

    // A face-up card: with hit points a Basic Pokémon, without an energy (or, named Potion, an item).
    private static Card3D Card(GameObject root, string id, string name, int hp)
    {
        var c = Child(root, name).AddComponent<Card3D>();
        c.entityID = id;
        c.IsPublic = true;
        c.cardDataRow = new CardDataRow { LocalizedCardName = name };
        c.cardInfo = new CardInfo
        {
            cardName = name, isPokemon = hp > 0, isEnergy = hp == 0 && name != "Potion", totalHP = hp, cardStage = "Basic",
            cardTyping = new List<object>(), weaknessTyping = new List<object>(), resistanceTyping = new List<object>(),
        };
        return c;
    }
}
