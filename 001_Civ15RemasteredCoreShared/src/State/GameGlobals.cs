/*
 * Gathers typed handles on shared ushort words into one root, GameGlobals, with one sealed group
 * class per subsystem. The root creates each of its eighteen group properties once. Each group
 * keeps its GlobalWord handles in private readonly fields and exposes them through ushort
 * properties. Those properties read or assign the handle's Value on every access, so no group
 * keeps a copy of its own. Some properties are read-only and a few are set-only, which limits how
 * other code can touch a word. All walks the group list and, through reflection in
 * VariableGroup.Words, yields every private GlobalWord field, including ones no property exposes,
 * for 209 handles per instance.
 */
namespace Civ_1_5_Remastered.Core.Shared.State
{
    /// <summary>
    /// Holds conventional Civ I global words by source subsystem.
    /// </summary>
    public sealed class GameGlobals
    {
        /// <summary>
        /// Flattens each group's Words in the order of Groups, so CityTurn's handles come first and
        /// Turn's come last. SelectMany and Words are both lazy, so every enumeration rebuilds the
        /// group list and repeats the reflection scan. Materialising the result once avoids the
        /// repeated scans. The handles yielded are the same objects on every pass, because the
        /// groups and their fields are readonly.
        /// </summary>
        public IEnumerable<GlobalWord> All =>
            Groups.SelectMany(group => group.Words);
        /// <summary>
        /// The collection expression builds a fresh sequence on every read. A group reaches All
        /// only if it is both declared as a property below and listed here. All eighteen properties
        /// are listed, in the same order as their declarations.
        /// </summary>
        private IEnumerable<VariableGroup> Groups => [CityTurn, Menu, King, Palace, Story, NewWorld, Spaceship, Replay, Mouse, Stack, Files, MapView, Screen, Writing, Scoring, Search, Icons, Turn];

        /// <summary>
        /// Each group is created once with its GameGlobals instance and its get-only property never
        /// replaces it. So the handles reached through CityTurn and the ones All yields stay the
        /// same objects for the root's lifetime. Two GameGlobals instances get separate group and
        /// handle objects.
        /// </summary>
        public CityTurnVariables CityTurn { get; } = new();
        public MenuVariables Menu { get; } = new();
        public KingVariables King { get; } = new();
        public PalaceVariables Palace { get; } = new();
        public StoryVariables Story { get; } = new();
        public NewWorldVariables NewWorld { get; } = new();
        public SpaceshipVariables Spaceship { get; } = new();
        public ReplayVariables Replay { get; } = new();
        public MouseVariables Mouse { get; } = new();
        public StackVariables Stack { get; } = new();
        public FileVariables Files { get; } = new();
        public MapViewVariables MapView { get; } = new();
        public ScreenVariables Screen { get; } = new();
        public WritingVariables Writing { get; } = new();
        public ScoringVariables Scoring { get; } = new();
        public SearchVariables Search { get; } = new();
        public IconVariables Icons { get; } = new();
        /// <summary>
        /// Turn holds the most handles of any group, twenty-four, just ahead of CityTurn's
        /// twenty-three.
        /// </summary>
        public TurnVariables Turn { get; } = new();

        /// <summary>
        /// Groups city-turn updates and city screen variables: citycalc (tiles/owner/food/shields/trade/lux/happy/unhappy/science), cityview (attackers-away), cityscrn (corruption etc.), cma (again/palace-dist/excess), concheck (human-near), tiles (tile + dotted), cityturn (specialists), screen (tab).
        /// </summary>
        public sealed class CityTurnVariables : VariableGroup
        {
            // source: citycalc.cpp, cityview.cpp, cityscrn.cpp, cma.cpp, concheck.cpp, tiles.cpp, cityturn.cpp, screen.cpp
            public ushort Tiles
            {
                // Every property in this group pairs a getter and a setter that forward straight
                // to the handle's Value. A read reflects the handle's current value and a write
                // goes to it at once. The properties add no range check of their own, so any
                // ushort from 0 to 65535 is passed through.
                get => tiles.Value;
                set => tiles.Value = value;
            }
            public ushort Owner
            {
                get => owner.Value;
                set => owner.Value = value;
            }
            public ushort Food
            {
                get => food.Value;
                set => food.Value = value;
            }
            public ushort Shields
            {
                get => shields.Value;
                set => shields.Value = value;
            }
            public ushort Trade
            {
                get => trade.Value;
                set => trade.Value = value;
            }
            public ushort Luxuries
            {
                get => luxuries.Value;
                set => luxuries.Value = value;
            }
            public ushort Happy
            {
                get => happy.Value;
                set => happy.Value = value;
            }
            public ushort Unhappy
            {
                get => unhappy.Value;
                set => unhappy.Value = value;
            }
            public ushort Science
            {
                get => science.Value;
                set => science.Value = value;
            }
            /// <summary>
            /// HumanTileNear closes the run of city-calculation words that starts at Food, but it
            /// is a separate handle. Code that recomputes food, shields or trade does not update it
            /// through this group.
            /// </summary>
            public ushort HumanTileNear
            {
                get => humanTileNear.Value;
                set => humanTileNear.Value = value;
            }
            /// <summary>
            /// Specialists and the following city-screen words are plain pass-throughs like the
            /// ones above. They are not derived from Food or Trade here, so whoever computes them
            /// must write each one explicitly.
            /// </summary>
            public ushort Specialists
            {
                get => specialists.Value;
                set => specialists.Value = value;
            }
            public ushort ScreenTab
            {
                get => screenTab.Value;
                set => screenTab.Value = value;
            }
            public ushort AttackersAway
            {
                get => attackersAway.Value;
                set => attackersAway.Value = value;
            }
            public ushort Corruption
            {
                get => corruption.Value;
                set => corruption.Value = value;
            }
            public ushort UnitUpkeep
            {
                get => unitUpkeep.Value;
                set => unitUpkeep.Value = value;
            }
            public ushort SpecialSlots
            {
                get => specialSlots.Value;
                set => specialSlots.Value = value;
            }
            public ushort Taxes
            {
                get => taxes.Value;
                set => taxes.Value = value;
            }
            public ushort Settlers
            {
                get => settlers.Value;
                set => settlers.Value = value;
            }
            public ushort Again
            {
                get => again.Value;
                set => again.Value = value;
            }
            public ushort ShownCity
            {
                get => shownCity.Value;
                set => shownCity.Value = value;
            }
            public ushort PalaceDistance
            {
                get => palaceDistance.Value;
                set => palaceDistance.Value = value;
            }
            public ushort ExcessUnhappy
            {
                get => excessUnhappy.Value;
                set => excessUnhappy.Value = value;
            }
            public ushort TileDotted
            {
                get => tileDotted.Value;
                set => tileDotted.Value = value;
            }

