using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Foundation.DOS;
using Civ_1_5_Remastered.Imaging.Pictures;
using Civ_1_5_Remastered.Imaging.Typefaces;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace Civ_1_5_Remastered.Core.UI.Opening;

/**
 * <summary>
 * Shows the classic text-mode setup screen and stores the chosen graphics, sound
 * and pointer options in emulated memory, the audio driver preference and Mouse.Present.
 * </summary>
 */
public class StartupConfiguration(IGameEngine owner) : GameComponent(owner), IStartupConfiguration
{
	/**
	 * <summary>
	 * Swaps in the setup screen, asks the three questions and restores the previous display.
	 * </summary>
	 */
	public void InquireConfiguration()
	{
		VideoGraphicsBitmap defaultScreen = Owner.VideoCard.Displays[0];

		// Separate 640x400 screen for the setup dialog
		VideoGraphicsBitmap setupScreen = new(640, 400);
		// The palette and header are drawn before the swap, so the first frame shown is already
		// complete.
		AssignHardwareColors(setupScreen);
		RenderHeaderBox(setupScreen);

		lock (Owner.VideoCard.VideoLatch)
		{
			// The swap happens under VideoLatch, the lock AwaitChoice also holds while reading
			// input, and Edited makes the new screen get redrawn.
			Owner.VideoCard.Displays[0] = setupScreen;
			setupScreen.Edited = true;
		}

		// Graphics, Sound, and Interface Phases
		AskGraphicsStage(Owner, setupScreen);
		AskSoundStage(Owner, setupScreen);
		AskPointerStage(Owner, setupScreen);

		lock (Owner.VideoCard.VideoLatch)
		{
			// The saved screen is put back after all three stages, with Edited set so it is shown
			// again.
			Owner.VideoCard.Displays[0] = defaultScreen;
			defaultScreen.Edited = true;
		}
	}

	/**
	 * <summary>
	 * Stage 1: Graphics Options (Input: 1234).
	 * </summary>
	 */
	private static void AskGraphicsStage(IGameEngine owner, VideoGraphicsBitmap screen)
	{
		ClearOptionRows(screen);

		// Markers at both edges of the question row
		ClassicRomTypeface.RenderCharacter(screen.PictureStorage, screen.Pitch, 46, 0, 14, 14, null);
		ClassicRomTypeface.RenderCharacter(screen.PictureStorage, screen.Pitch, 46, 79, 14, 14, null);

		ClassicRomTypeface.RenderText(screen.PictureStorage, screen.Pitch, "Select graphics mode: ", 27, 14, 14, null); 
		// Selection menu options
		ClassicRomTypeface.RenderText(screen.PictureStorage, screen.Pitch, "1) VGA (256 color)", 27, 16, 14, null);
		ClassicRomTypeface.RenderText(screen.PictureStorage, screen.Pitch, "2) MCGA (256 color)", 27, 17, 14, null);
		ClassicRomTypeface.RenderText(screen.PictureStorage, screen.Pitch, "3) EGA (16 color)", 27, 18, 14, null);
		ClassicRomTypeface.RenderText(screen.PictureStorage, screen.Pitch, "4) Tandy 1000 (16 color)", 27, 19, 14, null);

		Dictionary<int, char> rowMap = new Dictionary<int, char>
		{
			{ 16, '1' },
			{ 17, '2' },
			{ 18, '3' },
			{ 19, '4' }
		};

		// Every rowMap value is also in the allowed keys, so a click can never return a character
		// that the stage's handling does not expect.
		char choice = AwaitChoice(owner, screen, 49, 14, "1234", rowMap);

		// Echo the chosen key
		ClassicRomTypeface.RenderCharacter(screen.PictureStorage, screen.Pitch, (byte)choice, 50, 14, 14, 0);
		screen.Edited = true;
		// The short pause leaves the echoed key visible before the next stage clears the option
		// rows.
		Thread.Sleep(120);

		// The game is always told 'M', whatever mode was picked
		owner.Processor.EmitGlobalByte(0x1A22, 0x4D); // 'M'
	}

