using Civ_1_5_Remastered.Core.Engine;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.Imaging.Pictures;
using Civ_1_5_Remastered.Machine.Library;
using Civ_1_5_Remastered.Machine.Processing;
using System;
using System.IO;

namespace Civ_1_5_Remastered.Core.Engine.Platform;

/// <summary>
/// Many methods here also leave results in processor registers and fixed global offsets, so those
/// writes and their order are part of each method's result.
/// </summary>
public class PlatformServices : GameComponent, IPlatformServices
{
    /// <summary>
    /// Gets the address of the active box that defines the current drawing area.
    /// </summary>
    private ushort ActiveBox => Processor.PullWord(Processor.SegmentData.Word, 170);

    public PlatformServices(IGameEngine owner) : base(owner)
    {
    }

    /// <summary>
    /// Activates the system timer if it is not already running, initializing related timing variables to their default values.
    /// </summary>
    /// <remarks>Calling this method has no effect on the timing variables if the timer is already active. When started,
    /// the timer sets up its dividers and counters, clears the delay, prepares the timer and allows the clock.</remarks>
    public void LaunchTimer()
    {
        using JournalScope journal = Processor.Journal.Scope("LaunchTimer()");
        // The previous flag is returned in the accumulator's low byte. The counters are reset only
        // on a change from off to on, so a second call does not restart the timing.
        byte timerFlag = Processor.PullGlobalByte(90);
        Processor.EmitGlobalByte(90, 1);                                //SET THE TIMER ON
        Processor.RegisterAccumulator.LowByte = timerFlag;              //REMEMBER WHETHER THE TIMER WAS ON
        if (timerFlag == 0)//IF THE TIMER WAS OFF
        {
            // A divider and countdown of 1 make every interrupt a beat until a song sets a tempo.
            Processor.EmitGlobalWord(76, 1);                            //SET THE NEXT DIVIDER 
            Processor.EmitGlobalWord(84, 1);                            //SET THE NEXT COUNTER
            Processor.EmitGlobalWord(66, 0);                            //CLEAR THE FLAG
            Processor.EmitGlobalWord(68, 0);                            //CLEAR THE DELAY
            PrepareTimer();        //PREPARE THE TIMER
            Processor.AllowClock = true;                      //ALLOW FIDDLING WITH THE CLOCK
        }
    }

    /// <summary>
    /// Disables the system timer by clearing its active flag.
    /// </summary>
    /// <remarks>After calling this method, the timer will no longer be active. This method has no effect if
    /// the timer is already disabled.</remarks>
    public void HaltTimer()
    {
        using JournalScope journal = Processor.Journal.Scope("HaltTimer()");
        // Only the flag is cleared; the counters keep their values until the next LaunchTimer
        // rebuilds them. The previous flag is returned in the accumulator's low byte.
        Processor.RegisterAccumulator.LowByte = Processor.PullGlobalByte(90);
        Processor.EmitGlobalByte(90, 0);                                //SET THE TIMER OFF
    }

    /// <summary>
    /// Handles the timing update at clock interrupt.
    /// </summary>
    public void ClockInterrupt()
    {
        using JournalScope journal = Processor.Journal.Scope("ClockInterrupt()");

        // Every register and segment the handler changes is saved here and restored at the end, so
        // the interrupted code resumes with its own values.
        ushort attributeFrame = Processor.RegisterFrame.Word;                           //SAVE ANY REGISTERS
        ushort attributeAccumulator = Processor.RegisterAccumulator.Word;                        //SAVE ANY REGISTERS
        ushort attributeBase = Processor.RegisterBase.Word;                           //SAVE ANY REGISTERS
        ushort attributeCount = Processor.RegisterCount.Word;                          //SAVE ANY REGISTERS
        ushort attributeData = Processor.RegisterData.Word;                          //SAVE ANY REGISTERS
        ushort segmentData = Processor.SegmentData.Word;                        //SAVE ANY REGISTERS

        ushort stackPointer = Processor.RegisterStack.Word;                          //SAVE THE STACK
        ushort stackSegment = Processor.SegmentStack.Word;                        //SAVE THE STACK SEGMENT

        // The handler runs on its own stack with the main data segment loaded, whatever segments
        // the interrupted code had.
        Processor.SegmentStack.Word = 4096;                        //SET THE STACK AND STACK SEGMENT
        Processor.RegisterStack.Word = 417;                        //SET THE STACK AND STACK SEGMENT
        Processor.SegmentData.Word = 15105;                        //SET UP THE DATA FOR THE MAIN SEGMENT DATA

        uint linearClock = Processor.PullDoubleWord(Processor.SegmentData.Word, 66);        //GET THE CLOCK COUNT
        // The 32-bit clock at offset 66 grows by the fixed rate at 72 on every interrupt, which is
        // 19886 while the divider is 1.
        Processor.EmitDoubleWord(Processor.SegmentData.Word, 66,
               linearClock + Processor.PullGlobalWord(72));     //UPDATE THE CLOCK TO THE CURRENT TIME

        // The fine countdown at 84 is reloaded from the divider at 76. A beat comes on every
        // interrupt when the divider is 1, and on every fifth with a divider of 5. LaunchTimer
        // loads it with 1 so the first interrupt beats; a 0 would wrap to 65535 and hold off the
        // beat for 65536 interrupts.
        ushort sixtiethFineDown = (ushort)(Processor.PullGlobalWord(84) - 1);     //DECREMENT THE TICK COUNT DOWN
        Processor.EmitGlobalWord(84, sixtiethFineDown);

        if (sixtiethFineDown == 0)                                   //IF THE TIME HAS ARRIVED FOR THE NEXT BEAT, STRIKE IT
        {
            Processor.EmitGlobalWord(84, Processor.PullGlobalWord(76));           //SET UP FOR THE NEXT BASE COUNTER
            // The coarse countdown at 89 reaches zero once every 20 beats after a reload.
            // PrepareTimer and OnClockBeat set it to 1, so the very next beat also counts as one.
            byte sixtysecondCoarseDown = (byte)(Processor.PullGlobalByte(89) - 1);       //DECREMENT THE SECOND FLAG
            Processor.EmitGlobalByte(89, sixtysecondCoarseDown);
            if (sixtysecondCoarseDown == 0)                             //IF SECOND HAS ARRIVED, ANNOUNCE IT
            {
                Processor.EmitGlobalByte(89, 20);                               //RELOAD THE SECOND COUNT DOWN
                // A set metronome flag at 88 is used up in place of syncing the rates, so a
                // pending rate change waits another 20 beats.
                if (Processor.PullGlobalByte(88) != '\0')                                  //SEE IF WE HAVE A METRONOME FOR A BEAT
                    Processor.EmitGlobalByte(88, 0);                               //IF SO CLEAR THE FLAG FOR A METRONOME
                else if (Processor.PullGlobalWord(70) != Processor.PullGlobalWord(72))         //UNTIL THE AUDIO RATE REACHES THE FIXED RATE
                {
                    // The audio rate at 70, set by OnClockBeat from the song, becomes the fixed
                    // rate that drives the clock only at this coarse boundary. 74 counts these
                    // changes and 86 is reloaded with 32.
                    Processor.EmitGlobalWord(72, Processor.PullGlobalWord(70));               //THE FIXED RATE ITSELF
                    Processor.EmitGlobalWord(74, (ushort)(Processor.PullGlobalWord(74) + 1));       //COUNT THE RATE CHANGE
                    Processor.EmitGlobalWord(86, 32);                //RESTART DELAY
                }
            }
            OnClockBeat();                                       //HANDLE THE BEAT
        }

        // Vibrato and tremolo are refreshed only while the divider is not 1. LaunchTimer and a
        // finished song both leave it at 1.
        if (Processor.PullGlobalWord(76) != 1)                         //IF WE HAVE A TEMPO, THEN UPDATE SOUND EFFECTS
            RefreshSoundEffects();        //HANDLE THE TREMELO AND VIBRATO

        // The delay at 68 counts down once per interrupt and stops at zero without wrapping.
        if (Processor.PullGlobalWord(68) != 0)                         //IF WE HAVE A PAUSE FLAG, FEED IT WITH THE COUNTER
            Processor.EmitGlobalWord(68, (ushort)(Processor.PullGlobalWord(68) - 1));       //DECREMENT THE SPEED FLAG

        Processor.SegmentStack.Word = stackSegment;                        //COMPLETE THE INTERRUPT AND RESTORE THE VARIABLES
        Processor.RegisterStack.Word = stackPointer;                          //COMPLETE THE INTERRUPT AND RESTORE THE VARIABLES
        Processor.RegisterFrame.Word = attributeFrame;                           //COMPLETE THE INTERRUPT AND RESTORE THE VARIABLES
        Processor.RegisterAccumulator.Word = attributeAccumulator;                        //COMPLETE THE INTERRUPT AND RESTORE THE VARIABLES
        Processor.RegisterBase.Word = attributeBase;                           //COMPLETE THE INTERRUPT AND RESTORE THE VARIABLES
        Processor.RegisterCount.Word = attributeCount;                          //COMPLETE THE INTERRUPT AND RESTORE THE VARIABLES
        Processor.RegisterData.Word = attributeData;                          //COMPLETE THE INTERRUPT AND RESTORE THE VARIABLES
        Processor.SegmentData.Word = segmentData;                        //COMPLETE THE INTERRUPT AND RESTORE THE VARIABLES
    }