            // ─── Dynamic handles (ONLY holder of these bare addresses) ───
            private readonly GlobalWord tiles = new(0x6540);      // tiles.cpp: `Tiles = 25920`; mirrored in citycalc.
            private readonly GlobalWord owner = new(0x6548);      // citycalc.cpp: `Owner = 25928`.
            /// <summary>
            /// The handles from food to humanTileNear use consecutive numbers two apart, 0x70DA up
            /// to 0x70E8, eight in a row, matching the decimal notes 28890 to 28904.
            /// </summary>
            private readonly GlobalWord food = new(0x70DA);      // citycalc.cpp: `Food = 28890`.
            private readonly GlobalWord shields = new(0x70DC);      // citycalc.cpp: `Shields = 28892`.
            private readonly GlobalWord trade = new(0x70DE);      // citycalc.cpp: `Trade = 28894`.
            private readonly GlobalWord luxuries = new(0x70E0);      // citycalc.cpp: `Luxuries = 28896`.
            private readonly GlobalWord happy = new(0x70E2);      // cityscrn.cpp: `Happy = 28898`.
            private readonly GlobalWord unhappy = new(0x70E4);      // citycalc.cpp: `Unhappy = 28900`.
            private readonly GlobalWord science = new(0x70E6);      // citycalc.cpp: `Science = 28902`.
            private readonly GlobalWord humanTileNear = new(0x70E8);      // concheck.cpp: `HumanTileNear = 28904`.
            private readonly GlobalWord specialists = new(0xE8B8);      // cityturn.cpp: `Specialists = 59576`.
            private readonly GlobalWord screenTab = new(0x2496);      // screen.cpp, cityscrn.cpp: `ScreenTab = 9366`.
            /// <summary>
            /// attackersAway at 0x6546 sits near tiles at 0x6540, excessUnhappy at 0x6542 and owner
            /// at 0x6548, so these four city words share one small range.
            /// </summary>
            private readonly GlobalWord attackersAway = new(0x6546);      // cityview.cpp: `AttackersAway = 25926`.
            private readonly GlobalWord corruption = new(0xD2E0);      // cityscrn.cpp: `Corruption = 53984`.
            private readonly GlobalWord unitUpkeep = new(0xD2F6);      // cityscrn.cpp: `UnitUpkeep = 54006`.
            private readonly GlobalWord specialSlots = new(0xDEB8);      // cityscrn.cpp: `SpecialSlots = 57016`.
            private readonly GlobalWord taxes = new(0xE17A);      // citycalc.cpp: `Taxes = 57722`.
            private readonly GlobalWord settlers = new(0xE3C6);      // citycalc.cpp: `Settlers = 58310`.
            private readonly GlobalWord again = new(0xB1E8);      // cma.cpp: `Again = 45544`.
            /// <summary>
            /// shownCity at 0x653E lies directly above the last stack handle, StackVariables.tally
            /// at 0x653C, though the two belong to different groups.
            /// </summary>
            private readonly GlobalWord shownCity = new(0x653E);      // cma.cpp: `ShownCity = 25918`.
            private readonly GlobalWord palaceDistance = new(0x6B30);      // cma.cpp: `PalaceDistance = 27440`.
            private readonly GlobalWord excessUnhappy = new(0x6542);      // concheck.cpp
            private readonly GlobalWord tileDotted = new(0x2494);      // tiles.cpp: `TileDotted = 9364`.
        }
        /// <summary>
        /// Groups file and save globals: civ1 (save/load), bugsetup (disk-reserved check), screen (disk-in-use), civ1p (error), gengame (shell loads).
        /// </summary>
        public sealed class FileVariables : VariableGroup
        {
            // source: civ1.cpp, bugsetup.cpp, screen.cpp, civ1p.cpp, gengame.cpp
            public ushort SaveDrive
            {
                // SaveDrive through FileError are plain read-write pass-throughs. The saved-game
                // words further down are read-only from this group.
                get => saveDrive.Value;
                set => saveDrive.Value = value;
            }
            public ushort FirstMissingDisk
            {
                get => firstMissingDisk.Value;
                set => firstMissingDisk.Value = value;
            }
            public ushort LastSaveSlot
            {
                get => lastSaveSlot.Value;
                set => lastSaveSlot.Value = value;
            }
            public ushort MidTurnSave
            {
                get => midTurnSave.Value;
                set => midTurnSave.Value = value;
            }
            public ushort DiskInUse
            {
                get => diskInUse.Value;
                set => diskInUse.Value = value;
            }
            public ushort FileError
            {
                get => fileError.Value;
                set => fileError.Value = value;
            }
            /// <summary>
            /// Read-only: code outside the group can read the saved human player, difficulty and
            /// year, but no property here writes them.
            /// </summary>
            public ushort SavedHumanPlayer => savedHumanPlayer.Value;
            public ushort SavedDifficulty => savedDifficulty.Value;
            public ushort SavedYear => savedYear.Value;
            /// <summary>
            /// These three return the handle's Address rather than its Value, for callers that need
            /// where the word lives instead of what it holds. They are the only properties in the
            /// whole class that expose an Address.
            /// </summary>
            public ushort SavedHumanPlayerAddress => savedHumanPlayer.Address;
            public ushort SavedYearAddress => savedYear.Address;
            public ushort SavedDifficultyAddress => savedDifficulty.Address;
            /// <summary>
            /// LoadingGame, LoadFile and LoadedGameMark are independent words, so setting one does
            /// not change the others. Callers must set each flag they need.
            /// </summary>
            public ushort LoadingGame
            {
                get => loadingGame.Value;
                set => loadingGame.Value = value;
            }
            public ushort LoadFile
            {
                get => loadFile.Value;
                set => loadFile.Value = value;
            }
            public ushort LoadedGameMark
            {
                get => loadedGameMark.Value;
                set => loadedGameMark.Value = value;
            }
            public ushort ImportPlayerIndex
            {
                // Set-only, with no getter: this group offers no way to read the import player
                // index back. Its handle is still yielded by Words and All.
                set => importPlayerIndex.Value = value;
            }

            // ─── Dynamic handles (ONLY holder of these bare addresses) ───
            private readonly GlobalWord saveDrive = new(0x4384);             // bugsetup.cpp (SAVE_DRIVE), screen.cpp
            private readonly GlobalWord firstMissingDisk = new(0xDEBA);      // civ1.cpp
            private readonly GlobalWord lastSaveSlot = new(0xE168);      // civ1.cpp
            private readonly GlobalWord midTurnSave = new(0xDF60);      // civ1.cpp
            private readonly GlobalWord diskInUse = new(0xE17C);             // settings.cpp, screen.cpp
            private readonly GlobalWord fileError = new(0x681C);             // civ1p.cpp
            /// <summary>
            /// savedHumanPlayer, savedDifficulty and savedYear take three consecutive words,
            /// 0x6822, 0x6824 and 0x6826. loadingGame, fileError, loadFile and importPlayerIndex
            /// fill 0x681A to 0x6820 just below them.
            /// </summary>
            private readonly GlobalWord savedHumanPlayer = new(0x6822);             // civ1p.cpp (SAVED_HUMAN_PLAYER)
            private readonly GlobalWord savedDifficulty = new(0x6824);             // civ1p.cpp (SAVED_DIFFICULTY)
            private readonly GlobalWord savedYear = new(0x6826);             // civ1p.cpp (SAVED_YEAR)
            private readonly GlobalWord loadingGame = new(0x681A);             // gengame.cpp
            private readonly GlobalWord loadFile = new(0x681E);             // gengame.cpp
            /// <summary>
            /// loadedGameMark at 0x3484 lies far from the other load handles, which cluster around
            /// 0x681A to 0x6820.
            /// </summary>
            private readonly GlobalWord loadedGameMark = new(0x3484);             // gengame.cpp (LOADED_GAME)
            private readonly GlobalWord importPlayerIndex = new(0x6820);             // gengame.cpp
        }
        /// <summary>
        /// Groups icon variables: birth, government, tlclpix, sinkbarb, revolt/educate/understand/enlight/disease (and pollution's Icon).
        /// </summary>
        public sealed class IconVariables : VariableGroup
        {
            // source: birth.cpp, government.cpp, tlclpix.cpp, sinkbarb.cpp, revolt.cpp, educate.cpp, understand.cpp, enlight.cpp, disease.cpp, pollute.cpp
            public ushort BirthPicture
            {
                // BirthPicture is the only writable property in this group. The other six picture
                // words are read-only views, so picture code can read them here but not set them.
                get => birthPicture.Value;
                set => birthPicture.Value = value;
            }
            /// <summary>
            /// Each read-only picture property forwards the handle's Value on every read, so a
            /// change made to the word elsewhere shows up on the next read.
            /// </summary>
            public ushort GovernmentPicture => governmentPicture.Value;
            public ushort NewspaperCrowdPicture => newspaperCrowdPicture.Value;
            public ushort TileFortressPicture => tileFortressPicture.Value;
            public ushort MiniSymbolPicture => miniSymbolPicture.Value;
            public ushort UnhappyCitizenPicture => unhappyCitizenPicture.Value;
            public ushort PollutionIconPicture => pollutionIconPicture.Value;

