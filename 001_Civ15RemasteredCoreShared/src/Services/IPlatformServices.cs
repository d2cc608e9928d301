namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Platform services: timing, sound, video, and input.
      /// </summary>
      public interface IPlatformServices
      {
            /// <summary>
            /// Launch the timer.
            /// </summary>
            void LaunchTimer();

            /// <summary>
            /// Halt the timer.
            /// </summary>
            void HaltTimer();

            /// <summary>
            /// Count a clock interrupt.
            /// </summary>
            void ClockInterrupt();

            /// <summary>
            /// Restore the timer.
            /// </summary>
            ushort RestoreTimer();

            /// <summary>
            /// Assign a cycle span for a hue cycle.
            /// </summary>
            void AssignHueCycleSpan(ushort cycleNumber, ushort delay, ushort firstHue, ushort lastHue);

            /// <summary>
            /// Activate a hue cycle.
            /// </summary>
            void ActivateHueCycle(ushort cycleNumber);

            /// <summary>
            /// Deactivate a hue cycle.
            /// </summary>
            void DeactivateHueCycle(ushort cycleNumber);

            /// <summary>
            /// Load a color palette from a buffer.
            /// </summary>
            void LoadColorsFromBuffer(ushort steps, ushort swatchAddress);

            /// <summary>
            /// Fill a color palette.
            /// </summary>
            void FillColors(ushort steps, byte red, byte green, byte blue);

            /// <summary>
            /// Test for the presence of a document.
            /// </summary>
            ushort PathPresent(ushort documentLabelAddress);

            /// <summary>
            /// Show a display on the screen.
            /// </summary>
            void ShowScreen(ushort displayIndex);

            /// <summary>
            /// Draw a picture to the alternate screen.
            /// </summary>
            void DrawPictureToScreenAlternate(ushort boxAddress, int horizontalLocation, int verticalLocation, ushort pictureAddress);

            /// <summary>
            /// Draw a picture to the primary screen.
            /// </summary>
            void DrawPictureToScreen(ushort boxAddress, int horizontalLocation, int verticalLocation, ushort pictureAddress);

            /// <summary>
            /// Load the sound driver.
            /// </summary>
            void PrepareSoundDriver();

            /// <summary>
            /// Play a sound.
            /// </summary>
            void PerformSound(ushort audio, ushort argument);

            /// <summary>
            /// Play the city founded sound.
            /// </summary>
            void PerformCityFoundedSound();

            /// <summary>
            /// Halt sound playback.
            /// </summary>
            ushort HaltSound();

            /// <summary>
            /// Tell how far into a song the sound driver has played.
            /// </summary>
            ushort ReadSongPosition();

            /// <summary>
            /// Fill a box with a motif.
            /// </summary>
            void FloodBox(ushort boxAddress, int horizontalLocation, int verticalLocation, int breadth, int altitude, ushort style);

            /// <summary>
            /// Set a dot to a style.
            /// </summary>
            void AssignDot(int horizontalLocation, int verticalLocation, ushort style);

            /// <summary>
            /// Set a dot to a style (with display index).
            /// </summary>
            void AssignDot(ushort displayIndex, int horizontalLocation, int verticalLocation, ushort style);

            /// <summary>
            /// Load and prepare software cursor.
            /// </summary>
            ushort PrepareMouse();

            /// <summary>
            /// Deactivate the mouse.
            /// </summary>
            void DeactivateMouse();

            /// <summary>
            /// Assign the visual image to the cursor.
            /// </summary>
            void AssignMouseCursorImage(ushort hotHorizontal, ushort hotVertical, ushort picture);

            /// <summary>
            /// Assign a position to the software cursor.
            /// </summary>
            void AssignMousePosition(ushort horizontalLocation, ushort verticalLocation);

            /// <summary>
            /// Take a mouse click.
            /// </summary>
            ushort TakeMouseClick();

            /// <summary>
            /// Draws the cursor using its savebox.
            /// </summary>
            void DrawMouseCursor();

            /// <summary>
            /// Turns cursor draw off, essentially making the cursor disappear.
            /// </summary>
            void BlankMouseCursor();

            /// <summary>
            /// Polling point for pointer-event-driven tasks.
            /// </summary>
            void PointerEvent();
      }
