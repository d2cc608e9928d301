using Civ_1_5_Remastered.Core.Composition;
using Civ_1_5_Remastered.Machine.Processing;
using Civ_1_5_Remastered.Stubs.GameFolderStandIn;

namespace Civ15Remastered.Tests.CoreUI
{
    [Collection("Game folder")]
    public class GameLauncherTests
    {
        [Fact]
        public void CursorHidesNestAndNoDiskIsEverAskedFor()
        {
            // An engine on this thread, its machine prepared as Launch prepares it; the cursor is
            // drawn once it has a picture.
            StandInFolder.Write(CentralProcessor.ExpectedStandardFolder());
            var engine = new GameEngine(null);
            engine.PrepareMachine();
            var launcher = engine.Startup;
            var mouse = engine.Globals.Mouse;
            (int, int) Cursor() => (mouse.ShowLevel, engine.Pointer.PointerShown);
            engine.Services.AssignMouseCursorImage(0, 0, 1);
            launcher.ShowMouseCursor();
            Assert.Equal((0, 1), Cursor());

            // The first hide blanks the cursor, each one deepens; a show undoes one hide.
            launcher.HideMouseCursor();
            launcher.HideMouseCursor();
            Assert.Equal((2, 0), Cursor());
            launcher.ShowMouseCursor();
            Assert.Equal((1, 0), Cursor());
            // Fully shown whatever the depth, then hidden back to the depth it had.
            launcher.ShowMouseCursorFully();
            Assert.Equal((0, 1), Cursor());
            launcher.HideMouseCursorToSavedLevel();
            Assert.Equal((1, 0), Cursor());
            // Shows never take the depth below 0.
            launcher.ShowMouseCursor();
            launcher.ShowMouseCursor();
            Assert.Equal((0, 1), Cursor());
            launcher.HideMouseCursor();
            Assert.Equal((1, 0), Cursor());

            // Every file is in the one folder: the disk asked for is noted and reported there.
            Assert.Equal(1, launcher.AskForDisk(7, 1));
            Assert.Equal(7, engine.Globals.Files.DiskInUse);
        }
    }
}