            // ─── Dynamic handles (ONLY holder of these bare addresses) ───
            private readonly GlobalWord birthPicture = new(0x3B64);             // birth.cpp (BIRTH_PICTURE)
            private readonly GlobalWord governmentPicture = new(0x804E);             // government.cpp (WHICH_GOVT_PIC)
            private readonly GlobalWord newspaperCrowdPicture = new(0xDF0C);             // newspape.cpp
            private readonly GlobalWord tileFortressPicture = new(0xD4DA);             // tlclpix.cpp
            private readonly GlobalWord miniSymbolPicture = new(0xB880);             // sinkbarb.cpp
            private readonly GlobalWord unhappyCitizenPicture = new(0x6E9E);             // revolt.cpp, educate.cpp
            private readonly GlobalWord pollutionIconPicture = new(0xB2BA);              // pollute.cpp
        }
        /// <summary>
        /// Groups king/messenger-audience variables: king, judge, receive, messenger.
        /// </summary>
        public sealed class KingVariables : VariableGroup
        {
            // source: king.cpp, judge.cpp, receive.cpp, messenger.cpp
            public ushort Step
            {
                // Audience properties here are read-write pass-throughs, except that FacesPicture
                // is read-only and AudienceInitialPrompt is set-only.
                get => step.Value;
                set => step.Value = value;
            }
            public ushort Speaking
            {
                get => speaking.Value;
                set => speaking.Value = value;
            }
            public ushort Answer
            {
                get => answer.Value;
                set => answer.Value = value;
            }
            public ushort EmissaryAudience
            {
                get => emissaryAudience.Value;
                set => emissaryAudience.Value = value;
            }
            public ushort Mood
            {
                get => mood.Value;
                set => mood.Value = value;
            }
            public ushort Picture
            {
                get => picture.Value;
                set => picture.Value = value;
            }
            public ushort Pause
            {
                get => pause.Value;
                set => pause.Value = value;
            }
            public ushort Pose
            {
                get => pose.Value;
                set => pose.Value = value;
            }
            /// <summary>
            /// AudiencePlayer is one word shared by the judge, receive and messenger notes in its
            /// field comment. Whichever routine runs last leaves its player index here for the
            /// next.
            /// </summary>
            public ushort AudiencePlayer
            {
                get => audiencePlayer.Value;
                set => audiencePlayer.Value = value;
            }
            public ushort AudienceWithoutPictures
            {
                get => audienceWithoutPictures.Value;
                set => audienceWithoutPictures.Value = value;
            }
            public ushort SavedScreenStyle
            {
                get => savedScreenStyle.Value;
                set => savedScreenStyle.Value = value;
            }
            public ushort PictureLoaded
            {
                get => pictureLoaded.Value;
                set => pictureLoaded.Value = value;
            }
            public ushort AdvisorPoseShown
            {
                get => advisorPoseShown.Value;
                set => advisorPoseShown.Value = value;
            }
            public ushort ScenePicture
            {
                get => scenePicture.Value;
                set => scenePicture.Value = value;
            }
            /// <summary>
            /// Read-only: the faces picture word can be read through this group but not assigned.
            /// </summary>
            public ushort FacesPicture => facesPicture.Value;
            public ushort AudienceWelcomed
            {
                get => audienceWelcomed.Value;
                set => audienceWelcomed.Value = value;
            }
            public ushort ModernPictures
            {
                get => modernPictures.Value;
                set => modernPictures.Value = value;
            }
            public ushort ScreenKept
            {
                get => screenKept.Value;
                set => screenKept.Value = value;
            }
            /// <summary>
            /// Set-only and written on one line. With no getter, nothing in this group reads the
            /// prompt word back, although All still yields its handle.
            /// </summary>
            public ushort AudienceInitialPrompt { set => audienceInitialPrompt.Value = value; }

            // ─── Dynamic handles (ONLY holder of these bare addresses) ───
            private readonly GlobalWord step = new(0x67F4);             // king.cpp, judge.cpp
            private readonly GlobalWord speaking = new(0xD76C);             // messenger.cpp
            private readonly GlobalWord answer = new(0x3934);             // king.cpp, judge.cpp (KING_ANSWER_TEMP)
            private readonly GlobalWord emissaryAudience = new(0xD804);             // receive.cpp
            private readonly GlobalWord mood = new(0x3936);             // king.cpp, judge.cpp
            /// <summary>
            /// This picture field is its own handle, separate from MouseVariables.picture at 0xD4DC
            /// and SpaceshipVariables.picture at 0x682A, even though all three fields share a name.
            /// </summary>
            private readonly GlobalWord picture = new(0x67F8);             // judge.cpp
            private readonly GlobalWord pause = new(0x67F6);             // judge.cpp
            private readonly GlobalWord pose = new(0x7EF4);             // judge.cpp
            private readonly GlobalWord audiencePlayer = new(0x67F2);             // judge.cpp, receive.cpp, messenger.cpp
            private readonly GlobalWord audienceWithoutPictures = new(0x67F0);             // judge.cpp
            private readonly GlobalWord savedScreenStyle = new(0x67EC);             // judge.cpp, receive.cpp, messenger.cpp
            private readonly GlobalWord pictureLoaded = new(0x67EA);             // judge.cpp
            private readonly GlobalWord advisorPoseShown = new(0x67E8);             // judge.cpp
            private readonly GlobalWord scenePicture = new(0xB1E6);             // receive.cpp, messenger.cpp
            private readonly GlobalWord facesPicture = new(0x7EFE);             // receive.cpp, messenger.cpp
            private readonly GlobalWord audienceWelcomed = new(0x6B8E);             // receive.cpp
            private readonly GlobalWord modernPictures = new(0x67EE);             // messenger.cpp
            private readonly GlobalWord screenKept = new(0x67FA);             // messenger.cpp
            private readonly GlobalWord audienceInitialPrompt = new(0xD2DC);             // messenger.cpp
        }
        /// <summary>
        /// Map-view globals (mapview.cpp: `Revealed = 55302`, `Horizontal = 54476`, `Vertical = 55134`, `RedrawRequest = 27492`).
        /// </summary>
        public sealed class MapViewVariables : VariableGroup
        {
            public ushort Revealed
            {
                // Revealed, Horizontal, Vertical and RedrawRequest are the four words named in the
                // class summary. The rest of the group follows the same pass-through pattern.
                get => revealed.Value;
                set => revealed.Value = value;
            }
            public ushort Horizontal
            {
                get => horizontal.Value;
                set => horizontal.Value = value;
            }
            public ushort Vertical
            {
                get => vertical.Value;
                set => vertical.Value = value;
            }
            public ushort RedrawRequest
            {
                get => redrawRequest.Value;
                set => redrawRequest.Value = value;
            }
            /// <summary>
            /// Read-only: WorldMapView can be read here but not assigned.
            /// </summary>
            public ushort WorldMapView => worldMapView.Value;
            public ushort UnitAtTilePlayer
            {
                get => unitAtTilePlayer.Value;
                set => unitAtTilePlayer.Value = value;
            }
            public ushort UnitsHidden
            {
                get => unitsHidden.Value;
                set => unitsHidden.Value = value;
            }
            /// <summary>
            /// Set-only: a write reaches the city label count handle, but this group offers no read
            /// of it.
            /// </summary>
            public ushort CityLabelCount { set => cityLabelCount.Value = value; }
            /// <summary>
            /// FocusLeft and FocusTop are separate words at 0x6ED6 and 0x70EA. A focus point is set
            /// by two assignments, and code reading between them sees the new left with the old
            /// top.
            /// </summary>
            public ushort FocusLeft
            {
                get => focusLeft.Value;
                set => focusLeft.Value = value;
            }
            public ushort FocusTop
            {
                get => focusTop.Value;
                set => focusTop.Value = value;
            }

