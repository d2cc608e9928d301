/*
 * Builds the game around an emulated real-mode processor that holds the data block taken from
 * CIV.EXE, alongside managed game services. The constructor creates the processor and its journals
 * first, then the memory views, the video and audio drivers and the service objects. Each service
 * receives this engine and reaches the others through the interface properties below. Launch calls
 * PrepareMachine, which loads and patches the data block, lays out segments and stack, marks
 * guarded regions and overlays managed arrays onto emulated memory, then hands control to
 * Startup.RunGame and finally Runtime.TerminateProgram. IMachineHost members forward processor
 * callbacks to the video driver and platform services.
 */
using Civ_1_5_Remastered.Acoustics.Output;
using Civ_1_5_Remastered.Core.Engine.Painting;
using Civ_1_5_Remastered.Core.Engine.Platform;
using Civ_1_5_Remastered.Core.Engine.Session;
using Civ_1_5_Remastered.Core.Game.Diplomacy;
using Civ_1_5_Remastered.Core.Game.Map;
using Civ_1_5_Remastered.Core.Game.Military;
using Civ_1_5_Remastered.Core.Game.Opponents;
using Civ_1_5_Remastered.Core.Game.Research;
using Civ_1_5_Remastered.Core.Game.Towns;
using Civ_1_5_Remastered.Core.Game.Turns;
using Civ_1_5_Remastered.Core.Game.Units;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Core.UI;
using Civ_1_5_Remastered.Core.UI.CityScreens;
using Civ_1_5_Remastered.Core.UI.Help;
using Civ_1_5_Remastered.Core.UI.Meetings;
using Civ_1_5_Remastered.Core.UI.Menus;
using Civ_1_5_Remastered.Core.UI.Opening;
using Civ_1_5_Remastered.Core.UI.Reports;
using Civ_1_5_Remastered.Core.UI.Starship;
using Civ_1_5_Remastered.Core.UI.Units;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.Imaging.Typefaces;
using Civ_1_5_Remastered.Imaging.Video;
using Civ_1_5_Remastered.Machine.Hosting;
using Civ_1_5_Remastered.Machine.Library;
using Civ_1_5_Remastered.Machine.Processing;
using Civ_1_5_Remastered.Foundation.Support;
using System.Drawing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Civ_1_5_Remastered.Core.Composition
{
    /// <summary>
    /// Acts both as the service container the game code talks to and as the host the
    /// CentralProcessor calls back into for input, clock and pointer events.
    /// </summary>
    public class GameEngine: IGameEngine,IMachineHost
    {
        #region "Services"

        /// <summary>
        /// Created first in the constructor because the journals, runtime library, colour cycles,
        /// timer, video driver and font loading all need it.
        /// </summary>
        readonly CentralProcessor processor;
        readonly GameLauncher sessionBoot;
        readonly PlatformServices machineDuties;
        readonly WorldEvents roundHappenings;
        readonly DialogPainter promptPainting;
        readonly TurnController participantRound;
        readonly GameHelpers sharedHelpers;
        readonly TextPainter wordsPainting;
        readonly PictureLoader visualHelpers;
        readonly TextBlockPainter wordsChunkPainter;
        readonly MapService chartControl;
        readonly UnitRoster troopControl;
        readonly RoutePlanner routing;
        readonly CityCapture commerceWithCapture;
        readonly ComputerPlayer computerParticipant;
        readonly ResearchOffice researchWithCounselors;
        readonly Cities townControl;
        readonly Battles troopWarfare;
        readonly ForeignAffairs regimeWithRelations;
        readonly MenuBar sessionLists;
        readonly IntroSequence primaryPrologue;
        readonly RulerAudience greetUsingMonarch;
        readonly WorldBuilder sessionSetupWithPrologue;
        readonly HelpPopups insideSessionGuide;
        readonly SaveGameStore sessionFetchWithStore;
        readonly FameRecords chamberForGlory;
        readonly NewGameSetup beginSessionChoices;
        readonly CityNamingScreen freshTownDisplay;
        readonly AdvisorScreens counselorBriefings;
        readonly Encyclopedia encyclopedia;
        readonly Gazette gazette;
        readonly CityPanorama townScene;
        readonly SpaceshipBay starshipDisplay;
        readonly DiplomatMissions envoyDeeds;
        readonly ReplayViewer sessionRerun;
        readonly RivalOverview realmDetails;
        readonly WorldStatistics globeChart;
        readonly SettlementAndScoring townSettlingWithTally;
        readonly PalaceBuilder castle;
        readonly UnitPicker forceChoice;
        readonly CivilWar realmSplit;
        readonly StartupConfiguration startupPreferences;

        readonly RuntimeLibrary runtimeLibrary;

        #endregion
        #region "Data"

        /// <summary>
        /// Each word in this set is overlaid at its own Address in the program's data segment at
        /// the end of PrepareMachine.
        /// </summary>
        readonly GameGlobals globals=new GameGlobals();
        readonly TextBuffer words;
        readonly CodeTexts codes;
        readonly NameTexts names;
        readonly GameTables tables;
        /// <summary>
        /// Holds one array per entry in ScreenBoxes.Addresses, and each is overlaid at the matching
        /// address.
        /// </summary>
        readonly ScreenBoxes boxes=new ScreenBoxes();
        readonly HueCycles hueCycles;
        readonly TimerState timer;
        /// <summary>
        /// Its Place, Shift and Cursor arrays are overlaid at three fixed data-segment offsets, so
        /// reads and writes by the emulated program land in them.
        /// </summary>
        readonly PointerState pointer=new PointerState();

        readonly VideoGraphicsDriver videoHandler;
        readonly AudioOutput audioHandler;

        /// <summary>
        /// Four separate log files, all probed by the processor once it exists: general calls,
        /// interrupts, the video driver and the intro.
        /// </summary>
        readonly CallJournal journal;
        readonly CallJournal signalJournal;
        readonly CallJournal videoHandlerJournal;
        readonly CallJournal prologueJournal;
        readonly GameState sessionCondition;

        readonly IGameHost host;
        /// <summary>
        /// Field initializers such as beginSection, globals, boxes and pointer have already run
        /// when this body starts.
        /// </summary>
        public GameEngine(IGameHost host)
        {
            this.host = host;
            journal = new CallJournal("Log.txt");
            signalJournal = new CallJournal("InterruptLog.txt");
            videoHandlerJournal = new CallJournal("VGADriverLog.txt");
            prologueJournal = new CallJournal("IntroLog.txt");

            // The journals are created before the processor, so their Probe can only be set once
            // it exists, right below.
            processor = new CentralProcessor(this, journal);
            journal.Probe = processor;
            signalJournal.Probe = processor;
            videoHandlerJournal.Probe = processor;
            prologueJournal.Probe = processor;
            sessionCondition = new GameState();
            runtimeLibrary = new RuntimeLibrary(processor, this);

            // These views receive the engine now but are only attached to emulated memory in
            // PrepareMachine.
            words = new TextBuffer(this);
            codes = new CodeTexts(this);
            names = new NameTexts(this);
            tables = new GameTables(this);
            hueCycles = new HueCycles(processor);
            timer = new TimerState(processor);

            // LoadFonts reads processor.StandardFolder, so this line must stay after the processor
            // is built.
            videoHandler = new VideoGraphicsDriver(processor, videoHandlerJournal, host, LoadFonts());
            // Passing a lambda makes the audio output read the folder at each use rather than once
            // here.
            audioHandler=new AudioOutput(()=>processor.StandardFolder);
            // Each service gets the engine while the fields assigned below it are still null, so a
            // service constructor reaching another service through the engine sees only those
            // created above it.
            sessionBoot = new GameLauncher(this);
            machineDuties = new PlatformServices(this);
            roundHappenings = new WorldEvents(this);
            promptPainting = new DialogPainter(this);
            participantRound = new TurnController(this);
            sharedHelpers = new GameHelpers(this); ;
            wordsPainting = new TextPainter(this);
            visualHelpers = new PictureLoader(this);
            wordsChunkPainter = new TextBlockPainter(this);
            chartControl = new MapService(this);
            troopControl = new UnitRoster(this);
            routing=new RoutePlanner(this);
            commerceWithCapture= new CityCapture(this);
            computerParticipant = new ComputerPlayer(this);
            researchWithCounselors = new ResearchOffice(this);
            townControl = new Cities(this);
            troopWarfare = new Battles(this);
            regimeWithRelations = new ForeignAffairs(this);
            sessionLists = new MenuBar(this);
            primaryPrologue = new IntroSequence(this);
            greetUsingMonarch = new RulerAudience(this);
            sessionSetupWithPrologue = new WorldBuilder(this);
            insideSessionGuide=new HelpPopups(this);
            sessionFetchWithStore = new SaveGameStore(this);
            chamberForGlory = new FameRecords(this);
            beginSessionChoices = new NewGameSetup(this);
            freshTownDisplay = new CityNamingScreen(this);
            counselorBriefings = new AdvisorScreens(this);
            encyclopedia = new Encyclopedia(this);
            gazette = new Gazette(this);
            townScene = new CityPanorama(this);
            starshipDisplay = new SpaceshipBay(this);
            envoyDeeds = new DiplomatMissions(this);
            sessionRerun=new ReplayViewer(this);
            realmDetails = new RivalOverview(this);
            globeChart=new WorldStatistics(this);
            townSettlingWithTally =new SettlementAndScoring(this);
            castle = new PalaceBuilder(this);
            forceChoice = new UnitPicker(this);
            realmSplit=new CivilWar(this);
            startupPreferences=new StartupConfiguration(this);
        }
        #endregion
        #region "Memory Images"

        /// <summary>
        /// Static and independent of any engine state; PrepareMachine passes the raw bytes of
        /// CIV.EXE and copies the result into emulated memory.
        /// </summary>
        public static byte[] ProgramContent(byte[] executable)
        {   // Start with the specified EXE (executable) program and unpack it to instate its data block.
            // Array.Copy below reads 0xB84E bytes from offset 0x254E0 of this result, so an
            // unpacked image shorter than 0x2FD2E bytes makes it throw.
            byte[] unpackedExecutable = PackedProgram.Unpack(executable,(ushort)0x1081);

            // Extract the program's working data block from the complete, unpacked executable.
            byte[] workData = new byte[0xB84E]; Array.Copy(unpackedExecutable,0x254E0,workData,0,0xB84E);

            // Patch data words in the working data block.
            EmitDataWord(workData, 0x588E, 0x1B5);
            // Five four-byte entries starting at 0x5A8E: each gets 0x260 in its low word and
            // 0x3045 in its high word, so i = 4 writes 0x5A9E and 0x5AA0.
            for (int i = 0; i < 5; i++)
            {
                EmitDataWord(workData, (ushort)(0x5A8E + i * 4), 0x260);
                EmitDataWord(workData, (ushort)(0x5A8E + i * 4 + 2), 0x3045);
            }
            // The same low-word/high-word pattern as the loop, applied once at 0x6310.
            EmitDataWord(workData, 0x6310, 0x664);
            EmitDataWord(workData, 0x6312, 0x3045);
            EmitDataWord(workData, 0x6324, 0x1000);

            // Only this 0xB84E-byte data block is returned, not the whole executable.
            return workData;
        }
        #endregion
        #region "Methods"

        /// <summary>
        /// The order is fixed: memory must be laid out before RunGame executes game code, and
        /// TerminateProgram runs only after RunGame returns.
        /// </summary>
        public void Launch()
        {   // Emit game program and prepare game runtime.
            PrepareMachine();

            // Run the game.
            Startup.RunGame();

            // Exit game session and terminate machine environment.
            Runtime.TerminateProgram((short)0);
        }
        /// <summary>
        /// The steps below depend on one another's segment values: DS is pushed, switched to 0x3B01
        /// for a few writes, restored, then set to 0x3B01 for good before the overlays are
        /// attached.
        /// </summary>
        public void PrepareMachine()
        {
            // Stack segment offset and initial stack pointer of the loaded program.
            const ushort stackSegmentOffset=0x398D;
            // 0x800 is the initial SP; it is raised by 0xE8C0 once SS moves to the data segment
            // further down.
            const ushort initialStackPointer=0x800;

            // Program segment prefix: INT 20h at its start, top of memory, empty command tail.
            processor.Storage.ReserveStorageChunk(0xff00, 256, CentralProcessorMemoryFlags.Read|
                                                               CentralProcessorMemoryFlags.Write);
            // Offset 0xff00 is the start of segment beginSection - 16 = 0x0FF0, the value DS
            // receives further down, so DS:0 points at this prefix.
            processor.Storage.EmitWord(0xff00, 0x20CD);
            // Shifting the byte address right by four turns the end of free storage into a
            // paragraph number, the unit segment values use.
            processor.Storage.EmitWord(0xff02,
                        (ushort)(processor.Storage.UnusedStorage.Finish>>4));
            processor.Storage.EmitByte(0xff81, 0x0D);

            // The zone is chosen by its position in StorageZones, so changing the order in which
            // zones are added changes which one gets stack and execute rights.
            processor.Storage.StorageZones[1].PermissionMarkers=CentralProcessorMemoryFlags.Read|
                                                               CentralProcessorMemoryFlags.Write|
                                                               CentralProcessorMemoryFlags.Stack|
                                                               CentralProcessorMemoryFlags.Execute;

            // Load the program CIV.EXE from the game folder.
            uint beginLinearAddress=CentralProcessor.AsLinearAddress(beginSection, 0);
            // With beginSection 0x1000 the reserved chunk spans linear 0x10000 to 0x4A0DF.
            const uint loadSize=0x3A0E0;
            string exeFilePath=Path.Combine(processor.StandardFolder,"CIV.EXE");
            // The throw after Quit guarantees nothing below runs without the executable, whether
            // or not a host is present to show the message.
            if (!File.Exists(exeFilePath))
            {   // The game file could not be loaded into program memory, the required files could not be located. 
                host?.ShowMessage($"The game program {exeFilePath} is missing.","Game file missing");
                processor.Quit(-1);
                throw new FileNotFoundException("Game program missing",exeFilePath);
            }

            // The data block is written at linear 0x35CF0 and ends at 0x4153D, inside the reserved
            // chunk.
            byte[] exeContent = ProgramContent(File.ReadAllBytes(exeFilePath));
            processor.Storage.ReserveStorageChunk(beginLinearAddress, loadSize, CentralProcessorMemoryFlags.Read|
                                                                                CentralProcessorMemoryFlags.Write);
            processor.Storage.EmitChunk(
                CentralProcessor.AsLinearAddress(0x35cf, 0),
                exeContent, 0, exeContent.Length);

            // Execute is granted to the whole zone first; the split below then carves out a part
            // without it.
            processor.Storage.StorageZones[2].PermissionMarkers |= CentralProcessorMemoryFlags.Execute;
            // Split off the section between these two addresses as a region of its own.
            uint cs1 = beginLinearAddress + CentralProcessor.AsLinearAddress(0x25CF, 0),
                 cs2 = beginLinearAddress + CentralProcessor.AsLinearAddress(0x2B01, 0xF0C0);
            // Worked out, cs1 = 0x10000 + 0x25CF0 = 0x35CF0, the start of the data block, and cs2
            // = 0x10000 + 0x3A0D0 = 0x4A0D0, so zone 2 now ends at 0x35CEF and a new
            // read/write-only region of 0x143E1 bytes covers the block.
            processor.Storage.StorageZones[2].Finish = cs1 - 1;
            processor.Storage.StorageZones.Add(new CentralProcessorMemoryRegion(
                cs1,
                cs2 - cs1 + 1,
                CentralProcessorMemoryFlags.Read| CentralProcessorMemoryFlags.Write
            ));

            // Prepare stacks and segments for program runtime.
            processor.SegmentStack.Word=(ushort)(stackSegmentOffset+beginSection);
            // SS becomes 0x398D + 0x1000 = 0x498D, and DS and ES become 0x0FF0, the segment of the
            // prefix block.
            processor.SegmentData.Word=(ushort)(beginSection-16);
            processor.SegmentExtra.Word=processor.SegmentData.Word;
            processor.RegisterStack.Word=initialStackPointer;
            // 15105 equals 0x3B01; linear 0x3B010 lies 0x5320 bytes into the data block, which is
            // why EmitDataWord adds 0x5320 to its data addresses.
            ushort beginExecutableSegment=(ushort)15105;

            // The prefix segment is saved here and popped after the path is written, because DS is
            // borrowed in between.
            processor.StackWord(processor.SegmentData.Word);
            // DS is pointed at the data segment only so that EmitGlobalByte and EmitText below
            // address it.
            processor.SegmentData.Word=(ushort)0x3B01;
            
            // Ensure that file will be found
            if (!String.IsNullOrEmpty(processor.StandardFolder) && 
                !Directory.Exists(processor.StandardFolder))
            {   // Display an appropriate error message and terminate program if the game folder is missing.
                // Checked only when a folder is set; an empty StandardFolder skips this message.
                host?.ShowMessage($"Civ 1.5 Remastered: the game files were not found at '{processor.StandardFolder}'.\n"+
                               "Civ 1.5 Remastered needs the game files (*.pic, *.pal and *.txt).\n"+
                               "Please adjust path to these resources.","Resource path error");
                processor.Quit(-1);
            }

            // Check each required resource file under its uppercase name, as file
            // systems may be case sensitive.
            foreach (var file in Civ_1_5_Remastered.Core.Engine.Session.GameFolderCheck.RequiredFiles)
            {
                var path=Path.Combine(processor.StandardFolder, file.ToUpper());
                // Re-checks the file after every Retry; Cancel quits and breaks to the next file,
                // and with no host the result counts as Cancel, so the loop cannot spin without a
                // dialog.
                while (!File.Exists(path))
                {
                    if ((host?.ShowRetryCancel($"Missing resource file {path}. Plsease ensure that the file exists at specified path.\nSome File systems are case sensitive, ensure that the file name is in uppercase.", "Error") ?? HostDialogResult.Cancel) == HostDialogResult.Cancel)
                    {
                        processor.Quit(-1);
                        break;
                    }
                }
            }

            string path2=Path.Combine(processor.StandardFolder,"CIV.EXE");
            processor.EmitGlobalByte((ushort)0x61EE,(byte)0x43);
            // Copies the full CIV.EXE path into the data segment at offset 0x6156.
            processor.EmitText(CentralProcessor.AsLinearAddress(processor.SegmentData.Word,0x6156),path2,path2.Length);
            // Restores the prefix segment saved above into DS and ES.
            processor.SegmentData.Word=processor.UnstackWord();
            processor.SegmentExtra.Word=processor.SegmentData.Word;
            ushort runtimeStaticSegment= (ushort)(processor.Storage.UnusedStorage.Finish>>4);
            // Interrupts are held off while SS and SP change, so no interrupt can push onto a
            // half-switched stack; SP becomes 0x800 + 0xE8C0 = 0xF0C0, and 0x3B01:0xF0C0 is linear
            // 0x4A0D0, the cs2 end of the region split off above.
            processor.DisableInterrupts();
            processor.SegmentStack.Word=beginExecutableSegment;
            processor.RegisterStack.Word=(ushort)(processor.RegisterStack.Word+0xE8C0);
            processor.EnableInterrupts();
            // Clearing bit 0 keeps SP word-aligned; 0xF0C0 is already even and stays unchanged.
            processor.RegisterStack.Word&=65534; 
            processor.EmitWord(beginExecutableSegment,0x5890,processor.RegisterStack.Word);
            processor.EmitWord(beginExecutableSegment,0x588C,processor.RegisterStack.Word);
            // Subtraction binds tighter than the shift, so this is ((top - 0x3B01) << 4) - 1, the
            // byte span from the data segment to the end of free storage; a top of 0x4B01 gives
            // 0xFFFF, and larger spans keep only the low 16 bits.
            processor.EmitWord(beginExecutableSegment,0x588A,(ushort)((runtimeStaticSegment-beginExecutableSegment<<4)-1));
            ushort ds=processor.SegmentExtra.Word;
            ushort preservedHighAssembly=(ushort)(runtimeStaticSegment-ds);
            // Resizes the chunk at the prefix segment to cover everything up to the top of free
            // storage, counted in paragraphs.
            processor.Storage.RescaleStorageChunk(ds, preservedHighAssembly);
            // DS still holds the prefix segment here, so that is what gets stored at 0x3B01:0x5901
            // before DS and ES both switch to 0x3B01.
            processor.EmitWord(beginExecutableSegment,0x5901,processor.SegmentData.Word);
            processor.SegmentExtra.Word=beginExecutableSegment;
            processor.SegmentData.Word=beginExecutableSegment;

            // Guard several code and data sections against access.
            ForbidAccess(0x3604, 0000, 0xD00);
            ForbidAccess(0x3772, 0x4B0, 0x90);
            ForbidAccess(0x3772, 0x540, 0x100);
            ForbidAccess(0x3772, 0x640, 0x100);
            ForbidAccess(0x3772, 0x740, 0xFA0);
            ForbidAccess(0x3772, 0x1F88, 0x4B0);
            ForbidAccess(0x3772, 0x253C, 0x1C0);
            ForbidAccess(0x3772, 0x26FC, 0x1000);
            ForbidAccess(0x3B01, 0x19BE, 2);
            ForbidAccess(0x3B01, 0x19C0, 2);
            ForbidAccess(0x3B01, 0x1C20, 2);
            ForbidAccess(0x3B01, 0x1C26, 2);
            ForbidAccess(0x3B01, 0x40DC, 2);
            ForbidAccess(0x3B01, 0x4CD4, 2);
            ForbidAccess(0x3B01, 0x4CD6, 2);
            ForbidAccess(0x3B01, 0x4CD8, 2);
            ForbidAccess(0x3B01, 0x6B66, 0x10);
            ForbidAccess(0x3B01, 0x6B76, 0x10);
            ForbidAccess(0x3B01, 0x6B86, 2);
            ForbidAccess(0x3B01, 0x6B8A, 2);
            ForbidAccess(0x3B01, 0x6B96, 0x10);
            ForbidAccess(0x3B01, 0x6C9C, 0x10);
            ForbidAccess(0x3B01, 0x6CAC, 0x100);
            ForbidAccess(0x3B01, 0x6DEC, 0x10);
            ForbidAccess(0x3B01, 0x6E80, 2);
            ForbidAccess(0x3B01, 0x6E82, 0x10);
            ForbidAccess(0x3B01, 0x6E94, 2);
            ForbidAccess(0x3B01, 0x6EA8, 0x2C);
            ForbidAccess(0x3B01, 0x70EC, 0xE00);
            ForbidAccess(0x3B01, 0x7F36, 2);
            ForbidAccess(0x3B01, 0x803C, 0x10);
            ForbidAccess(0x3B01, 0x804C, 2);
            ForbidAccess(0x3B01, 0x8068, 0x10);
            ForbidAccess(0x3B01, 0x807A, 0x100);
            ForbidAccess(0x3B01, 0x81D2, 2);
            ForbidAccess(0x3B01, 0xB1D6, 0x10);
            ForbidAccess(0x3B01, 0xB1EA, 2);
            ForbidAccess(0x3B01, 0xB1EE, 0x20);
            ForbidAccess(0x3B01, 0xB210, 0x10);
            ForbidAccess(0x3B01, 0xB220, 2);
            ForbidAccess(0x3B01, 0xB23A, 2);
            ForbidAccess(0x3B01, 0xB3BE, 0x1C0);
            ForbidAccess(0x3B01, 0xD2E4, 0x10);
            ForbidAccess(0x3B01, 0xD2F4, 2);
            ForbidAccess(0x3B01, 0xD2F8, 0x10);
            ForbidAccess(0x3B01, 0xD308, 0x1C0);
            ForbidAccess(0x3B01, 0xD7EE, 2);
            ForbidAccess(0x3B01, 0xD7F4, 0x10);
            ForbidAccess(0x3B01, 0xD76E, 0x80);
            ForbidAccess(0x3B01, 0xD808, 2);
            ForbidAccess(0x3B01, 0xDB36, 2);
            ForbidAccess(0x3B01, 0xDC6C, 0x80);
            ForbidAccess(0x3B01, 0xDCEC, 0x10);
            ForbidAccess(0x3B01, 0xDDFE, 0x10);
            ForbidAccess(0x3B01, 0xDE10, 0x10);
            ForbidAccess(0x3B01, 0xDE22, 0x80);
            ForbidAccess(0x3B01, 0xDEEC, 0x10);
            ForbidAccess(0x3B01, 0xDEFC, 0x10);
            ForbidAccess(0x3B01, 0xDF0E, 0x10);
            ForbidAccess(0x3B01, 0xDF1E, 2);
            ForbidAccess(0x3B01, 0xE16A, 0x10);
            ForbidAccess(0x3B01, 0xE3C4, 2);
            ForbidAccess(0x3B01, 0xE3C8, 0x50);
            ForbidAccess(0x3B01, 0xE418, 0x80);
            ForbidAccess(0x3B01, 0xE498, 0x80);
            ForbidAccess(0x3B01, 0xE698, 0x10);
            ForbidAccess(0x3B01, 0xE898, 0x10);
            ForbidAccess(0x3B01, 0xE8A8, 0x10);

            // Written with DS = 0x3B01, so these offsets are in the data segment.
            processor.EmitGlobalWord((ushort)22787,(ushort)1558);
            processor.EmitGlobalWord((ushort)22818,(ushort)0);
            processor.EmitGlobalWord((ushort)22816,(ushort)0);
            processor.EmitGlobalWord((ushort)22814,(ushort)0);
            processor.RegisterFrame.Word=(ushort)(0);

            // Map global data
            words.Attach();codes.Attach();names.Attach();

            // Buffer of 12 KB.
            processor.Storage.AttachOverlay(CentralProcessor.AsLinearAddress(processor.SegmentData.Word,0x81D4), new byte[3*4096]);
            // Game tables.
            processor.Storage.AttachOverlay(CentralProcessor.AsLinearAddress(processor.SegmentData.Word, 642), tables.Content);
            // Apply the remastered unit table.
            RemasterUnitTable.Apply(tables);
            // Screen boxes.
            for (int i = 0; i < ScreenBoxes.Addresses.Length; i++)
                processor.Storage.AttachOverlay(
                    CentralProcessor.AsLinearAddress(processor.SegmentData.Word, ScreenBoxes.Addresses[i]), boxes.Content[i]);
            // Colour cycles.
            processor.Storage.AttachOverlay(CentralProcessor.AsLinearAddress(0x35CF, 0), hueCycles.Content);
            // Timer state.
            processor.Storage.AttachOverlay(CentralProcessor.AsLinearAddress(
                processor.SegmentData.Word, 0x40), timer.Content);
            // Pointer state.
            processor.Storage.AttachOverlay(CentralProcessor.AsLinearAddress(
                processor.SegmentData.Word, 0x586E), pointer.Place);
            // The pointer's three arrays sit at separate offsets, so each is overlaid on its own.
            processor.Storage.AttachOverlay(CentralProcessor.AsLinearAddress(
                processor.SegmentData.Word, 0x587C), pointer.Shift);
            processor.Storage.AttachOverlay(CentralProcessor.AsLinearAddress(
                processor.SegmentData.Word, 0x5402), pointer.Cursor);
            // Attach EXE global variables to game variable references.
            foreach (var word in globals.All)
                processor.Storage.AttachOverlay(CentralProcessor.AsLinearAddress(processor.SegmentData.Word, word.Address), word);
        }

        /// <summary>
        /// Write a little-endian word into the working data block at the given data address.
        /// </summary>
        static void EmitDataWord(byte[] content, ushort dataAddress, ushort word)
        {
            // For example, data address 0x588E lands at index 0xABAE; the low byte is stored
            // first, then the high byte.
            int at = 0x5320 + dataAddress;
            content[at] = (byte)word;
            content[at + 1] = (byte)(word >> 8);
        }

        /// <summary>
        /// Load the game fonts from the FONTS.CV file in the game folder; none if the file is absent.
        /// </summary>
        Dictionary<int, CivilizationFont> LoadFonts()
        {
            // With no FONTS.CV the video driver receives an empty dictionary instead of failing
            // here.
            string path = Path.Combine(processor.StandardFolder, "FONTS.CV");
            return File.Exists(path) ? CivilizationFonts.Read(File.ReadAllBytes(path))
                                     : new Dictionary<int, CivilizationFont>();
        }

        private void ForbidAccess(ushort section, ushort displacement, uint extent)
        {
            // Only the Check flag is set, with no Read or Write, and section and displacement are
            // passed separately to the region constructor.
            processor.Storage.StorageZones.Add(new CentralProcessorMemoryRegion(
                section,
                displacement,
                extent, CentralProcessorMemoryFlags.Check));
        }
        #endregion
        #region "Properties"

        #region "Global Registers"

        public MapViewport MapViewport { get; } = new MapViewport();

        /// <summary>
        /// Indices 0 to 7 are the eight adjacent squares (orthogonal first, then diagonal), 8 to 11
        /// the straight steps of two, 12 to 19 the eight one-by-two offsets, and index 20 is the
        /// centre; the (±2,±2) corners are absent, giving 21 squares.
        /// </summary>
        readonly Point[] townDeltas=new Point[]{new Point(0,-1), // N
                             new Point(1,0), // E
                             new Point(0,1), // S
                             new Point(-1,0), // W
                             new Point(1,-1), // NE
                             new Point(1,1), // SE
                             new Point(-1,1), // SW
                             new Point(-1,-1), // NW
                             new Point(0,-2), // N2
                             new Point(2,0), // E2
                             new Point(0,2), // S2
                             new Point(-2,0), // W2
                             new Point(-1,-2), // NNW
                             new Point(1,-2), // NNE
                             new Point(2,-1), // ENE
                             new Point(2,1), // ESE
                             new Point(1,2), // SSE
                             new Point(-1, 2), // SSW
                             new Point(-2,1), // WSW
                             new Point(-2,-1), // WNW
                             new Point(0,0) }; // X
        /// <summary>
        /// Returns the shared array itself, not a copy, so a change made through it is seen by
        /// every caller.
        /// </summary>
        public Point[] TownDeltas => townDeltas;

        /// <summary>
        /// 4096 is 0x1000, the segment where the executable chunk is reserved and the base for the
        /// prefix segment (0x0FF0) and stack segment (0x498D).
        /// </summary>
        readonly ushort beginSection=4096;


        #endregion
        #region "Gloabal Variables"

        public ushort CreditsStream { get; set; }
        public ushort MenuPointerState { get; set; }
        public ushort MenuPointerHorizontal {get;set;}
        public ushort MenuPointerVertical { get; set; }

        #endregion
        #endregion
        #region "Machine Interface"

        /// <summary>
        /// The explicit IMachineHost members are visible only through that interface and simply
        /// forward processor queries and events to VideoCard and Services.
        /// </summary>
        Point IMachineHost.PointerSite => VideoCard.DisplayPointerSite;

        ushort IMachineHost.PointerClicks => VideoCard.DisplayPointerClicks;

        Queue<int> IMachineHost.InputTokens => VideoCard.Tokens;

        object IMachineHost.InputLatch => VideoCard.VideoLatch;

        /// <summary>
        /// Returns the same journal as the public InterruptJournal property.
        /// </summary>
        CallJournal IMachineHost.InterruptJournal => InterruptJournal;

        void IMachineHost.OnPointerEvent()
            => Services.PointerEvent();

        void IMachineHost.OnClockInterrupt()
            => Services.ClockInterrupt();

        /// <summary>
        /// Drops the picture stored under the given section from the video driver and reports the
        /// result of that removal.
        /// </summary>
        bool IMachineHost.ReleasePicture(ushort section)
            => VideoCard.Pictures.Remove(section);

        #endregion
        #region "Host-Specific Access"

        public CentralProcessor Processor => processor;
        public GameState World => sessionCondition;

        public CallJournal Journal => journal;

        public CallJournal InterruptJournal => signalJournal;

        public CallJournal VideoJournal => videoHandlerJournal;

        public CallJournal PrologueJournal => prologueJournal;
        #endregion
        #region "Internal Interface"

        /// <summary>
        /// Launch calls RunGame through this property, so the launcher service is reached only
        /// after PrepareMachine.
        /// </summary>
        public IGameLauncher Startup => sessionBoot;

        public IPlatformServices Services => machineDuties;

        public IWorldEvents TurnHooks => roundHappenings;

        public IDialogPainter Dialogs => promptPainting;

        public ITurnController TurnLogic => participantRound;

        public IGameHelpers Helpers => sharedHelpers;

        public ITextPainter TextPainter => wordsPainting;

        public IPictureLoader ImageToolkit => visualHelpers;

        public ITextBlockPainter BlockText => wordsChunkPainter;

        public IMapService MapOperations => chartControl;

        public IUnitRoster UnitOperations => troopControl;

        public IRoutePlanner Routing => routing;

        public ICityCapture Conquest => commerceWithCapture;

        public IComputerPlayer Computer => computerParticipant;

        public IResearchOffice Advisors => researchWithCounselors;

        public ICities CityOperations => townControl;

        public IBattles Combat => troopWarfare;

        public IForeignAffairs Politics => regimeWithRelations;

        public IMenuBar MenuSystem => sessionLists;

        public IIntroSequence Prologue => primaryPrologue;

        public IRulerAudience Audience => greetUsingMonarch;

        public IWorldBuilder WorldSetup => sessionSetupWithPrologue;

        public IHelpPopups HelpSystem => insideSessionGuide;

        public ISaveGameStore SaveLoad => sessionFetchWithStore;

        public IFameRecords Legends => chamberForGlory;

        public INewGameSetup NewGameWizard => beginSessionChoices;

        public ICityNamingScreen CityNaming => freshTownDisplay;

        public IAdvisorScreens Briefings =>counselorBriefings;

        public IEncyclopedia Encyclopedia => encyclopedia;

        public IGazette Paper => gazette;

        public ICityPanorama CityScene => townScene;

        public ISpaceshipBay RocketScreen => starshipDisplay;

        public IDiplomatMissions Diplomats => envoyDeeds;

        public IReplayViewer Replayer => sessionRerun;

        public IRivalOverview RealmInformation => realmDetails;

        public IWorldStatistics Atlas => globeChart;

        public ISettlementAndScoring Founding => townSettlingWithTally;

        public IPalaceBuilder Throne => castle;

        public IUnitPicker ArmyPicker => forceChoice;

        public IStartupConfiguration StartupPreferences => startupPreferences;

        public ICivilWar Secession=>realmSplit;

        /// <summary>
        /// Launch uses this to call TerminateProgram with exit code 0 once the game has returned.
        /// </summary>
        public IRuntimeLibrary Runtime => runtimeLibrary;
        public TimerState Timer => timer;

        #endregion
        #region "Static Access"

        #region "Storage"

        /// <summary>
        /// These storage objects are the same instances overlaid onto emulated memory, so game code
        /// and the emulated program share their contents.
        /// </summary>
        public PointerState Pointer => pointer;

        public HueCycles HueCycles => hueCycles;

        public GameTables Tables => tables;

        public GameGlobals Globals => globals;

        public TextBuffer Words => words;
        public CodeTexts Codes => codes;
        public NameTexts Names => names;
        #endregion
        #region "Input/Output"

        /// <summary>
        /// Also the source of pointer position, clicks, input tokens and the input latch reported
        /// through IMachineHost.
        /// </summary>
        public VideoGraphicsDriver VideoCard => videoHandler;

        public IAudioOutput Audio => audioHandler;


        #endregion
        #endregion
    }
}