    /// <summary>
    /// Prepares the system timer by initializing timing variables and calculating base counters.
    /// </summary>
    public void PrepareTimer()
    {
        using JournalScope journal = Processor.Journal.Scope("PrepareTimer()");
        Processor.EmitGlobalByte(89, 1);                                //SWITCH TO THE QUICKEST STRIKE RATE
        Processor.EmitGlobalByte(88, 0);                                //THIS WILL BE THE FIRST SECOND ON
        Processor.EmitGlobalWord(82, 0);                                //CLEAR THE CLOCK TICK ACCUMULATOR
        Processor.EmitDoubleWord(Processor.SegmentData.Word, 66,
            Processor.PullDoubleWord(Processor.SegmentData.Word, 66) + 65436u);   //MAKE THE TIMER START NOW!
        Processor.EmitGlobalWord(80, 19886);                            //SET THE BASE RATE
        Processor.EmitGlobalWord(78, 5);                                //SET THE TEMPO
        // A divider of 1, as LaunchTimer leaves it, is kept. Any other value is replaced by the
        // tempo of 5.
        if (Processor.PullGlobalWord(76) != 1)                          //IF A DIVIDER IS SET, USE THE TEMPO
            Processor.EmitGlobalWord(76, 5);

        ushort rateDivider = (ushort)(Processor.PullGlobalWord(76));            //DETERMINE THE DIVIDER
        // The divider must be nonzero or this integer division throws. Divider 1 gives 19886 with
        // remainder 0. Divider 5 gives 3977 with remainder 1, the same number RegisterBase
        // receives below.
        ushort sixtiethBase = (ushort)(19886 / rateDivider);       //CALCULATE THE BASE TICK COUNTER ON CLOCK
        // Fixed and audio rates start equal, so ClockInterrupt records no rate change until
        // OnClockBeat alters the audio rate.
        Processor.EmitGlobalWord(72, sixtiethBase);                                //LOAD THE FIXED RATE STRIKE COUNTER
        Processor.EmitGlobalWord(70, sixtiethBase);                                //LOAD THE AUDIO RATE STRIKE COUNTER
        Processor.RegisterAccumulator.Word = sixtiethBase;                            //QUOTIENT
        Processor.RegisterData.Word = (ushort)(19886 % rateDivider);             //REMAINDER
        Processor.RegisterBase.Word = 3977;
        Processor.RegisterCount.Word = 16;
    }

    /// <summary>
    /// Returns the count of timer overflows and clears it.
    /// </summary>
    /// <returns>The ushort value of the count before it was cleared.</returns>
    public ushort RestoreTimer()
    {
        using JournalScope journal = Processor.Journal.Scope("RestoreTimer()");
        // Returns the beats counted by OnClockBeat since the last call.
        Processor.RegisterAccumulator.Word = Processor.PullGlobalWord(92);
        Processor.EmitGlobalWord(92, 0);
        return Processor.RegisterAccumulator.Word;
    }

    /// <summary>
    /// Executes logic associated with each clock beat, including counter updates, color assignment, hue cycling
    /// and advancing the song.
    /// </summary>
    public void OnClockBeat()
    {
        using JournalScope journal = Processor.Journal.Scope("OnClockBeat()");

        // The beat count at 92 is read and cleared by RestoreTimer and wraps after 65535 beats.
        Processor.EmitGlobalWord(92, (ushort)(Processor.PullGlobalWord(92) + 1));     //COUNT THE BEAT
        AssignColors();                                      //COLLECT ANY COLORS THAT HAVE BEEN PROCESSED
        RefreshHueCycling();                                      //HANDLE ANY HUE CYCLING
        // With a tempo of 4, the signed countdown at 94 skips the song step on one beat in seven:
        // it is reloaded with 7 and the beat returns early. A stored value of 128 or more reads as
        // negative and is reloaded at once.
        if (Processor.PullGlobalWord(78) == 4)                               //IF WE HAVE A TICK TEMPO, THEN CHECK UP FOR A NEW NOTE
        {
            sbyte tempo = (sbyte)Processor.PullGlobalByte(94);
            Processor.EmitGlobalByte(94, (byte)(tempo - 1));
            if (tempo - 1 <= 0)
            {
                Processor.EmitGlobalByte(94, 7);
                return;
            }
        }
        short songStep = (short)AdvanceSong();
        // A negative step ends the song. The divider goes back to 1 and the audio rate to the base
        // rate of 19886, which ClockInterrupt adopts as the fixed rate at the next coarse
        // boundary.
        if (songStep < 0)                                        //IF THE SONG IS OVER, RESET
        {
            Processor.EmitGlobalWord(76, 1);                               //SWITCH OFF THE TEMPO FLAG AND THE NOTE STRIKE
            Processor.EmitGlobalWord(70, Processor.PullGlobalWord(80));                    //RESTORE THE BASE RATE
            Processor.EmitGlobalByte(89, 1);                                //SET THE CLOCK DELAY BACK TO THE QUICKEST
            return;
        }
        // A positive step sets the divider to the tempo and the audio rate to the base rate
        // divided by it, e.g. 19886 / 5 = 3977. A step of zero leaves both unchanged.
        if (songStep > 0)
        {
            ushort noteDelta = Processor.PullGlobalWord(78);               //GET THE TEMPO
            Processor.EmitGlobalWord(76, noteDelta);
            ushort songDelta = Processor.PullGlobalWord(80);           //GET THE BASE RATE
            if (noteDelta == 0)                             //NO DIVISION IF THE TEMPO FLAG IS ZERO
                throw new System.Exception("Division by zero");
            Processor.RegisterBase.Word = noteDelta;      //DIVISOR
            Processor.RegisterData.Word = (ushort)(songDelta % noteDelta);      //REMAINDER
            Processor.RegisterAccumulator.Word = (ushort)(songDelta / noteDelta);      //QUOTIENT
            Processor.EmitGlobalWord(70, Processor.RegisterAccumulator.Word);                //ADVANCE THE RATE STRIKE COUNTER
            Processor.EmitGlobalByte(89, 1);                                //SET THE CLOCK DELAY BACK TO THE QUICKEST
        }
    }