	/**
	 * <summary>
	 * Stage 2: Sound Options (Input: 1234567).
	 * </summary>
	 */
	private static void AskSoundStage(IGameEngine owner, VideoGraphicsBitmap screen)
	{
		ClearOptionRows(screen);

		// Markers at both edges of the question row
		ClassicRomTypeface.RenderCharacter(screen.PictureStorage, screen.Pitch, 46, 0, 14, 14, null);
		ClassicRomTypeface.RenderCharacter(screen.PictureStorage, screen.Pitch, 46, 79, 14, 14, null);

		// "Select sound mode" lines
		ClassicRomTypeface.RenderText(screen.PictureStorage, screen.Pitch, "Select sound mode:    ", 27, 14, 14, null);
		ClassicRomTypeface.RenderText(screen.PictureStorage, screen.Pitch, "1) No sounds please", 27, 16, 14, null);    // '1'
		ClassicRomTypeface.RenderText(screen.PictureStorage, screen.Pitch, "2) IBM sounds", 27, 17, 14, null);           // '2'
		ClassicRomTypeface.RenderText(screen.PictureStorage, screen.Pitch, "3) Tandy sounds", 27, 18, 14, null);         // '3'
		ClassicRomTypeface.RenderText(screen.PictureStorage, screen.Pitch, "4) AdLib/Sound Blaster", 27, 19, 14, null);   // '4'
		// Starting at column 19 leaves room for the 8-character "best -> " prefix, so the option
		// number still lines up at column 27.
		ClassicRomTypeface.RenderText(screen.PictureStorage, screen.Pitch, "best -> 5) Roland MT-32 MIDI board", 19, 20, 14, null); // '5'
		ClassicRomTypeface.RenderText(screen.PictureStorage, screen.Pitch, "6) Custom sound driver", 27, 21, 14, null); // '6'
		ClassicRomTypeface.RenderText(screen.PictureStorage, screen.Pitch, "best -> 7) AdLib (Fast 486 / YM262 fix)", 19, 22, 14, null); // '7'

		Dictionary<int, char> rowMap = new Dictionary<int, char>
		{
			{ 16, '1' },
			{ 17, '2' },
			{ 18, '3' },
			{ 19, '4' },
			{ 20, '5' },
			{ 21, '6' },
			{ 22, '7' }
		};

		char choice = AwaitChoice(owner, screen, 49, 14, "1234567", rowMap);

		// Echo the chosen key
		ClassicRomTypeface.RenderCharacter(screen.PictureStorage, screen.Pitch, (byte)choice, 49, 14, 14, 0);
		screen.Edited = true;
		Thread.Sleep(120);

		// Set the audio driver preference and store the matching sound letter for the game
		switch (choice)
		{
			case '1': owner.Audio.DriverPreference = "none"; owner.Processor.EmitGlobalByte(0x1A30, 0x4E); break; // 'N'
			case '2': owner.Audio.DriverPreference = "ibm"; owner.Processor.EmitGlobalByte(0x1A30, 0x49); break; // 'I'
			case '3': owner.Audio.DriverPreference = "tandy"; owner.Processor.EmitGlobalByte(0x1A30, 0x54); break; // 'T'
			case '4': owner.Audio.DriverPreference = "adlib"; owner.Processor.EmitGlobalByte(0x1A30, 0x41); break; // 'A'
			case '5': owner.Audio.DriverPreference = "roland"; owner.Processor.EmitGlobalByte(0x1A30, 0x52); break; // 'R'
			case '6': owner.Audio.DriverPreference = "custom"; owner.Processor.EmitGlobalByte(0x1A30, 0x43); break; // 'C'
			// This stores the same 'A' letter as choice 4; only DriverPreference tells the two
			// choices apart.
			case '7': owner.Audio.DriverPreference = "asound2"; owner.Processor.EmitGlobalByte(0x1A30, 0x41); break; // 'A'
			// AwaitChoice only returns one of '1' to '7' here, so this branch is not reached from
			// this stage.
			default:  owner.Audio.DriverPreference = "adlib"; owner.Processor.EmitGlobalByte(0x1A30, 0x41); break;
		}
	}

	/**
	 * <summary>
	 * Stage 3: Input Mapping (Input: 12).
	 * </summary>
	 */
	private static void AskPointerStage(IGameEngine owner, VideoGraphicsBitmap screen)
	{
		ClearOptionRows(screen);

		// "Select interface mode" lines
		ClassicRomTypeface.RenderText(screen.PictureStorage, screen.Pitch, "1. Mouse and Keyboard  ", 27, 14, 14, null);
		ClassicRomTypeface.RenderText(screen.PictureStorage, screen.Pitch, "2. Keyboard only", 27, 15, 14, null);

		Dictionary<int, char> rowMap = new Dictionary<int, char> 
		{
			{ 14, '1' },
			{ 15, '2' }
		};

		char choice = AwaitChoice(owner, screen, 50, 14, "12", rowMap);

		// Echo the chosen key
		ClassicRomTypeface.RenderCharacter(screen.PictureStorage, screen.Pitch, (byte)choice, 49, 14, 14, 0);
		screen.Edited = true;
		Thread.Sleep(120);

		// Sets 1 for Mouse and Keyboard ('1'), or 0 for Keyboard Only ('2')
		owner.Globals.Mouse.Present = (ushort)(choice == '2' ? 0 : 1);
	}