            // ─── Dynamic handles (ONLY holder of these bare addresses) ───
            private readonly GlobalWord revealed = new(0xD806);
            private readonly GlobalWord horizontal = new(0xD4CC);
            private readonly GlobalWord vertical = new(0xD75E);
            private readonly GlobalWord redrawRequest = new(0x6B64);
            private readonly GlobalWord worldMapView = new(0xB278);
            private readonly GlobalWord unitAtTilePlayer = new(0xD20A);
            private readonly GlobalWord unitsHidden = new(0xDCFC);
            private readonly GlobalWord cityLabelCount = new(0x6C96);
            private readonly GlobalWord focusLeft = new(0x6ED6);
            private readonly GlobalWord focusTop = new(0x70EA);
        }
        /// <summary>
        /// Groups menu/dialog globals: menu, privance (hue bump), and the resident dialog helpers mt (multi-line text) and movecity (Move City dialog).
        /// </summary>
        public sealed class MenuVariables : VariableGroup
        {
            // source: menu.cpp, privance.cpp, mt.cpp, movecity.cpp
            public ushort DisabledLines
            {
                // DisabledLines reads and replaces the whole word. DisabledLinesLow below writes
                // through the same handle one byte at a time.
                get => disabledLines.Value;
                set => disabledLines.Value = value;
            }
            /// <summary>
            /// Set-only byte view of the disabledLines handle. It calls Write with place 0 instead
            /// of assigning Value, passing a single byte. Both properties share one field, so Words
            /// yields that handle once.
            /// </summary>
            public byte DisabledLinesLow
            {
                set => disabledLines.Write(place: 0, value);  // menu.cpp sets `DisabledLines.low = FALSE`.
            }
            public ushort DefaultLine
            {
                get => defaultLine.Value;
                set => defaultLine.Value = value;
            }
            public ushort HelpTopic
            {
                get => helpTopic.Value;
                set => helpTopic.Value = value;
            }
            public ushort MainMenuChoice
            {
                get => mainMenuChoice.Value;
                set => mainMenuChoice.Value = value;
            }
            /// <summary>
            /// Result, LineHeight, RightEdge and the layout words below are plain pass-throughs.
            /// They keep no link to each other, so a caller that changes LineCount must update
            /// Width or RightEdge itself if needed.
            /// </summary>
            public ushort Result
            {
                get => result.Value;
                set => result.Value = value;
            }
            public ushort LineHeight
            {
                get => lineHeight.Value;
                set => lineHeight.Value = value;
            }
            public ushort RightEdge
            {
                get => rightEdge.Value;
                set => rightEdge.Value = value;
            }
            public ushort LineCount
            {
                get => lineCount.Value;
                set => lineCount.Value = value;
            }
            public ushort Width
            {
                get => width.Value;
                set => width.Value = value;
            }
            public ushort FirstChoice
            {
                get => firstChoice.Value;
                set => firstChoice.Value = value;
            }
            public ushort ChoiceCount
            {
                get => choiceCount.Value;
                set => choiceCount.Value = value;
            }
            public ushort Measuring
            {
                get => measuring.Value;
                set => measuring.Value = value;
            }
            public ushort FlashHue
            {
                get => flashHue.Value;
                set => flashHue.Value = value;
            }
            public ushort Options
            {
                get => options.Value;
                set => options.Value = value;
            }
            public ushort AnyKey
            {
                get => anyKey.Value;
                set => anyKey.Value = value;
            }
            public ushort Footer
            {
                get => footer.Value;
                set => footer.Value = value;
            }
            public ushort MouseUsed
            {
                get => mouseUsed.Value;
                set => mouseUsed.Value = value;
            }
            /// <summary>
            /// Read-only: MoreBox can be read here but not set, and LineOffsets on the next line is
            /// set-only.
            /// </summary>
            public ushort MoreBox => moreBox.Value;
            public ushort LineOffsets { set => lineOffsets.Value = value; }

            // ─── Dynamic handles (ONLY holder of these bare addresses) ───
            private readonly GlobalWord disabledLines = new(0xB276);             // menu.cpp (Disabled_Lines)
            private readonly GlobalWord defaultLine = new(0x2F9A);             // menu.cpp (Default_Line)
            private readonly GlobalWord helpTopic = new(0x2F9C);             // menu.cpp (Help_Topic)
            private readonly GlobalWord mainMenuChoice = new(0x6B32);             // menu.cpp
            private readonly GlobalWord result = new(0x654A);             // menu.cpp (MENU_RESULT_TEMP)
            private readonly GlobalWord lineHeight = new(0x2FA4);             // menu.cpp (MENU_LINE_HEIGHT)
            private readonly GlobalWord rightEdge = new(0xDE0E);             // menu.cpp (MENU_RIGHT)
            private readonly GlobalWord lineCount = new(0x658E);             // menu.cpp (MENU_LINES)
            private readonly GlobalWord width = new(0xD4C8);             // menu.cpp (MENU_WIDTH)
            private readonly GlobalWord firstChoice = new(0xB1EC);             // menu.cpp (MENU_FIRST_CHOICE)
            private readonly GlobalWord choiceCount = new(0xD208);             // menu.cpp (MENU_CHOICES)
            private readonly GlobalWord measuring = new(0xD2E2);             // menu.cpp (MENU_MEASURE)
            private readonly GlobalWord flashHue = new(0x654C);             // menu.cpp (FLASH_HUE)
            private readonly GlobalWord options = new(0xD7F2);             // menu.cpp (MENU_NEW_OPTIONS)
            private readonly GlobalWord anyKey = new(0xD206);             // menu.cpp (MENU_RET_ANYKEY)
            private readonly GlobalWord footer = new(0x2FA0);             // menu.cpp (MENU_FOOTER)
            private readonly GlobalWord mouseUsed = new(0x2FA2);             // menu.cpp (MOUSE_USED)
            private readonly GlobalWord moreBox = new(0x8066);             // mt.cpp (MORE_BOX)
            private readonly GlobalWord lineOffsets = new(0x654E);             // mt.cpp (MT_LINE_OFFSETS)
        }
        /// <summary>
        /// Mouse cursor control (mouse.cpp: `Present = 6716`, `ShowLevel = 57066`, `Picture = 54492`).
        /// </summary>
        public sealed class MouseVariables : VariableGroup
        {
            /// <summary>
            /// Present, ShowLevel and Picture match the decimals in the class summary: 0x1A3C is
            /// 6716, 0xDEEA is 57066 and 0xD4DC is 54492.
            /// </summary>
            public ushort Present
            {
                get => present.Value;
                set => present.Value = value;
            }
            public ushort ShowLevel
            {
                get => showLevel.Value;
                set => showLevel.Value = value;
            }
            public ushort Picture
            {
                get => picture.Value;
                set => picture.Value = value;
            }
            /// <summary>
            /// SavedShowLevel is a separate word from ShowLevel, and nothing in this group copies
            /// one into the other. Saving and restoring the level is left to the caller.
            /// </summary>
            public ushort SavedShowLevel
            {
                get => savedShowLevel.Value;
                set => savedShowLevel.Value = value;
            }
            /// <summary>
            /// Image, HotHorizontal and HotVertical read three adjacent handles, 0x5876, 0x5878 and
            /// 0x587A, each assigned on its own.
            /// </summary>
            public ushort Image
            {
                get => image.Value;
                set => image.Value = value;
            }
            public ushort HotHorizontal
            {
                get => hotHorizontal.Value;
                set => hotHorizontal.Value = value;
            }
            public ushort HotVertical
            {
                get => hotVertical.Value;
                set => hotVertical.Value = value;
            }
            /// <summary>
            /// Icon is a separate word from Picture and Image, so changing one of these mouse
            /// properties leaves the others as they were.
            /// </summary>
            public ushort Icon
            {
                get => icon.Value;
                set => icon.Value = value;
            }

            // ─── Dynamic handles (ONLY holder of these bare addresses) ───
            private readonly GlobalWord present = new(0x1A3C);
            private readonly GlobalWord showLevel = new(0xDEEA);
            private readonly GlobalWord picture = new(0xD4DC);
            private readonly GlobalWord savedShowLevel = new(0x652E);
            private readonly GlobalWord image = new(0x5876);
            private readonly GlobalWord hotHorizontal = new(0x5878);
            private readonly GlobalWord hotVertical = new(0x587A);
            private readonly GlobalWord icon = new(0x6E92);
        }
        /// <summary>
        /// World generation inputs: ug/cmuninit (EarthGame) and ug/immigratewmap (climate, land-mass, temperature, world-age).
        /// </summary>
        public sealed class NewWorldVariables : VariableGroup
        {
            // source: ug/cmuninit.cpp, ug/immigratewmap.cpp
            public ushort EarthGame
            {
                // EarthGame has its own source note and is not one of the four world settings
                // summarised below.
                get => earthGame.Value;
                set => earthGame.Value = value;
            }
            /// <summary>
            /// The four world-setting words, 0 to 2 each, written before a new world is built.
            /// </summary>
            public ushort Climate { get => climate.Value; set => climate.Value = value; }
            /// <summary>
            /// These three behave like Climate: reads and writes go straight to the handle, with no
            /// check of the 0 to 2 range.
            /// </summary>
            public ushort LandMass { get => landMass.Value; set => landMass.Value = value; }
            public ushort Temperature { get => temperature.Value; set => temperature.Value = value; }
            public ushort WorldAge { get => worldAge.Value; set => worldAge.Value = value; }