    /// <summary>
    /// Assigns a cycle of hues to a specified cycle number, defining how hues progress between a starting and ending
    /// value at a given speed.
    /// </summary>
    /// <param name="cycleNumber">A one-based number specifying which cycle entry to update. Valid values are 1–8; values outside this range are ignored.</param>
    /// <param name="delay">The number of ticks between each hue advance during the cycle. Higher values slow the cycle down.</param>
    /// <param name="firstHue">The first hue in the cycle, in the range 0–255.</param>
    /// <param name="lastHue">The last hue in the cycle, in the range 0–255. If the last hue is not greater than the first hue, no changes are made to the cycle table.</param>
    public void AssignHueCycleSpan(ushort cycleNumber, ushort delay, ushort firstHue, ushort lastHue)
    {
        using JournalScope journal = Processor.Journal.Scope($"AssignHueCycleSpan({cycleNumber}, {delay}, {firstHue}, {lastHue})");
        Owner.HueCycles.SetWord(0, 65535);      //ASSUME THE OPERATION IS PURE FOLLY
        Processor.RegisterAccumulator.Word = 65535;      //ASSUME THE OPERATION IS PURE FOLLY

        // Cycle number 0 wraps to 65535, and numbers above 8 give 8 or more. Both fall outside the
        // range and are ignored.
        ushort cycleIndex = (ushort)(cycleNumber - 1);      //GET ZERO RELATIVE CYCLE OFFSET
        Processor.RegisterBase.Word = cycleIndex;

        if (cycleIndex < 8) //IF IT IS WITHIN THE RANGE, THEN PROCESS THE REQUEST
        {
            // Record layout: step word at +0, position word at +2, byte count word at +4, first
            // hue at +6, delay at +7, countdown at +8, and RGB bytes from +9.
            ushort cycleRecord = HueCycleRecord(cycleIndex); //GET THE CYCLE TABLE ADDRESS FOR THE CYCLE NUMBER

            ushort hueSpan = (ushort)(lastHue - firstHue);    //REACH THE SPAN
            Processor.RegisterAccumulator.Word = firstHue;
            Processor.RegisterData.Word = hueSpan;

            // When lastHue is not above firstHue, the unsigned span is zero or has wrapped, and
            // the table is left untouched.
            if (lastHue > firstHue)                                  //WE ARE ONLY MAKING THE TABLE IF THERE IS A SPAN
            {
                // At most 16 colors are cycled. Hues 32 to 40 give 9 colors and 27 bytes; hues 32
                // to 80 are clamped to 16 colors and 48 bytes.
                ushort colorStepCount = (ushort)System.Math.Min(hueSpan + 1, 16);//CLAMP THE MAX HUES TO 16
                // Only the low byte of firstHue is stored as the first palette index.
                byte segmentColor = (byte)firstHue;
                Owner.HueCycles.SetWord((ushort)(cycleRecord + 4), (ushort)(colorStepCount * 3));       //SET THE BYTE COUNT OF THE SPAN
                Owner.HueCycles.SetByte((ushort)(cycleRecord + 6), segmentColor);                    //SET THE FIRST HUE OF THE SPAN
                // Interrupts are held off while the palette is read, because the clock beat writes
                // palette entries through AssignColors and RefreshHueCycling.
                Processor.DisableInterrupts();
                if (!Owner.VideoCard.Displays.ContainsKey(0))
                    throw new System.Exception("The screen 0 is not allocated");
                lock (Owner.VideoCard.VideoLatch)
                {
                    VideoGraphicsBitmap screen = Owner.VideoCard.Displays[0];
                    ushort rgbOffset = (ushort)(cycleRecord + 9);
                    for (int colorIndex = 0; colorIndex < colorStepCount; colorIndex++)   //COPY THE CURRENT COLORS OF THE SPAN
                    {
                        var levels = VideoGraphicsBitmap.HueToDigitalLevels(screen.ObtainHue(colorIndex + segmentColor));
                        Owner.HueCycles.SetByte(rgbOffset++, levels.R);
                        Owner.HueCycles.SetByte(rgbOffset++, levels.G);
                        Owner.HueCycles.SetByte(rgbOffset++, levels.B);
                    }
                }
                Processor.EnableInterrupts();

                ushort rgbStart = (ushort)(cycleRecord + 9);
                // All colors but the last are copied again after the span, so a window of the
                // whole span can start at any position and still read contiguous bytes. With 9
                // colors the record holds 27 + 24 = 51 RGB bytes.
                ushort repeatCount = (ushort)(Owner.HueCycles.Word((ushort)(cycleRecord + 4)) - 3);
                for (int byteIndex = 0; byteIndex < repeatCount; byteIndex++)     //REPEAT THE COLORS AFTER THE SPAN SO THE CYCLE CAN WRAP
                    Owner.HueCycles.SetByte((ushort)(rgbStart + colorStepCount * 3 + byteIndex), Owner.HueCycles.Byte((ushort)(rgbStart + byteIndex)));
                // The delay is stored as a byte, so only its low 8 bits count.
                Owner.HueCycles.SetByte((ushort)(cycleRecord + 7), (byte)delay);                    //FILL THE DELAY FACTOR
                // A countdown of 0 marks the cycle inactive. It starts only when ActivateHueCycle
                // copies the delay in.
                Owner.HueCycles.SetByte((ushort)(cycleRecord + 8), 0);                    //NOT COUNTING DOWN YET
                Owner.HueCycles.SetWord((ushort)(cycleRecord + 2), 0);           //BEGIN TO COUNT FROM THE BEGINNING
                Processor.SegmentExtra.Word = 13775;
                Processor.RegisterAccumulator.Word = delay;                    //SET UP THE REGISTERS REQUIRED BY THE RECORD
                Processor.RegisterData.Word = colorStepCount;
                Processor.RegisterCount.Word = 0;
            }
        }
    }

    /// <summary>
    /// Activates the specified hue cycle, choosing the direction in which it runs.
    /// </summary>
    /// <remarks>A negative cycle number runs the selected cycle in reverse; otherwise it runs forward.
    /// Only cycles with numbers within the supported range are affected.</remarks>
    /// <param name="cycleNumber">The one-based number of the hue cycle to activate, negated for reverse direction.</param>
    public void ActivateHueCycle(ushort cycleNumber)
    {
        using JournalScope journal = Processor.Journal.Scope($"ActivateHueCycle({cycleNumber})");
        // isInactive is true for a negative number and selects a step of -3. A positive number
        // gives a step of 3.
        bool isInactive = (short)cycleNumber < 0;        //A NEGATIVE NUMBER RUNS THE CYCLE IN REVERSE
        // The absolute value is taken on an int, so -32768 gives 32767 and is rejected as out of
        // range instead of overflowing.
        ushort cycleIndex = (ushort)(Math.Abs((int)(short)cycleNumber) - 1);    //GET THE ZERO BASED CYCLE NUMBER
        Processor.RegisterData.Word = (ushort)(isInactive ? 65535 : 0);

        if (cycleIndex < 8)        //SEE IF THE CYCLE IS IN THE VALID RANGE
        {
            ushort segmentAddress = HueCycleRecord(cycleIndex);        //GET THE CYCLE DATA FOR THE GIVEN CYCLE NUMBER
            Owner.HueCycles.SetWord(segmentAddress, (ushort)(isInactive ? -3 : 3));    //SET THE STEP DIRECTION OF THE CYCLE
            // Copying the delay into the countdown starts the cycle. A delay of 0 leaves the
            // countdown at 0, so the cycle stays inactive.
            Owner.HueCycles.SetByte((ushort)(segmentAddress + 8), Owner.HueCycles.Byte((ushort)(segmentAddress + 7)));
        }
    }


    /// <summary>
    /// Deactivates the specified hue cycle.
    /// </summary>
    /// <remarks>If the index specified by <paramref name="cycleNumber"/> is outside the valid range, this
    /// method performs no action.</remarks>
    /// <param name="cycleNumber">The one-based index of the hue cycle to deactivate. Must be within the valid range of cycles.</param>
    public void DeactivateHueCycle(ushort cycleNumber)
    {
        using JournalScope journal = Processor.Journal.Scope($"DeactivateHueCycle({cycleNumber})");
        ushort cycleIndex = (ushort)(cycleNumber - 1);    //GET OUR BASE AT ZERO BASED CYCLE NUMBER
        Processor.RegisterBase.Word = cycleIndex;
        // Clearing the countdown stops the cycle but keeps its colors, position and delay, so
        // ActivateHueCycle resumes from the same place.
        if (cycleIndex < 8)      //SEE IF THE CYCLE IS WITHIN THE VALID RANGE
            Owner.HueCycles.SetByte((ushort)(HueCycleRecord(cycleIndex) + 8), 0);    //DEACTIVATE THE HUE CYCLE
    }