	/**
	 * <summary>
	 * Waits for an allowed key or a left click on an option row while blinking a cursor at the given position.
	 * </summary>
	 */
	private static char AwaitChoice(IGameEngine owner, VideoGraphicsBitmap screen, int cursorColumn, int cursorRow, string allowedCharacters, Dictionary<int, char> rowToChoiceMap)
	{
		char resolvedChoice = '\0';
		bool cursorVisible = true;
		long cursorTimer = Environment.TickCount64;

		// Render interactive visual blinking caret
		ClassicRomTypeface.RenderCharacter(screen.PictureStorage, screen.Pitch, 95, cursorColumn, cursorRow, 14, 0);
		screen.Edited = true;

		while (resolvedChoice == '\0')
		{
			long tick = Environment.TickCount64;
			// The caret is redrawn only when it changes state, so the screen is marked edited at
			// most every 250 ms.
			if (tick - cursorTimer >= 250) // 250ms cursor blink interval
			{
				cursorVisible = !cursorVisible;
				cursorTimer = tick;
				byte caretByte = (byte)(cursorVisible ? 95 : 32);
				ClassicRomTypeface.RenderCharacter(screen.PictureStorage, screen.Pitch, caretByte, cursorColumn, cursorRow, 14, 0);
				screen.Edited = true;
			}

			// Keyboard Polling Hook
			lock (owner.VideoCard.VideoLatch)
			{
				while (owner.VideoCard.Tokens.Count > 0)
				{
					// Tokens are consumed under VideoLatch; after a match, the break leaves any
					// later tokens queued for the next reader.
					int currentToken = owner.VideoCard.Tokens.Dequeue();
					char typedChar = (char)currentToken;

					if (allowedCharacters.Contains(typedChar))
					{
						resolvedChoice = typedChar;
						break;
					}
					else if (currentToken == 13 || typedChar == '\r' || typedChar == ' ')
					{
						// <Enter> or <Space> picks the first option
						resolvedChoice = allowedCharacters[0];
						break;
					}
				}
			}

			// Pointer Poll Hook
			if (resolvedChoice == '\0' && (owner.VideoCard.DisplayPointerClicks & 1) != 0)
			{
				Point clickPos = owner.VideoCard.DisplayPointerSite;
				// The site is relative to the centred classic frame, so its origin is added back.
				// Text rows are 16 pixels high on the 400-pixel screen, so a click at Y = 275
				// lands on row 17, which is option '2' in the first two stages.
				int clickedRow = (clickPos.Y + owner.VideoCard.ClassicOrigin.Y) / 16;

				// Clicks outside the mapped option rows are ignored and the wait continues.
				if (rowToChoiceMap.TryGetValue(clickedRow, out char mappedChar))
				{
					resolvedChoice = mappedChar;
				}
			}

			// This pause keeps the poll loop from spinning at full speed between blink and input
			// checks.
			if (resolvedChoice == '\0') Thread.Sleep(20);
		}

		return resolvedChoice;
	}

	/**
	 * <summary>
	 * Clears the option area below the header box.
	 * </summary>
	 */
	private static void ClearOptionRows(VideoGraphicsBitmap screen)
	{
		// Clear text rows 11 to 24 below header boundary
		int startOffset = 11 * 16 * screen.Pitch;
		// This clears 14 rows of 16 pixel lines each; with a pitch of 640, it starts at byte
		// 112640 and clears 143360 bytes, ending exactly at byte 256000, the end of the 640x400
		// screen.
		int clearCount = (25 - 11) * 16 * screen.Pitch;
		Array.Clear(screen.PictureStorage, startOffset, clearCount);
		screen.Edited = true;
	}