            // ─── Dynamic handles (ONLY holder of these bare addresses) ───
            private readonly GlobalWord earthGame = new(0xD76A);             // ug/cmuninit.cpp (earth_game flag)
            /// <summary>
            /// The four world-setting handles take the words 0x7EF6 to 0x7EFC in the order
            /// landMass, temperature, climate, worldAge, not in the order the properties are
            /// declared.
            /// </summary>
            private readonly GlobalWord climate = new(0x7EFA);             // ug/immigratewmap.cpp
            private readonly GlobalWord landMass = new(0x7EF6);             // ug/immigratewmap.cpp
            private readonly GlobalWord temperature = new(0x7EF8);             // ug/immigratewmap.cpp
            private readonly GlobalWord worldAge = new(0x7EFC);             // ug/immigratewmap.cpp
        }
        /// <summary>
        /// Palace screen state: part and wing widths, bushes, layout, style shift and the garden background.
        /// </summary>
        public sealed class PalaceVariables : VariableGroup
        {
            // ─── Public values ───
            public ushort PartWidth => partWidth.Value;
            /// <summary>
            /// FirstPicture is the only writable palace word. The widths, bushes, layout and shifts
            /// are read-only views that palace drawing code can read but not set through this
            /// group.
            /// </summary>
            public ushort FirstPicture
            {
                get => firstPicture.Value;
                set => firstPicture.Value = value;
            }
            public ushort LeftBushes => leftBushes.Value;
            public ushort RightBushes => rightBushes.Value;
            public ushort WingShift => wingShift.Value;
            public ushort Layout => layout.Value;
            public ushort LeftWingWidth => leftWingWidth.Value;
            public ushort RightWingWidth => rightWingWidth.Value;
            public ushort StyleShift => styleShift.Value;
            public ushort GardenBackground => gardenBackground.Value;

            // ─── Dynamic handles (ONLY holder of these bare addresses) ───
            private readonly GlobalWord partWidth = new(0x4B2E);
            private readonly GlobalWord firstPicture = new(0x6828);
            private readonly GlobalWord leftBushes = new(0xD930);
            private readonly GlobalWord rightBushes = new(0xD934);
            private readonly GlobalWord wingShift = new(0x4B32);
            private readonly GlobalWord layout = new(0xB22A);
            private readonly GlobalWord leftWingWidth = new(0x4B2C);
            private readonly GlobalWord rightWingWidth = new(0x4B34);
            private readonly GlobalWord styleShift = new(0xD922);
            private readonly GlobalWord gardenBackground = new(0xD932);
        }
        /// <summary>
        /// Replay slider globals: replay (game-end/main-menu handoff), rplymenu (mode/speed), and rp_frame (slider pictures).
        /// </summary>
        public sealed class ReplayVariables : VariableGroup
        {
            // source: replay.cpp, rplymenu.cpp, rp_frame.cpp
            public ushort Mode
            {
                // All five replay properties are read-write pass-throughs with no range check.
                get => mode.Value;
                set => mode.Value = value;
            }
            public ushort Actor
            {
                get => actor.Value;
                set => actor.Value = value;
            }
            public ushort CityDistance
            {
                get => cityDistance.Value;
                set => cityDistance.Value = value;
            }
            public ushort File
            {
                get => @file.Value;
                set => @file.Value = value;
            }
            public ushort AtGameEnd
            {
                get => atGameEnd.Value;
                set => atGameEnd.Value = value;
            }

            // ─── Dynamic handles (ONLY holder of these bare addresses) ───
            private readonly GlobalWord mode = new(0x680A);             // rplymenu.cpp, rp_frame.cpp
            private readonly GlobalWord actor = new(0x6810);             // rp_frame.cpp
            private readonly GlobalWord cityDistance = new(0x6812);             // rp_frame.cpp
            private readonly GlobalWord @file = new(0x680C);             // rplymenu.cpp, rp_frame.cpp
            private readonly GlobalWord atGameEnd = new(0x680E);             // replay.cpp, rplymenu.cpp, rp_frame.cpp
        }
        /// <summary>
        /// Hall-of-fame scoring globals: score (current-year score icon), scorerou (final-score crowd period), scortab (ledger icon position and fallen-leader total).
        /// </summary>
        public sealed class ScoringVariables : VariableGroup
        {
            // source: score.cpp, scorerou.cpp, scortab.cpp
            public ushort IconHorizontal
            {
                // IconHorizontal and IconVertical are separate words at 0xB25C and 0xB2BC, so
                // placing the score icon takes two assignments.
                get => iconHorizontal.Value;
                set => iconHorizontal.Value = value;
            }
            public ushort IconVertical
            {
                get => iconVertical.Value;
                set => iconVertical.Value = value;
            }
            /// <summary>
            /// HallOfFameScore, WonderScore and CitizenScore are independent words, and none is
            /// summed from the others here. A caller that wants a total must add them itself.
            /// </summary>
            public ushort HallOfFameScore
            {
                get => hallOfFameScore.Value;
                set => hallOfFameScore.Value = value;
            }
            public ushort WonderScore
            {
                get => wonderScore.Value;
                set => wonderScore.Value = value;
            }
            public ushort CitizenScore
            {
                get => citizenScore.Value;
                set => citizenScore.Value = value;
            }
            /// <summary>
            /// Reinterprets the raw ushort as a signed short. A stored 0xFFFE reads as -2 and
            /// 0x0003 reads as 3, and any value from 0x8000 up comes out negative. In the default
            /// unchecked context the cast wraps rather than throws.
            /// </summary>
            public short VerticalShift => (short)verticalShift.Value;
            /// <summary>
            /// Read-only: SchismShare is returned as an unsigned value with no cast.
            /// </summary>
            public ushort SchismShare => schismShare.Value;
            public ushort FallenLeadersCount
            {
                get => fallenLeadersCount.Value;
                set => fallenLeadersCount.Value = value;
            }

            // ─── Dynamic handles (ONLY holder of these bare addresses) ───
            private readonly GlobalWord iconHorizontal = new(0xB25C);             // source: score.cpp
            private readonly GlobalWord iconVertical = new(0xB2BC);              // source: score.cpp
            private readonly GlobalWord hallOfFameScore = new(0xB77E);            // source: score.cpp
            /// <summary>
            /// wonderScore and citizenScore use the adjacent words 0xD764 and 0xD766.
            /// </summary>
            private readonly GlobalWord wonderScore = new(0xD764);               // source: scorerou.cpp
            private readonly GlobalWord citizenScore = new(0xD766);              // source: scorerou.cpp
            private readonly GlobalWord verticalShift = new(0x5116);             // source: scorerou.cpp
            private readonly GlobalWord schismShare = new(0xDC6A);               // source: scorerou.cpp
            private readonly GlobalWord fallenLeadersCount = new(0xB1D4);        // source: scortab.cpp
        }
        /// <summary>
        /// The screen library's scratch globals (SCREEN_LIBRARY): the main screen's picture box, the back-screen box used by the write routines, and the saved dialog style.
        /// </summary>
        public sealed class ScreenVariables : VariableGroup
        {
            // ─── Public values ───
            public ushort Box => box.Value;