    /// <summary>
    /// Advances all active hue cycles by one time step, updating their output colors.
    /// </summary>
    public void RefreshHueCycling()
    {
        using JournalScope journal = Processor.Journal.Scope("RefreshHueCycling()");
        ushort savedDataSegment = Processor.SegmentData.Word;                          //SAVE THE ORIGINAL DATA SEGMENT
        Processor.SegmentData.Word = 13775;                         //LOAD THE SEGMENT FOR THE CYCLE DATA

        // The record table is a word list from offset 2 ended by 65535. Nothing else bounds this
        // loop, so the list must always hold that end marker.
        for (ushort cycleOffset = 2; ; cycleOffset += 2)           //STEP THROUGH ALL THE CYCLE RECORDS
        {
            ushort cycleRecord = Owner.HueCycles.Word(cycleOffset);              //GET THE NEXT CYCLE RECORD
            Processor.RegisterBase.Word = cycleRecord;
            if (cycleRecord == 65535)                         //BREAK OUT BUT RESTORE THE SEGMENT
                break;
            // An active cycle advances once every delay beats: the countdown reaches 0 here and is
            // reloaded from the delay.
            if (Owner.HueCycles.Byte((ushort)(cycleRecord + 8)) != 0)        //IF THE CYCLE IS ACTIVE THEN PROCESS
            {
                byte cycleCountdown = (byte)(Owner.HueCycles.Byte((ushort)(cycleRecord + 8)) - 1);    //COUNT DOWN TO THE NEXT CLOCK STRIKE
                Owner.HueCycles.SetByte((ushort)(cycleRecord + 8), cycleCountdown);                       //UPDATE THE COUNTER
                if (cycleCountdown == 0)                        //IF IT IS TIME TO MOVE THE CYCLE FORWARD, THEN DO IT
                {
                    byte cycleDelay = Owner.HueCycles.Byte((ushort)(cycleRecord + 7));        //GET THE NEW CYCLE DELAY
                    Processor.RegisterAccumulator.LowByte = cycleDelay;
                    Owner.HueCycles.SetByte((ushort)(cycleRecord + 8), cycleDelay);                   //LOAD THE NEW DELAY

                    ushort rgbByteCount = Owner.HueCycles.Word((ushort)(cycleRecord + 4));    //GET THE BYTE COUNT OF THE SPAN
                    Processor.RegisterCount.Word = rgbByteCount;

                    short savedCycleIndex = (short)Owner.HueCycles.Word((ushort)(cycleRecord + 2));                        //GET THE CURRENT POSITION IN THE SPAN
                    short cycleStep = (short)Owner.HueCycles.Word(cycleRecord);                                           //GET THE STEP DIRECTION
                    // The position moves against the step and wraps within the byte count. With 27
                    // bytes, step 3 takes position 0 to 24 and 24 to 21; step -3 takes 24 to 27,
                    // which wraps to 0.
                    short span = (short)(savedCycleIndex - cycleStep);                  //COMPUTE THE NEXT POSITION
                    if (savedCycleIndex < cycleStep)
                        span += (short)rgbByteCount;
                    if (span >= (short)rgbByteCount)
                        span = 0;
                    Owner.HueCycles.SetWord((ushort)(cycleRecord + 2), (ushort)span);
                    ushort rgbSourceSegment = (ushort)(cycleRecord + 9);                         //GET THE OFFSET OF THE RGB VALUES
                    Processor.RegisterAccumulator.Word = rgbSourceSegment;
                    byte targetColor = Owner.HueCycles.Byte((ushort)(cycleRecord + 6));          //GET THE FIRST COLOR INDEX
                    Processor.RegisterAccumulator.LowByte = targetColor;
                    if (!Owner.VideoCard.Displays.ContainsKey(0))
                        throw new Exception("The screen 0 is not allocated");
                    lock (Owner.VideoCard.VideoLatch)
                    {
                        VideoGraphicsBitmap screen = Owner.VideoCard.Displays[0];
                        // The window read from the position runs into the repeated copy made by
                        // AssignHueCycleSpan. Position 24 in a 27-byte span reads bytes 24 to 50.
                        ushort rgbSourceAddress = (ushort)(span + rgbSourceSegment);
                        for (int colorStepCount = rgbByteCount / 3, colorIndex = 0; colorIndex < colorStepCount; colorIndex++)   //RELOAD THE COLORS
                        {
                            byte red = Owner.HueCycles.Byte(rgbSourceAddress++);
                            byte green = Owner.HueCycles.Byte(rgbSourceAddress++);
                            byte blue = Owner.HueCycles.Byte(rgbSourceAddress++);
                            screen.AssignHue(colorIndex + targetColor, VideoGraphicsBitmap.HueFromDigitalLevels(red, green, blue));
                        }
                    }
                }
            }
        }
        Processor.SegmentData.Word = savedDataSegment;                          //RESTORE THE ORIGINAL SEGMENT
    }

    /// <summary>
    /// Copies 256 palette colors from the given buffer into the target color table and fades to them.
    /// </summary>
    /// <param name="steps">The number of steps over which to fade to the new colors.</param>
    /// <param name="swatchAddress">The address of the buffer; the colors start six bytes past it.</param>
    public void LoadColorsFromBuffer(ushort steps, ushort swatchAddress)
    {
        using JournalScope journal = Processor.Journal.Scope($"ImportColorsFromBuffer({steps}, 0x{swatchAddress:x4})");
        Processor.SegmentExtra.Word = Processor.SegmentData.Word;
        // 768 bytes, three for each of 256 colors, replace the whole target table. The six bytes
        // before them in the buffer are skipped.
        for (int paletteIndex = 0; paletteIndex < 768; paletteIndex++)   //FILL COLOR TABLE FULLY WITH THE IMAGE
            Processor.Storage.EmitByte(Processor.SegmentData.Word, (ushort)(47622 + paletteIndex),
                        Processor.Storage.PullByte(Processor.SegmentData.Word, (ushort)(swatchAddress + 6 + paletteIndex)));
        FadeToTargetColors(steps);
    }


    /// <summary>
    /// Fills all 256 color entries in the target color table with the specified RGB values and fades to them over a given number of steps.
    /// </summary>
    /// <remarks>This method waits until the fade has completed.</remarks>
    /// <param name="steps">The number of steps over which to fade to the new colors.</param>
    /// <param name="red">The red component to assign to all color entries.</param>
    /// <param name="green">The green component to assign to all color entries.</param>
    /// <param name="blue">The blue component to assign to all color entries.</param>
    public void FillColors(ushort steps, byte red, byte green, byte blue)
    {
        using JournalScope journal = Processor.Journal.Scope($"FloodColors({steps}, {red}, {green}, {blue})");
        Processor.SegmentExtra.Word = Processor.SegmentData.Word;
        for (int paletteIndex = 0; paletteIndex < 256; paletteIndex++)   //FEED 256 COLORS INTO THE COLOR TABLE
        {
            ushort colorSlot = (ushort)(47622 + 3 * paletteIndex); 
            Processor.EmitGlobalByte(colorSlot, red);
            Processor.EmitGlobalByte((ushort)(colorSlot + 1), green);
            Processor.EmitGlobalByte((ushort)(colorSlot + 2), blue); //SAVE THE NEW COLOR
        }
        FadeToTargetColors(steps);
    }