	/**
	 * <summary>
	 * Draws the setup screen's framed title panel.
	 * </summary>
	 */
	private static void RenderHeaderBox(VideoGraphicsBitmap screen)
	{
		// Fill the header area backdrop with blue (Color 1)
		for (int row = 16; row < 176; row++)
		{
			// Pixel rows 16 to 175 and columns 8 to 631 are text rows 1 to 10 and columns 1 to 78,
			// the same cells the border characters occupy.
			int offset = row * screen.Pitch;
			for (int column = 8; column < 632; column++)
			{
				screen.PictureStorage[offset + column] = 1;
			}
		}

		// Draw double-line border from box drawing characters
		ClassicRomTypeface.RenderCharacter(screen.PictureStorage, screen.Pitch, 0xC9, 1, 1, 14, 1);
		for (int column = 2; column <= 77; column++) ClassicRomTypeface.RenderCharacter(screen.PictureStorage, screen.Pitch, 0xCD, column, 1, 14, 1);
		ClassicRomTypeface.RenderCharacter(screen.PictureStorage, screen.Pitch, 0xBB, 78, 1, 14, 1);

		for (int row = 2; row <= 9; row++)
		{
			ClassicRomTypeface.RenderCharacter(screen.PictureStorage, screen.Pitch, 0xBA, 1, row, 14, 1);
			ClassicRomTypeface.RenderCharacter(screen.PictureStorage, screen.Pitch, 0xBA, 78, row, 14, 1);
		}

		ClassicRomTypeface.RenderCharacter(screen.PictureStorage, screen.Pitch, 0xC8, 1, 10, 14, 1);
		for (int column = 2; column <= 77; column++) ClassicRomTypeface.RenderCharacter(screen.PictureStorage, screen.Pitch, 0xCD, column, 10, 14, 1);
		ClassicRomTypeface.RenderCharacter(screen.PictureStorage, screen.Pitch, 0xBC, 78, 10, 14, 1);

		// Title text rows
		ClassicRomTypeface.RenderCenteredText(screen.PictureStorage, screen.Pitch, "CIVILIZATION (TM) - Version 474.03", 3, 14, 1);
		ClassicRomTypeface.RenderCenteredText(screen.PictureStorage, screen.Pitch, "From those civilized guys at MPS Labs.", 5, 14, 1);
		ClassicRomTypeface.RenderCenteredText(screen.PictureStorage, screen.Pitch, "Program & Audio-visual Copyright (C) 1991 by MicroProse Software,Inc.,", 7, 14, 1);
		ClassicRomTypeface.RenderCenteredText(screen.PictureStorage, screen.Pitch, "All Rights Reserved.", 8, 14, 1);
	}

	/// <summary>
	/// Colour indices used elsewhere on this screen rely on this order: 1 is the header backdrop
	/// and 14 is the text colour.
	/// </summary>
	private static void AssignHardwareColors(VideoGraphicsBitmap screen)
	{
		// Standard 16-color EGA/VGA hardware palette layout mimic
		Color[] hardwareColors =
		[
			Color.FromArgb(0x00, 0x00, 0x00), // 0: Black
            Color.FromArgb(0x00, 0x00, 0xA8), // 1: Blue
            Color.FromArgb(0x00, 0xA8, 0x00), // 2: Green
            Color.FromArgb(0x00, 0xA8, 0xA8), // 3: Cyan
            Color.FromArgb(0xA8, 0x00, 0x00), // 4: Red
            Color.FromArgb(0xA8, 0x00, 0xA8), // 5: Purple
            Color.FromArgb(0xA8, 0x54, 0x00), // 6: Brown
            Color.FromArgb(0xA8, 0xA8, 0xA8), // 7: Gray
            Color.FromArgb(0x54, 0x54, 0x54), // 8: Dark Gray
            Color.FromArgb(0x54, 0x54, 0xFC), // 9: Light Blue
            Color.FromArgb(0x54, 0xFC, 0x54), // 10: Light Green
            Color.FromArgb(0x54, 0xFC, 0xFC), // 11: Light Cyan
            Color.FromArgb(0xFC, 0x54, 0x54), // 12: Light Red
            Color.FromArgb(0xFC, 0x54, 0xFC), // 13: Light Purple
            Color.FromArgb(0xFC, 0xFC, 0x54), // 14: Yellow
            Color.FromArgb(0xFC, 0xFC, 0xFC)  // 15: White
		];

		for (int index = 0; index < hardwareColors.Length; index++)
			screen.AssignHue(index, hardwareColors[index]);
	}
}