            // The back-screen buffer record (TOP_PICTURE + 6) when
            // the BACK_SCREEN picture buffer is in use.
            public ushort BackScreenBox => backScreenBox.Value;
            /// <summary>
            /// PictureScreenBox, BackScreenBox and SpriteScreenBox read handles 0x19E8, 0x19D4 and
            /// 0x19FC, twenty apart in the order back, picture, sprite. All three are read-only, as
            /// is Box.
            /// </summary>
            public ushort PictureScreenBox => pictureScreenBox.Value;
            /// <summary>
            /// DialogStyle's handle 0x2F9E sits among the menu handles at 0x2F9A to 0x2FA4, but it
            /// belongs to this group, and MenuVariables has no property for it.
            /// </summary>
            public ushort DialogStyle
            {
                get => dialogStyle.Value;
                set => dialogStyle.Value = value;
            }
            /// <summary>
            /// VideoGraphicsMode and LowMemoryVideoGraphics are separate words, and this group does
            /// nothing to keep them consistent.
            /// </summary>
            public ushort VideoGraphicsMode
            {
                get => videoGraphicsMode.Value;
                set => videoGraphicsMode.Value = value;
            }
            public ushort ReserveFailed
            {
                get => reserveFailed.Value;
                set => reserveFailed.Value = value;
            }
            public ushort RepaintRequest
            {
                get => repaintRequest.Value;
                set => repaintRequest.Value = value;
            }
            /// <summary>
            /// Set-only: EnhancedGraphicsMode can be written here but not read back.
            /// </summary>
            public ushort EnhancedGraphicsMode { set => enhancedGraphicsMode.Value = value; }

            // The sprite-buffer record (MAIN_SPRITE_BUFFER + 6) when that
            // alternate drawing buffer is in use.
            public ushort SpriteScreenBox => spriteScreenBox.Value;
            public ushort LowMemoryVideoGraphics
            {
                get => lowMemoryVideoGraphics.Value;
                set => lowMemoryVideoGraphics.Value = value;
            }
            public ushort RepaintingMainScreen
            {
                get => repaintingMainScreen.Value;
                set => repaintingMainScreen.Value = value;
            }
            public ushort BoxMotif
            {
                get => boxMotif.Value;
                set => boxMotif.Value = value;
            }
            /// <summary>
            /// HueCyclingOn and DialogNeedsRedraw are plain flags passed through as ushort, so any
            /// non-zero value is stored as given.
            /// </summary>
            public ushort HueCyclingOn
            {
                get => hueCyclingOn.Value;
                set => hueCyclingOn.Value = value;
            }
            public ushort DialogNeedsRedraw
            {
                get => dialogNeedsRedraw.Value;
                set => dialogNeedsRedraw.Value = value;
            }

            // ─── Dynamic handles (ONLY holder of these bare addresses) ───
            private readonly GlobalWord box = new(0xAA);
            private readonly GlobalWord backScreenBox = new(0x19D4);     // text.cpp
            private readonly GlobalWord pictureScreenBox = new(0x19E8);  // picture.cpp
            private readonly GlobalWord dialogStyle = new(0x2F9E);       // menu.cpp
            private readonly GlobalWord videoGraphicsMode = new(0xD762); // settings.cpp
            private readonly GlobalWord reserveFailed = new(0x6DFC);
            private readonly GlobalWord repaintRequest = new(0x1AE0);    // bugsetup.cpp
            private readonly GlobalWord enhancedGraphicsMode = new(0xB20E); // tiles.cpp
            private readonly GlobalWord spriteScreenBox = new(0x19FC);   // civ1p.cpp
            private readonly GlobalWord lowMemoryVideoGraphics = new(0x1A3E); // cmuninit.cpp
            private readonly GlobalWord repaintingMainScreen = new(0x1C28); // animate.cpp
            private readonly GlobalWord boxMotif = new(0x2F98);          // installmenu.cpp
            private readonly GlobalWord hueCyclingOn = new(0x2FEC);      // palacege.cpp
            private readonly GlobalWord dialogNeedsRedraw = new(0xDB38); // mapdiff.cpp
        }
        /// <summary>
        /// Search/goto globals: sentry (goto search), goto (init cost, path-place).
        /// </summary>
        public sealed class SearchVariables : VariableGroup
        {
            // source: sentry.cpp, goto.cpp
            public ushort FoundDistance
            {
                // Every search property is a read-write pass-through, with no range check on the
                // distance, cost or coordinates.
                get => foundDistance.Value;
                set => foundDistance.Value = value;
            }
            /// <summary>
            /// GoalHorizontal and GoalVertical are separate words. A goal is set with two
            /// assignments, and code reading between them sees the new horizontal with the old
            /// vertical.
            /// </summary>
            public ushort GoalHorizontal
            {
                get => goalHorizontal.Value;
                set => goalHorizontal.Value = value;
            }
            public ushort GoalVertical
            {
                get => goalVertical.Value;
                set => goalVertical.Value = value;
            }
            public ushort FoundPlayer
            {
                get => foundPlayer.Value;
                set => foundPlayer.Value = value;
            }
            public ushort GotoCost
            {
                get => gotoCost.Value;
                set => gotoCost.Value = value;
            }
            public ushort RoutePlaceHorizontal
            {
                get => routePlaceHorizontal.Value;
                set => routePlaceHorizontal.Value = value;
            }
            public ushort RoutePlaceVertical
            {
                get => routePlaceVertical.Value;
                set => routePlaceVertical.Value = value;
            }

            // ─── Dynamic handles (ONLY holder of these bare addresses) ───
            private readonly GlobalWord foundDistance = new(0x6C9A);             // sentry.cpp, goto.cpp
            /// <summary>
            /// goalHorizontal and goalVertical use adjacent words 0x6590 and 0x6592. gotoCost,
            /// routePlaceHorizontal and routePlaceVertical fill 0x6794 to 0x6798.
            /// </summary>
            private readonly GlobalWord goalHorizontal = new(0x6590);             // sentry.cpp
            private readonly GlobalWord goalVertical = new(0x6592);             // sentry.cpp
            private readonly GlobalWord foundPlayer = new(0xD7F0);             // sentry.cpp
            private readonly GlobalWord gotoCost = new(0x6794);             // goto.cpp
            private readonly GlobalWord routePlaceHorizontal = new(0x6796);             // goto.cpp
            private readonly GlobalWord routePlaceVertical = new(0x6798);             // goto.cpp
        }
        /// <summary>
        /// Spaceship launch globals: arwinsup (win and support advance) and shipbild (arrival, parts, and picture).
        /// </summary>
        public sealed class SpaceshipVariables : VariableGroup
        {
            // source: arwinsup.cpp, shipbild.cpp
            public ushort ArrivedSpaceship
            {
                // ArrivedSpaceship and StarFieldFrame are the only writable words in this group.
                // The part counts, completion counts and pictures are read-only.
                get => arrivedSpaceship.Value;
                set => arrivedSpaceship.Value = value;
            }
            /// <summary>
            /// Colonists, Propulsion, Fuel, Support and Energy read five handles between 0xDEA8 and
            /// 0xDEB2, each returned as its raw Value.
            /// </summary>
            public ushort Colonists => colonists.Value;
            public ushort Propulsion => propulsion.Value;
            public ushort Fuel => fuel.Value;
            public ushort Support => support.Value;
            public ushort Energy => energy.Value;
            /// <summary>
            /// ComponentsComplete and ModulesComplete are stored words, not counts computed from
            /// the parts above, so they can differ from those parts.
            /// </summary>
            public ushort ComponentsComplete => componentsComplete.Value;
            public ushort ModulesComplete => modulesComplete.Value;
            public ushort Picture => picture.Value;
            public ushort HabitatPicture => habitatPicture.Value;
            public ushort StarFieldFrame
            {
                get => starFieldFrame.Value;
                set => starFieldFrame.Value = value;
            }