    /// <summary>
    /// Starts a gradual transition of the current color values toward their target values over the specified number of steps.
    /// </summary>
    /// <param name="steps">The number of steps to use when interpolating between the current and target color values.</param>
    public void FadeColors(ushort steps)
    {
        using JournalScope journal = Processor.Journal.Scope($"FadeColors({steps})");
        // The fade lasts six clock beats per step, so 2 steps give 12 beats. With 0 steps the
        // counter at 104 gets zero, no batch is ever assigned, and FadeToTargetColors returns at
        // once.
        ushort colorTicks = (ushort)(steps * 6);
        ushort colorRate = Processor.PullGlobalWord(102);         //GET THE MEASURED COLOR RATE
        if (colorRate == 0)                         //IF THE RATE IS NOT MEASURED YET, MEASURE IT
        {
            colorRate = GaugeColorsPerformance();     //MEASURE THE RATE
            Processor.EmitGlobalWord(102, colorRate);                  //STORE THE COLOR RATE
        }
        // With the rate of 65530 from GaugeColorsPerformance this is 4680, clamped to 256, so each
        // beat assigns the whole palette. The batch size never exceeds 256.
        ushort colorsPerTick = (ushort)(colorRate / 14);
        if (colorsPerTick > 255)
            colorsPerTick = 256;
        Processor.EmitGlobalWord(100, colorsPerTick);
        Processor.EmitGlobalWord(98, colorsPerTick);
        // The batch start is set to minus the batch size, so the first mix step advances it to
        // color 0.
        Processor.EmitGlobalWord(98, (ushort)(-Processor.PullGlobalWord(98)));
        // This is the number of whole palette passes in the fade, less one because the progress
        // starts at one interval. Example: 256 colors per beat over 12 beats gives 12 passes, 11
        // intervals and an interval of 65536 / 11 = 5957.
        ushort colorSteps = (ushort)((colorsPerTick * colorTicks >> 8) - 1);
        if (colorSteps == 0)
            throw new System.Exception("Division by zero");
        // A divisor of 1 would give 65536, which does not fit the 16-bit word. So it throws just
        // as a zero divisor does.
        if (colorSteps == 1)
            throw new System.Exception("Division error");
        ushort colorStepInterval = (ushort)(65536/colorSteps);
        Processor.EmitGlobalWord( 108, colorStepInterval );                   //SET THE FADE STEP
        Processor.EmitGlobalWord(  106, colorStepInterval );                 //SET THE FADE PROGRESS
        // The first batch is mixed before the tick counter is loaded. AssignColors acts only while
        // 104 is nonzero, so a clock beat cannot assign the mixed table before it holds a batch.
        ColorsFadeStep();
        Processor.EmitGlobalWord(104, colorTicks);                                 //LOAD THE FADE TICK COUNTER
    }

    /// <summary>
    /// Loads the current color values from the video display into the current color table.
    /// </summary>
    /// <remarks>This method does not modify the display content.</remarks>
    public void PullCurrentColors()
    {
        using JournalScope journal = Processor.Journal.Scope("PullCurrentColors()");
        Processor.DisableInterrupts();
        if (!Owner.VideoCard.Displays.ContainsKey(0))
            throw new Exception("The screen 0 is not allocated");
        lock (Owner.VideoCard.VideoLatch)
        {
            VideoGraphicsBitmap screen = Owner.VideoCard.Displays[0];
            // These 768 bytes become the current table that MixFadeColours blends from, so the
            // fade starts from what is on screen.
            uint storageAddress = CentralProcessor.AsLinearAddress(Processor.SegmentData.Word, 48390);
            for (int colorIndex = 0; colorIndex < 256; colorIndex++)               //PULL OFF 256 COLORS FROM THE PALETTE
            {
                var levels = VideoGraphicsBitmap.HueToDigitalLevels(screen.ObtainHue(colorIndex));
                Processor.Storage.EmitByte(storageAddress++, levels.R);
                Processor.Storage.EmitByte(storageAddress++, levels.G);
                Processor.Storage.EmitByte(storageAddress++, levels.B); //SEND IT
            }
        }
        Processor.EnableInterrupts();  //ALLOW INTERRUPTS AGAIN
    }

    /// <summary>
    /// Assigns the first ten colors of the current color table to the screen palette and returns the color rate.
    /// </summary>
    /// <remarks>Interrupts are temporarily disabled while the colors are assigned.</remarks>
    /// <returns>The fixed color rate 65530.</returns>
    public ushort GaugeColorsPerformance()
    {
        using JournalScope journal = Processor.Journal.Scope("GaugeColorsPerformance()");
        Processor.EmitGlobalWord(96, 65535);        //ASSUME THE OPERATION IS PURE FOLLY
        Processor.DisableInterrupts();

        if (!Owner.VideoCard.Displays.ContainsKey(0))
            throw new Exception("The screen 0 is not allocated");
        lock (Owner.VideoCard.VideoLatch)
        {
            VideoGraphicsBitmap screen = Owner.VideoCard.Displays[0];
            uint storageAddress = CentralProcessor.AsLinearAddress(Processor.SegmentData.Word, 48390);
            for (int colorIndex = 0; colorIndex < 10; colorIndex++)               //ASSIGN THE FIRST 10 COLORS OF THE PALETTE
            {
                byte red = Processor.Storage.PullByte(storageAddress++);
                byte green = Processor.Storage.PullByte(storageAddress++);
                byte blue = Processor.Storage.PullByte(storageAddress++);
                screen.AssignHue(colorIndex, VideoGraphicsBitmap.HueFromDigitalLevels(red, green, blue));
            }
        }
        Processor.EnableInterrupts();
        // The returned rate is always 65530, which FadeColors caches at 102 and turns into 256
        // colors per beat.
        Processor.RegisterAccumulator.Word = (ushort)(65535 - 5);
        return Processor.RegisterAccumulator.Word;
    }

    /// <summary>
    /// Executes the next step of the color fade.
    /// </summary>
    public void ColorsFadeStep()
    {
        using JournalScope journal = Processor.Journal.Scope("ColorsFadeStep()");
        MixFadeColours();
    }

    /// <summary>
    /// Executes the next step of the color fade during an interrupt.
    /// </summary>
    public void ColorsFadeStepInterrupt()
    {
        using JournalScope journal = Processor.Journal.Scope("ColorsFadeStepInterrupt()");
        MixFadeColours();
    }

    /// <summary>
    /// While a fade is running, assigns the mixed fade colors to the screen palette and advances the fade.
    /// </summary>
    public void AssignColors()
    {
        using JournalScope journal = Processor.Journal.Scope("AssignColors()");
        if (Processor.PullGlobalWord(104) != 0)                         //ONLY WHILE A FADE IS RUNNING
        {
            // The batch start and size are those left by the previous mix step, whose bytes sit at
            // the start of the mixed table.
            Processor.RegisterAccumulator.Word = Processor.PullGlobalWord(98);      //FIRST COLOR TO ASSIGN
            Processor.RegisterBase.Word = Processor.PullGlobalWord(100);            //NUMBER OF COLORS TO ASSIGN
            if (!Owner.VideoCard.Displays.ContainsKey(0))
                throw new Exception("The screen 0 is not allocated");
            lock (Owner.VideoCard.VideoLatch)
            {
                VideoGraphicsBitmap screen = Owner.VideoCard.Displays[0];
                uint storageAddress = CentralProcessor.AsLinearAddress(Processor.SegmentData.Word, 49158);
                for (int colorIndex = 0; colorIndex < Processor.RegisterBase.Word; colorIndex++)
                {
                    byte red = Processor.Storage.PullByte(storageAddress++);
                    byte green = Processor.Storage.PullByte(storageAddress++);
                    byte blue = Processor.Storage.PullByte(storageAddress++);
                    // Only the low byte of the batch start is added to each color index.
                    screen.AssignHue(colorIndex + Processor.RegisterAccumulator.LowByte, VideoGraphicsBitmap.HueFromDigitalLevels(red, green, blue));
                }
            }
            // Once the batch is assigned, the counter drops and the next batch is mixed for the
            // following beat.
            Processor.EmitGlobalWord(104, Processor.DecrementWord(Processor.PullGlobalWord(104)));     //COUNT DOWN THE FADE
            ColorsFadeStepInterrupt();
        }
    }

    /// <summary>
    /// Checks whether the file named by the text at the given address exists in the standard folder.
    /// </summary>
    /// <param name="documentLabelAddress">The address of the file name text.</param>
    /// <returns>0 if the file exists; otherwise 65535.</returns>
    public ushort PathPresent(ushort documentLabelAddress)
    {
        // The name is upper-cased before it is mapped to a host file name.
        string fileLabel = RuntimeLibrary.ObtainOperatingSystemFileLabel(Owner.Processor.PullText((CentralProcessor.AsLinearAddress(Owner.Processor.SegmentData.Word, documentLabelAddress))).ToUpper());
        using JournalScope journal = Processor.Journal.Scope($"PathPresent('{fileLabel}')");
        // Folder and name are joined by plain concatenation, so the standard folder must already
        // end with a separator.
        if (File.Exists(Owner.Processor.StandardFolder + fileLabel))
            Processor.RegisterAccumulator.Word = 0;
        else
            Processor.RegisterAccumulator.Word = 65535;
        return Processor.RegisterAccumulator.Word;
    }

    /// <summary>
    /// Restores the contents of the video display from the screen buffer and clears the pointer latch.
    /// </summary>
    public void RecoverScreenUnderCursor()
    {
        using JournalScope journal = Processor.Journal.Scope("RecoverScreenUnderCursor()");
        Owner.VideoCard.DrawBufferToScreen();
        ClearPointerLatch();
    }

    /// <summary>
    /// Handles a request to draw the mouse pointer at the specified location; only the pointer refresh latch is cleared.
    /// </summary>
    /// <param name="horizontalLocation">The horizontal coordinate on the screen.</param>
    /// <param name="verticalLocation">The vertical coordinate on the screen.</param>
    /// <param name="picture">The image of the pointer.</param>
    public void DrawCursorToScreen(short horizontalLocation, short verticalLocation, ushort picture)
    {
        using JournalScope journal = Processor.Journal.Scope($"RenderCursorToScreen({horizontalLocation}, {verticalLocation}, {picture})");
        ClearPointerLatch();
    }

    /// <summary>
    /// Displays the specified screen by copying it to the main screen, then clears the pointer latch.
    /// </summary>
    /// <param name="displayIndex">The zero-based index of the display to show. Must correspond to a valid screen allocated for the application.</param>
    public void ShowScreen(ushort displayIndex)
    {
        using JournalScope journal = Processor.Journal.Scope($"DisplayScreen({displayIndex})");
        Owner.VideoCard.DuplicateScreenToMainScreen(displayIndex);            //COPY THE SCREEN TO THE MAIN SCREEN
        ClearPointerLatch();
    }

    /// <summary>
    /// Draws a picture on the screen at the specified coordinates within the given rectangle, then clears the pointer latch.
    /// </summary>
    /// <param name="boxAddress">The address of the rectangle structure that defines the boundaries of the display area. Must reference a valid
    /// rectangle in memory.</param>
    /// <param name="horizontalLocation">The horizontal coordinate, in pixels, where the top-left corner of the picture should be drawn.</param>
    /// <param name="verticalLocation">The vertical coordinate, in pixels, where the top-left corner of the picture should be drawn.</param>
    /// <param name="pictureAddress">The address of the picture resource to display. Must refer to a valid picture resource.</param>
    public void DrawPictureToScreenAlternate(ushort boxAddress, int horizontalLocation, int verticalLocation, ushort pictureAddress)
    {
        using JournalScope journal = Processor.Journal.Scope($"RenderPictureToScreenAlternate(0x{boxAddress:x4}, {horizontalLocation}, {verticalLocation}, 0x{pictureAddress:x4})");
        Owner.VideoCard.DrawPictureToScreen(boxAddress, horizontalLocation, verticalLocation, pictureAddress);
        ClearPointerLatch();
    }


    /// <summary>
    /// Draws the specified picture onto the screen at the given location, clipping it to the provided rectangle.
    /// </summary>
    /// <param name="boxAddress">The address of the rectangle structure that defines the clipping boundaries for the drawn picture. The rectangle
    /// must be valid and properly initialized.</param>
    /// <param name="horizontalLocation">The horizontal coordinate, in pixels, where the top-left corner of the picture will be placed.</param>
    /// <param name="verticalLocation">The vertical coordinate, in pixels, where the top-left corner of the picture will be placed.</param>
    /// <param name="pictureAddress">The address of the picture resource to draw. The picture must be in a supported format and valid at the
    /// specified address.</param>
    public void DrawPictureToScreen(ushort boxAddress, int horizontalLocation, int verticalLocation, ushort pictureAddress)
    {
        using JournalScope journal = Processor.Journal.Scope($"RenderPictureToScreen(0x{boxAddress:x4}, {horizontalLocation}, {verticalLocation}, 0x{pictureAddress:x4})");
        Owner.VideoCard.DrawPictureToScreen(boxAddress, horizontalLocation, verticalLocation, pictureAddress);
    }

    /// <summary>
    /// Initializes the sound driver to prepare the system for audio playback and effects.
    /// </summary>
    public void PrepareSoundDriver()
    {
        Owner.Audio.Prepare();
    }

    /// <summary>
    /// Plays the specified sound effect using the given audio identifier and parameter,
    /// provided sound effects are enabled.
    /// </summary>
    /// <param name="audio">The identifier of the audio resource to play.</param>
    /// <param name="argument">An argument passed on to the sound effect.</param>
    public void PerformSound(ushort audio, ushort argument)
    {
        // Bit 16 of the session preferences switches sound effects on. With it clear, the call
        // does nothing.
        if ((Owner.World.SessionPreferenceMarkers & 16) != 0)        //IF THE FX IS BEING USED, THEN PROCESS AN EFFECT
            Owner.Audio.PerformSound(audio, argument);         //PERFORM THE SOUND
    }

    /// <summary>
    /// Plays the city founded sound if sound effects are enabled.
    /// </summary>
    public void PerformCityFoundedSound()
    {
        if ((Owner.World.SessionPreferenceMarkers & 16) != 0)        //IF THE FX IS BEING USED, THEN PROCESS AN EFFECT
            Owner.Audio.PerformChopping();        //ATTEMPT THE SOUND
    }

    /// <summary>
    /// Interrupts the currently playing sound, if any, and returns the audio system's result.
    /// </summary>
    public ushort HaltSound()
    {
        Processor.RegisterAccumulator.Word = Owner.Audio.Halt();
        return Processor.RegisterAccumulator.Word;
    }

    /// <summary>
    /// Performs the next step of the song and returns the result.
    /// </summary>
    /// <returns>The value returned by the audio system for the step; negative when the song is over.</returns>
    public ushort AdvanceSong()
    {
        Processor.RegisterAccumulator.Word = Owner.Audio.PerformNextStep();
        return Processor.RegisterAccumulator.Word;
    }

    /// <summary>
    /// Refreshes the vibrato and tremolo sound effects.
    /// </summary>
    public void RefreshSoundEffects()
    {
        Owner.Audio.RefreshVibratoTremolo();
    }

    /// <summary>
    /// Retrieves the current song position.
    /// </summary>
    public ushort ReadSongPosition()
    {
        Processor.RegisterAccumulator.Word = Owner.Audio.ReadSongPosition();
        return Processor.RegisterAccumulator.Word;
    }

    /// <summary>
    /// Fills the specified box-shaped region on the display surface with the given style.
    /// </summary>
    /// <param name="boxAddress">The address of the box structure that defines the fill area.</param>
    /// <param name="horizontalLocation">The horizontal coordinate, in pixels, where the top-left corner of the box begins.</param>
    /// <param name="verticalLocation">The vertical coordinate, in pixels, where the top-left corner of the box begins.</param>
    /// <param name="breadth">The width of the area to fill, in pixels.</param>
    /// <param name="altitude">The height of the area to fill, in pixels.</param>
    /// <param name="style">The style to use for filling the box.</param>
    public void FloodBox(ushort boxAddress, int horizontalLocation, int verticalLocation, int breadth, int altitude, ushort style)
    {
        using JournalScope journal = Processor.Journal.Scope($"FloodBox(0x{boxAddress:x4}, {horizontalLocation}, {verticalLocation}, {breadth}, {altitude}, 0x{style:x4})");
        Owner.VideoCard.FloodBox(boxAddress, horizontalLocation, verticalLocation, breadth, altitude, style);
    }

    /// <summary>
    /// Draws a single dot at the specified position using the given style, on the display of the active box.
    /// </summary>
    /// <param name="horizontalLocation">The horizontal coordinate of the dot.</param>
    /// <param name="verticalLocation">The vertical coordinate of the dot.</param>
    /// <param name="style">The style of the dot.</param>
    public void AssignDot(int horizontalLocation, int verticalLocation, ushort style)
    {
        // The display index comes from the active box, whose address is read from word 170 of the
        // data segment on every call.
        AssignDot(new CivilizationRectangle(Processor, CentralProcessor.AsLinearAddress(Processor.SegmentData.Word, ActiveBox)).DisplayIndex,
                  horizontalLocation, verticalLocation, style);
    }

    /// <summary>
    /// Assigns a dot to the specified screen index at the given coordinates with the specified style.
    /// </summary>
    /// <param name="displayIndex">The zero-based index of the screen on which to draw the dot. Must refer to a valid available screen.</param>
    /// <param name="horizontalLocation">The horizontal coordinate, in screen space, where the dot should be placed.</param>
    /// <param name="verticalLocation">The vertical coordinate, in screen space, where the dot should be placed.</param>
    /// <param name="style">The style to use for the dot.</param>
    public void AssignDot(ushort displayIndex, int horizontalLocation, int verticalLocation, ushort style)
    {
        using JournalScope journal = Processor.Journal.Scope($"AssignDot({displayIndex}, {horizontalLocation}, {verticalLocation}, 0x{style:x4})");
        Owner.VideoCard.AssignDotInBox(ActiveBox, displayIndex, horizontalLocation, verticalLocation, style);
    }