            // ─── Dynamic handles (ONLY holder of these bare addresses) ───
            private readonly GlobalWord arrivedSpaceship = new(0x1CF6);             // source: arwinsup.cpp
            private readonly GlobalWord colonists = new(0xDEAE);                    // source: shipbild.cpp
            private readonly GlobalWord propulsion = new(0xDEA8);                   // source: shipbild.cpp
            private readonly GlobalWord fuel = new(0xDEAA);                         // source: shipbild.cpp
            private readonly GlobalWord support = new(0xDEB0);                      // source: shipbild.cpp
            private readonly GlobalWord energy = new(0xDEB2);                       // source: shipbild.cpp
            /// <summary>
            /// componentsComplete and modulesComplete sit at 0x687C and 0x687E, directly above
            /// starFieldFrame at 0x687A.
            /// </summary>
            private readonly GlobalWord componentsComplete = new(0x687C);           // source: shipbild.cpp
            private readonly GlobalWord modulesComplete = new(0x687E);              // source: shipbild.cpp
            private readonly GlobalWord picture = new(0x682A);                      // source: shipbild.cpp
            private readonly GlobalWord habitatPicture = new(0x6834);               // source: shipbild.cpp
            private readonly GlobalWord starFieldFrame = new(0x687A);               // source: animteamstart.cpp
        }
        /// <summary>
        /// Stack/route globals: stacks (kind, tally), domain (tally, leader), sticky (mode, limit, score), destport (leader), route(place).
        /// </summary>
        public sealed class StackVariables : VariableGroup
        {
            // source: stacks.cpp, domain.cpp, sticky.cpp, destport.cpp, route(place).cpp
            public ushort Kind
            {
                // Every stack property is a read-write pass-through with no range check.
                get => kind.Value;
                set => kind.Value = value;
            }
            public ushort Tally
            {
                get => tally.Value;
                set => tally.Value = value;
            }
            /// <summary>
            /// DomainTally and Tally are distinct words, so a tally written through one property is
            /// not visible through the other.
            /// </summary>
            public ushort DomainTally
            {
                get => domainTally.Value;
                set => domainTally.Value = value;
            }
            public ushort Leader
            {
                get => leader.Value;
                set => leader.Value = value;
            }
            public ushort DomainMode
            {
                get => domainMode.Value;
                set => domainMode.Value = value;
            }
            /// <summary>
            /// IndexLimit is a plain stored word. Nothing here checks Kind or Leader against it, so
            /// staying under the limit is up to the caller.
            /// </summary>
            public ushort IndexLimit
            {
                get => indexLimit.Value;
                set => indexLimit.Value = value;
            }
            public ushort LeaderScore
            {
                get => leaderScore.Value;
                set => leaderScore.Value = value;
            }

            // ─── Dynamic handles (ONLY holder of these bare addresses) ───
            private readonly GlobalWord kind = new(0x653A);             // stacks.cpp
            private readonly GlobalWord tally = new(0x653C);             // stacks.cpp
            private readonly GlobalWord domainTally = new(0x6532);             // domain.cpp
            private readonly GlobalWord leader = new(0x6530);             // domain.cpp, destport.cpp
            private readonly GlobalWord domainMode = new(0x6536);             // sticky.cpp
            private readonly GlobalWord indexLimit = new(0x6538);             // sticky.cpp
            private readonly GlobalWord leaderScore = new(0x6534);             // sticky.cpp
        }
        /// <summary>
        /// Story/cycle-time globals: purge (cycle record/count) and story (state tokens).
        /// </summary>
        public sealed class StoryVariables : VariableGroup
        {
            // source: purge.cpp, story.cpp
            public ushort State
            {
                // Every story property is a read-write pass-through with no range check.
                get => state.Value;
                set => state.Value = value;
            }
            public ushort LineTime
            {
                get => lineTime.Value;
                set => lineTime.Value = value;
            }
            /// <summary>
            /// CycleRecord and CycleCount are separate words at 0x3B66 and 0x3B68, just after state
            /// at 0x3B62 and IconVariables.birthPicture at 0x3B64.
            /// </summary>
            public ushort CycleRecord
            {
                get => cycleRecord.Value;
                set => cycleRecord.Value = value;
            }
            public ushort CycleCount
            {
                get => cycleCount.Value;
                set => cycleCount.Value = value;
            }
            public ushort File
            {
                get => @file.Value;
                set => @file.Value = value;
            }
            public ushort KeyAllowed
            {
                get => keyAllowed.Value;
                set => keyAllowed.Value = value;
            }
            public ushort LightenedPixels
            {
                get => lightenedPixels.Value;
                set => lightenedPixels.Value = value;
            }
            public ushort MusicTime
            {
                get => musicTime.Value;
                set => musicTime.Value = value;
            }
            public ushort LinesTold
            {
                get => linesTold.Value;
                set => linesTold.Value = value;
            }
            /// <summary>
            /// IntroReservedScreen is grouped with the story words, but its handle at 0x32D6 lies
            /// far from theirs and its note names a different source.
            /// </summary>
            public ushort IntroReservedScreen
            {
                get => introReservedScreen.Value;
                set => introReservedScreen.Value = value;
            }

            // ─── Dynamic handles (ONLY holder of these bare addresses) ───
            private readonly GlobalWord state = new(0x3B62);                // purge.cpp, story.cpp (STORY_STATE)
            /// <summary>
            /// keyAllowed, lightenedPixels, musicTime, linesTold, file and lineTime are consecutive
            /// from 0x67FC to 0x6806, just above KingVariables.screenKept at 0x67FA.
            /// </summary>
            private readonly GlobalWord lineTime = new(0x6806);              // story.cpp
            private readonly GlobalWord cycleRecord = new(0x3B66);           // purge.cpp (PURGE_RECORD)
            private readonly GlobalWord cycleCount = new(0x3B68);            // purge.cpp (PURGE_COUNT)
            private readonly GlobalWord @file = new(0x6804);                 // story.cpp
            private readonly GlobalWord keyAllowed = new(0x67FC);            // story.cpp
            private readonly GlobalWord lightenedPixels = new(0x67FE);       // story.cpp
            private readonly GlobalWord musicTime = new(0x6800);             // story.cpp
            private readonly GlobalWord linesTold = new(0x6802);             // story.cpp
            private readonly GlobalWord introReservedScreen = new(0x32D6);   // datafile.cpp
        }
        /// <summary>
        /// Turn-cycle globals: civ2 (turn orchestration), cityorde (orders), _fun_cpy (pollution), end_game (conquest), paltype (contents across advances), loseupkeep (losses), continent (core), barbarian (intro), anotwork (notwork limits), civilopedia, warpeace, privance (glitches), domestic (unrest), immigrat (arrival).
        /// </summary>
        public sealed class TurnVariables : VariableGroup
        {
            // source: civ2.cpp, cityorde.cpp, _fun_cpy.cpp, end_game.cpp, paltype.cpp, loseupkeep.cpp, continent.cpp, barbarian.cpp, anotwork.cpp, civilopedia, warpeace.cpp, privance.cpp, domestic.cpp, immigrat.cpp
            public ushort ContentAdvances
            {
                // Turn properties are read-write pass-throughs, except that UnitSupportCount is
                // set-only and the two saved government titles are read-only.
                get => contentAdvances.Value;
                set => contentAdvances.Value = value;
            }
            public ushort Player
            {
                get => player.Value;
                set => player.Value = value;
            }
            public ushort TechnologyLevel
            {
                get => technologyLevel.Value;
                set => technologyLevel.Value = value;
            }
            public ushort GameEndRequest
            {
                get => gameEndRequest.Value;
                set => gameEndRequest.Value = value;
            }
            public ushort ChosenOrder
            {
                get => chosenOrder.Value;
                set => chosenOrder.Value = value;
            }
            public ushort PollutionFactor
            {
                get => pollutionFactor.Value;
                set => pollutionFactor.Value = value;
            }
            public ushort ConquestEnd
            {
                get => conquestEnd.Value;
                set => conquestEnd.Value = value;
            }
            /// <summary>
            /// PopulationMark and CountLosses are separate words at 0x1C24 and 0x70D8, each set on
            /// its own by the caller.
            /// </summary>
            public ushort PopulationMark
            {
                get => populationMark.Value;
                set => populationMark.Value = value;
            }
            public ushort CountLosses
            {
                get => countLosses.Value;
                set => countLosses.Value = value;
            }
            public ushort HumanContinentAttackers
            {
                get => humanContinentAttackers.Value;
                set => humanContinentAttackers.Value = value;
            }
            public ushort UnitLimitTold
            {
                get => unitLimitTold.Value;
                set => unitLimitTold.Value = value;
            }
            public ushort CivilopediaNextPage
            {
                get => civilopediaNextPage.Value;
                set => civilopediaNextPage.Value = value;
            }
            public ushort PlayerAtWar
            {
                get => playerAtWar.Value;
                set => playerAtWar.Value = value;
            }
            public ushort NoConquestAnimation
            {
                get => noConquestAnimation.Value;
                set => noConquestAnimation.Value = value;
            }
            public ushort CivilopediaWithoutPictures
            {
                get => civilopediaWithoutPictures.Value;
                set => civilopediaWithoutPictures.Value = value;
            }
            /// <summary>
            /// AnarchyPressure and DemocracyPressure are independent words, and nothing in this
            /// group keeps them in step.
            /// </summary>
            public ushort AnarchyPressure
            {
                get => anarchyPressure.Value;
                set => anarchyPressure.Value = value;
            }
            public ushort DemocracyPressure
            {
                get => democracyPressure.Value;
                set => democracyPressure.Value = value;
            }
            public ushort QuietUnitSetup
            {
                get => quietUnitSetup.Value;
                set => quietUnitSetup.Value = value;
            }
            public ushort RiotShown
            {
                get => riotShown.Value;
                set => riotShown.Value = value;
            }
            public ushort LateGameNudge
            {
                get => lateGameNudge.Value;
                set => lateGameNudge.Value = value;
            }
            public ushort LiveRealmCount
            {
                get => liveRealmCount.Value;
                set => liveRealmCount.Value = value;
            }
            /// <summary>
            /// Set-only, on one line: the unit support count can be written here but not read back,
            /// though All still yields its handle.
            /// </summary>
            public ushort UnitSupportCount { set => unitSupportCount.Value = value; }
            /// <summary>
            /// The two saved government titles are read-only and use the adjacent words 0x33A8 and
            /// 0x33AA.
            /// </summary>
            public ushort SavedGovernmentTitleCommunism => savedGovernmentTitleCommunism.Value;
            public ushort SavedGovernmentTitleMonarchy => savedGovernmentTitleMonarchy.Value;