    /// <summary>
    /// Prepares the mouse by loading the pointer position and buttons from the video card and marking the driver active.
    /// </summary>
    /// <returns>65535, indicating that the mouse is present.</returns>
    public ushort PrepareMouse()
    {
        using JournalScope journal = Processor.Journal.Scope("PrepareMouse()");
        // A column shift of 0 keeps X coordinates unchanged, both here and in PointerEvent.
        Processor.RegisterCount.LowByte = 0;                        //NO COLUMN SHIFT
        Processor.RegisterAccumulator.Word = (ushort)(Owner.VideoCard.DisplayPointerSite.X >> Processor.RegisterCount.LowByte);
        Owner.Pointer.ColumnShift = Processor.RegisterCount.LowByte;
        Owner.Pointer.Horizontal = Processor.RegisterAccumulator.Word;              //SET THE X-POSITION STATE
        Owner.Pointer.Vertical = (ushort)Owner.VideoCard.DisplayPointerSite.Y;    //SET THE Y-POSITION STATE
        Owner.Pointer.Buttons = Owner.VideoCard.DisplayPointerClicks;              //SET THE BUTTON STATE
        Processor.RegisterAccumulator.Word = 65535;
        // The driver flag takes the low byte of 65535, which is 255.
        Owner.Pointer.DriverActive = Processor.RegisterAccumulator.LowByte;        //THE DRIVER IS ACTIVE
        return Processor.RegisterAccumulator.Word;
    }

    /// <summary>
    /// Deactivates the mouse driver.
    /// </summary>
    public void DeactivateMouse()
    {
        using JournalScope journal = Processor.Journal.Scope("DeactivateMouse()");
        byte driverActive = Owner.Pointer.DriverActive;
        Processor.Scratch.LowByte = driverActive;
        Owner.Pointer.DriverActive = 0;                              //THE DRIVER IS NO LONGER ACTIVE
        Processor.RegisterAccumulator.LowByte = Processor.BitOrByte(driverActive, driverActive);
        // The register results are set only when the driver had been active; otherwise those
        // registers keep their values.
        if (driverActive != 0)                                       //IF IT WAS ACTIVE, SET UP THE REGISTERS
        {
            Processor.RegisterAccumulator.Word = 65535;
            Processor.RegisterBase.Word = 2;
        }
    }

    /// <summary>
    /// Assigns a mouse cursor image and sets its hot spot coordinates.
    /// </summary>
    /// <param name="hotHorizontal">The horizontal offset, in pixels, of the cursor's hot spot from the left edge of the image.</param>
    /// <param name="hotVertical">The vertical offset, in pixels, of the cursor's hot spot from the top edge of the image.</param>
    /// <param name="picture">An identifier for the mouse cursor image to assign.</param>
    public void AssignMouseCursorImage(ushort hotHorizontal, ushort hotVertical, ushort picture)
    {
        using JournalScope journal = Processor.Journal.Scope($"AssignMouseCursorImage({hotHorizontal}, {hotVertical}, {picture})");
        base.Mouse.HotHorizontal = hotHorizontal;
        base.Mouse.HotVertical = hotVertical;
        base.Mouse.Image = picture;
    }

    /// <summary>
    /// Sets the horizontal and vertical coordinates of the pointer.
    /// </summary>
    /// <param name="horizontalLocation">The horizontal coordinate to assign as the pointer's position.</param>
    /// <param name="verticalLocation">The vertical coordinate to assign as the pointer's position.</param>
    public void AssignMousePosition(ushort horizontalLocation, ushort verticalLocation)
    {
        using JournalScope journal = Processor.Journal.Scope($"AssignMousePosition({horizontalLocation}, {verticalLocation})");
        Owner.Pointer.Horizontal = horizontalLocation;
        Owner.Pointer.Vertical = verticalLocation;
    }

    /// <summary>
    /// Pumps pending messages, then returns and clears the collected mouse clicks.
    /// </summary>
    public ushort TakeMouseClick()
    {
        // Pending messages are pumped first, so events queued since the last call reach Clicks
        // before it is read and cleared.
        Processor.PumpMessages();
        ushort clickMask = Owner.Pointer.Clicks;
        Owner.Pointer.Clicks = 0;
        return clickMask;
    }

    /// <summary>
    /// Draws the current mouse cursor image to the screen at the pointer's position.
    /// </summary>
    /// <remarks>The cursor image and hot spot are determined by the current mouse state.</remarks>
    public void DrawMouseCursor()
    {
        using JournalScope journal = Processor.Journal.Scope("RenderMouseCursor()");
        // PointerShown is still 0 during the draw, so the latch clear inside DrawCursorToScreen
        // has no effect here.
        if (base.Mouse.Image != 0 && base.Owner.Pointer.PointerShown == 0)     //MAKE SURE THERE IS A CURSOR AND IT IS NOT SHOWN YET
        {
            // The hot spot is subtracted in signed arithmetic. A pointer at X 5 with a hot spot of
            // 8 draws the image at -3.
            DrawCursorToScreen(
                (short)((short)Owner.Pointer.Horizontal - (short)base.Mouse.HotHorizontal),                    //HOT-SPOT CORRECTION
                (short)((short)Owner.Pointer.Vertical - (short)base.Mouse.HotVertical),                    //HOT-SPOT CORRECTION
                 base.Mouse.Image);
            base.Owner.Pointer.PointerShown = 1;                    //YES, MOUSE CURSOR IS SHOWN
        }
    }

    /// <summary>
    /// Hides the mouse cursor if it is currently displayed.
    /// </summary>
    /// <remarks>If the cursor is already hidden or no cursor image is present, calling this
    /// method has no effect.</remarks>
    public void BlankMouseCursor()
    {
        using JournalScope journal = Processor.Journal.Scope("BlankMouseCursor()");
        if (base.Mouse.Image != 0 && base.Owner.Pointer.PointerShown != 0)     //MAKE SURE THAT THE MOUSE IS ACTIVE AND HAS BEEN ONSCREEN
        {
            // PointerShown is cleared before the screen is recovered, so the latch clear inside
            // RecoverScreenUnderCursor is skipped.
            base.Owner.Pointer.PointerShown = 0;                        //NO, MOUSE CURSOR IS NOT SHOWN
            RecoverScreenUnderCursor();     //PUT THE SCREEN BACK
        }
    }

    /// <summary>
    /// Refreshes the display screen and restores the current registers and extra segment to their previous
    /// values.
    /// </summary>
    /// <remarks>This method preserves and restores the values of the RegisterAccumulator, RegisterData, and
    /// SegmentExtra registers before and after updating the display.</remarks>
    public void RenewScreen()
    {
        using JournalScope journal = Processor.Journal.Scope("RenewScreen()"); 
        ushort storedRegisterA = Processor.RegisterAccumulator.Word; //SAVE THE CURRENT REGISTERS
        ushort storedRegisterD = Processor.RegisterData.Word;   //SAVE THE CURRENT REGISTERS
        ushort storedSegment = Processor.SegmentExtra.Word;     //SAVE THE CURRENT SEGMENT
        Processor.SegmentExtra.Word = 4096;                      //SET THE REDRAW SEGMENT
        Owner.VideoCard.DrawBufferToScreen();
        Processor.RegisterAccumulator.Word = storedRegisterA; //RESTORE THE REGISTERS
        Processor.RegisterData.Word = storedRegisterD;   //RESTORE THE REGISTERS
        Processor.SegmentExtra.Word = storedSegment;     //RESTORE THE SEGMENT
    }

    /// <summary>
    /// Handles low-level mouse driver events and updates the application's pointer state accordingly.
    /// </summary>
    /// <remarks>This method should be called by the mouse driver whenever relevant events occur, such as
    /// movement or button changes. It updates internal state variables to reflect the current mouse position and
    /// button status.</remarks>
    public void PointerEvent()
    {
        // The driver passes X in RegisterCount, Y in RegisterData, the buttons in RegisterBase and
        // the event mask in the accumulator.
        Processor.SegmentData.Word = 15105;                        //USE THE MOUSE DATA AREA
        Processor.RegisterFrame.Word = Processor.RegisterCount.Word;
        byte shiftCount = Owner.Pointer.ColumnShift;
        Processor.RegisterCount.LowByte = shiftCount;  //SET UP THE SHIFT COUNT
        Processor.RegisterFrame.Word >>= shiftCount;            //SHIFT THE POSITION TO MATCH THE REAL SCREEN DIMENSIONS
        Processor.RegisterCount.Word = Processor.RegisterFrame.Word;
        ushort registerB = Processor.RegisterBase.Word;
        // Button bits are OR-ed into Clicks, so a press between two TakeMouseClick calls is not
        // lost. Buttons holds only the latest state.
        Owner.Pointer.Clicks = (ushort)(Owner.Pointer.Clicks | registerB);          //SET THE CLICK STATE
        Owner.Pointer.Buttons = registerB;          //SET THE BUTTON STATE
        Owner.Pointer.Horizontal = Processor.RegisterCount.Word;                 //SET THE X-Position STATE
        Owner.Pointer.Vertical = Processor.RegisterData.Word;                 //SET THE Y-POSITION STATE
        ushort registerA = Processor.RegisterAccumulator.Word; //GET THE EVENT MASK
        Processor.RegisterFrame.Word = registerA;                     //SAVE THE DATA FOR LATER
        // Bit 0 of the event mask marks movement. The screen is renewed only while the cursor is
        // on.
        if ((registerA & 0x01) != 0 && base.Owner.Pointer.PointerShown != 0) //IF THE POINTER MOVED AND THE CURSOR IS ON, THEN PROCESS THE DATA
        {
            Processor.RegisterAccumulator.LowByte = 2; //SET THE DRIVER FLAG
            // The latch is set to 2 before the screen is renewed. An event arriving during the
            // redraw sees a nonzero latch and skips its own redraw.
            byte registerL = base.Owner.Pointer.RefreshLatch; //GET THE FLAG FROM THE LATCH
            base.Owner.Pointer.RefreshLatch = 2; //SET THE FLAG
            Processor.Scratch.LowByte = registerL;
            Processor.RegisterAccumulator.LowByte = registerL; //RESTORE THE REGISTER
            if (registerL == 0) //IF THE SCREEN IS NOT BEING RENEWED, THEN DO IT
            {
                RenewScreen(); //RENEW THE SCREEN
                base.Owner.Pointer.RefreshLatch = 0; //CLEAR THE LATCH
            }
        }
    }

    /// <summary>
    /// Resolves the address of a hue cycle record by its zero-based index.
    /// </summary>
    /// <param name="cycleIndex">The zero-based index of the hue cycle entry to locate. Must be within the valid range of available cycles.</param>
    /// <returns>A <see cref="ushort"/> containing the address of the specified hue cycle record.</returns>
    private ushort HueCycleRecord(ushort cycleIndex)
    {
        // Record addresses are a word table from offset 2, two bytes per cycle: index 0 is at
        // offset 2 and index 7 at offset 16.
        ushort cycleRecord = Owner.HueCycles.Word((ushort)((cycleIndex * 2) + 2));
        Processor.RegisterBase.Word = cycleRecord;
        return cycleRecord;
    }

    /// <summary>
    /// Transitions the color palette from the current colors to the target colors over a specified number of steps.
    /// </summary>
    /// <param name="steps">The number of steps to use when interpolating between the current and target colors.</param>
    private void FadeToTargetColors(ushort steps)
    {
        PullCurrentColors();    //GRAB FROM THE SCREEN
        FadeColors(steps);        //START THE FADE
        // This wait ends only when clock beats, through AssignColors, count the word at 104 down
        // to zero.
        while (Processor.PullGlobalWord(104) != 0)                        //WAIT UNTIL THE FADE IS DONE
            Processor.Idle();
    }


    /// <summary>
    /// Blends the current and target color tables based on fade progress, writing the interpolated values into
    /// the mixed color table.
    /// </summary>
    /// <remarks>This method temporarily disables interrupts while performing color interpolation.</remarks>
    private void MixFadeColours()
    {
        Processor.DisableInterrupts();
        ushort intensityStepA = Processor.PullGlobalWord(98);
        ushort intensityStepB = Processor.PullGlobalWord(100);
        // The word at 98 is the first color of the batch and the word at 100 is the batch size.
        // The start moves on by the size and wraps within 256 colors. With 256 colors per batch it
        // stays at 0, and every call mixes the whole palette.
        ushort nextStep = (ushort)((intensityStepA + intensityStepB) & 0xFF);
        Processor.EmitGlobalWord(98, nextStep);
        ushort entryOffset = (ushort)(nextStep * 3);
        // The source tables are read at the batch's own colors. The mixed bytes always go from the
        // start of the table at 49158, where AssignColors reads the batch back.
        ushort targetByteOffset = 49158;
        ushort byteCount = (ushort)(intensityStepB * 3);
        ushort highWord = Processor.RegisterData.Word;
        ushort color;
        ushort fractionalPart;
        do
        {
            uint colorResult = 0;
            // The three 768-byte tables sit back to back. Target colors are at 47622, current
            // colors at 48390 and mixed colors at 49158.
            byte currentValue = Processor.PullGlobalByte((ushort)(entryOffset + 48390));
            if (currentValue != 0)
            {
                // The current byte is weighted by the complement of the fade progress at 106 and
                // the target byte by the progress itself. The two weights add up to 65535, so the
                // sum is the blended byte in 16.16 fixed point.
                int product = currentValue * (ushort)~Processor.PullGlobalWord(106);
                colorResult = (uint)product;
                highWord = (ushort)(product >>> 16);
            }
            byte targetValue = Processor.PullGlobalByte((ushort)(entryOffset + 47622));
            color = targetValue;
            if (targetValue != 0)
            {
                uint product = targetValue * (uint)Processor.PullGlobalWord(106);
                colorResult += product;
                color = (ushort)product;
                highWord = (ushort)(product >> 16);
            }
            // The high word is the blended byte, and bit 15 rounds it to the nearest value.
            // Example at progress 32768: current 60 and target 20 give 60*32767 + 20*32768 =
            // 2621380. Its high word is 39 and bit 15 is set, so 40 is written. At progress 65535,
            // target 20 gives 1310700: high word 19 plus the round bit, exactly 20.
            fractionalPart = (ushort)((colorResult >> 16) + ((colorResult >> 15) & 1));
            color = (ushort)((color & 0xFF00) | (fractionalPart & 0xFF));
            Processor.Storage.EmitByte(Processor.SegmentData.Word, targetByteOffset++, (byte)fractionalPart);

            entryOffset++;
            // After each full pass over the 768 palette bytes, the progress word grows by the step
            // at 108. It is held at 65535, so the blend ends exactly on the target colors.
            if (entryOffset >= 3 * 256)
            {
                entryOffset = 0;
                color = Processor.PullGlobalWord(108);
                uint accumulator = (uint)Processor.PullGlobalWord(106) + color;
                Processor.EmitGlobalWord(106, (ushort)accumulator);
                if (accumulator > 65535)
                    Processor.EmitGlobalWord(106, 65535);
            }

            byteCount--;
        }
        while (byteCount != 0);
        Processor.RegisterAccumulator.Word = color;
        Processor.RegisterBase.Word = fractionalPart;
        Processor.RegisterCount.Word = 0;
        Processor.RegisterData.Word = highWord;
        Processor.EnableInterrupts();
    }

    /// <summary>
    /// Clears the pointer latch if the pointer is currently displayed.
    /// </summary>
    /// <remarks>If the pointer is not currently displayed, no action is taken.</remarks>
    private void ClearPointerLatch()
    {
        // The latch is reset only while the pointer is shown; with the pointer hidden it keeps its
        // value.
        if (base.Owner.Pointer.PointerShown != 0)             //IF THE POINTER IS SHOWN, CLEAR THE LATCH
            base.Owner.Pointer.RefreshLatch = 0;         //RESET THE REFRESH LATCH
    }
}