            // ─── Dynamic handles (ONLY holder of these bare addresses) ───
            private readonly GlobalWord contentAdvances = new(0xB882);                // paltype.cpp
            private readonly GlobalWord player = new(0x6B90);                         // cityorde.cpp, domestic.cpp
            private readonly GlobalWord technologyLevel = new(0xD2DE);                // paltype.cpp
            private readonly GlobalWord gameEndRequest = new(0xDC48);                 // cityorde.cpp
            private readonly GlobalWord chosenOrder = new(0xD4CA);                    // _fun_cpy.cpp
            private readonly GlobalWord pollutionFactor = new(0x6C98);                // _fun_cpy.cpp
            private readonly GlobalWord conquestEnd = new(0xB884);                    // end_game.cpp
            private readonly GlobalWord populationMark = new(0x1C24);                 // loseupkeep.cpp (POP_MARK)
            private readonly GlobalWord countLosses = new(0x70D8);                    // loseupkeep.cpp
            private readonly GlobalWord humanContinentAttackers = new(0x2A6E);        // continent.cpp
            private readonly GlobalWord unitLimitTold = new(0xD760);                  // anotwork.cpp
            private readonly GlobalWord civilopediaNextPage = new(0x6808);            // civilopedia
            private readonly GlobalWord playerAtWar = new(0x6ED4);                    // warpeace.cpp
            private readonly GlobalWord noConquestAnimation = new(0x28BC);            // privance.cpp
            private readonly GlobalWord civilopediaWithoutPictures = new(0x3C62);     // civilopedia
            private readonly GlobalWord anarchyPressure = new(0xE3C2);                // domestic.cpp
            private readonly GlobalWord democracyPressure = new(0xDB42);              // domestic.cpp
            private readonly GlobalWord quietUnitSetup = new(0x20F4);                 // immigrat.cpp
            private readonly GlobalWord riotShown = new(0x6B92);                      // revolt.cpp
            private readonly GlobalWord lateGameNudge = new(0x8078);                  // understand.cpp
            private readonly GlobalWord liveRealmCount = new(0xDE20);                 // scorerou.cpp
            private readonly GlobalWord unitSupportCount = new(0xDEB6);               // domestic.cpp
            private readonly GlobalWord savedGovernmentTitleCommunism = new(0x33A8);  // history.cpp
            private readonly GlobalWord savedGovernmentTitleMonarchy = new(0x33AA);   // history.cpp
        }
        /// <summary>
        /// A named group of global words. Conventional names are instance fields
        /// holding `GlobalWord` handles; `Words` enumerates them via reflection.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(
            System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicFields)]
        public abstract class VariableGroup
        {
            /// <summary>
            /// Scans the runtime type's non-public instance fields, keeps those whose declared type
            /// is exactly GlobalWord, and returns the object each one holds. Static fields,
            /// properties, public fields and fields typed as a subclass are skipped, so a new word
            /// must be a non-public instance GlobalWord field to be counted. Reflection promises no
            /// field order. The ! relies on every such field having an initializer, which each
            /// group provides. The DynamicallyAccessedMembers attribute keeps non-public fields
            /// from being trimmed away, because this scan needs them.
            /// </summary>
            internal IEnumerable<GlobalWord> Words => GetType()
                .GetFields(System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance)
                .Where(member => member.FieldType == typeof(GlobalWord))
                .Select(member => (GlobalWord)member.GetValue(this)!);
        }
        /// <summary>
        /// Map/tile display globals: tlccmn1 (map placement), picture (Move City arrows, found holds its own copy), wwhatisu (status-box tile highlight), screen (dotted tile).
        /// </summary>
        public sealed class WritingVariables : VariableGroup
        {
            // source: tlccmn1.cpp, picture.cpp, wwhatisu.cpp, screen.cpp
            public ushort Cursor
            {
                // Cursor, CursorColumn and CursorWidth are read-write pass-throughs.
                // DoubleWidthText is read-only.
                get => cursor.Value;
                set => cursor.Value = value;
            }
            public ushort CursorColumn
            {
                get => cursorColumn.Value;
                set => cursorColumn.Value = value;
            }
            public ushort CursorWidth
            {
                get => cursorWidth.Value;
                set => cursorWidth.Value = value;
            }
            /// <summary>
            /// Read-only: DoubleWidthText can be read here but not assigned.
            /// </summary>
            public ushort DoubleWidthText => doubleWidthText.Value;

            // ─── Dynamic handles (ONLY holder of these bare addresses) ───
            private readonly GlobalWord cursor = new(0x68CC);              // tlccmn1.cpp, wwhatisu.cpp (WWU_MAP_CURSOR)
            /// <summary>
            /// These five code-text handles have no property. They are reached only through Words
            /// and All, which pick up every private GlobalWord field, so this group yields nine
            /// handles while exposing four properties.
            /// </summary>
            private readonly GlobalWord firstCodeText = new(0x30B8);       // wwhatisu.cpp
            private readonly GlobalWord secondCodeText = new(0x30BA);      // wwhatisu.cpp
            private readonly GlobalWord thirdCodeText = new(0x30BC);       // wwhatisu.cpp
            private readonly GlobalWord fourthCodeText = new(0x30BE);      // wwhatisu.cpp
            private readonly GlobalWord fifthCodeText = new(0x30C0);       // wwhatisu.cpp
            /// <summary>
            /// cursor, cursorWidth and cursorColumn take the adjacent words 0x68CC, 0x68CE and
            /// 0x68D0, declared here out of address order.
            /// </summary>
            private readonly GlobalWord cursorColumn = new(0x68D0);        // tlccmn1.cpp (CURSOR_COLUMN)
            private readonly GlobalWord cursorWidth = new(0x68CE);       // tlccmn1.cpp (CURSOR_WIDTH)
            private readonly GlobalWord doubleWidthText = new(0x6B8C);   // tlccmn1.cpp, screen.cpp (DOUBLE_WIDTH_TEXT)
        }
    }
}
