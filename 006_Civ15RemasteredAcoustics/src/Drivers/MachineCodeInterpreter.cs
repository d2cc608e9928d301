/*
 * Runs 16-bit x86 machine code one instruction at a time over a private 1 MB byte array, and keeps
 * registers and flags in fields. InvokeFar is the entry point: it builds a far-call frame whose
 * return address is a sentinel, then calls Advance until execution reaches that sentinel. Advance
 * strips prefixes and decodes the opcode. Operand work goes through ParseModeRegisterOrMemory,
 * whose decoded fields the r/m read and write helpers then use, and through Arithmetic,
 * ShiftOrRotate and the group helpers, which update the flags. Port traffic goes to the GatePull
 * and GateEmit delegates, and every software interrupt and divide fault goes to Signal, so the
 * host supplies both the hardware and the services. Memory, registers and flags are public so the
 * host can load code, set arguments and read results between calls.
 */
using System;

namespace Civ_1_5_Remastered.Acoustics.Drivers;

/// <summary>
/// An 8086 interpreter for the sound driver code. It covers the instruction subset that the driver
/// needs, and it hands port i/o and software interrupts to delegates.
/// </summary>
public class MachineCodeInterpreter
{
	/// <summary> The full 1MB address space (segment shifted by four, addresses wrap at 20 bits). </summary>
	private readonly byte[] store = new byte[0x100000];

	/// <summary> The eight general-purpose registers: ax cx dx bx sp bp si di. </summary>
	private readonly ushort[] cells = new ushort[8];

	/// <summary> The four segment registers: es cs ss ds. </summary>
	private readonly ushort[] sections = new ushort[4];

	/// <summary> The instruction pointer. </summary>
	private ushort registerInstruction;

	/// <summary>
	/// Each flag is kept as its own bool; FlagSet is the only place where they are packed into, or
	/// unpacked from, the 16-bit word that pushf, popf, lahf, sahf and iret use.
	/// </summary>
	private bool carryBit;
	private bool parityBit;
	private bool auxiliaryBit;
	private bool zeroBit;
	private bool signBit;
	private bool trapBit;
	private bool interruptBit;
	private bool directionBit;
	private bool overflowBit;

	/// <summary> Segment-prefix override for the instruction currently being assembled, or -1. </summary>
	private int sectionReplace = -1;

	/// <summary>
	/// Decoded modrm state that ParseModeRegisterOrMemory shares with the r/m read and write
	/// helpers. It is valid only after that parse, within the same instruction. When modeField is
	/// 3, realDisplacement and realSection are left over from an earlier memory operand.
	/// </summary>
	private int modeField;
	private int registerField;
	private int registerOrMemoryField;
	private ushort realDisplacement;
	private int realSection;

	/// <summary> The hardware, offering port inputs: takes the gate number and answers with the byte. </summary>
	public Func<ushort, byte> GatePull { get; set; } = _ => 0xFF;

	/// <summary> The hardware sink for port outputs: gate number and byte. </summary>
	public Action<ushort, byte> GateEmit { get; set; } = (_, _) => { };

	/// <summary> Invoked when the driver software triggers an interrupt numeral. </summary>
	public Action<MachineCodeInterpreter, byte> Signal { get; set; } = (_, _) => { };


	/// <summary>
	/// Returns the array itself, so the host can load driver code and data and read results in
	/// place, and the interpreter sees those writes directly.
	/// </summary>
	public byte[] Storage => this.store;

	/// <summary>
	/// Each property indexes cells or sections in hardware encoding order, which is the same order
	/// that the reg and r/m fields and the segment prefixes use as indexes.
	/// </summary>
	public ushort RegisterAccumulator { get => this.cells[0]; set => this.cells[0] = value; }
	public ushort RegisterCount { get => this.cells[1]; set => this.cells[1] = value; }
	public ushort RegisterData { get => this.cells[2]; set => this.cells[2] = value; }
	public ushort RegisterBase { get => this.cells[3]; set => this.cells[3] = value; }
	public ushort RegisterStack { get => this.cells[4]; set => this.cells[4] = value; }
	public ushort RegisterFrame { get => this.cells[5]; set => this.cells[5] = value; }
	public ushort RegisterSource { get => this.cells[6]; set => this.cells[6] = value; }
	public ushort RegisterDestination { get => this.cells[7]; set => this.cells[7] = value; }
	public ushort SegmentExtra { get => this.sections[0]; set => this.sections[0] = value; }
	public ushort SegmentCode { get => this.sections[1]; set => this.sections[1] = value; }
	public ushort SegmentStack { get => this.sections[2]; set => this.sections[2] = value; }
	public ushort SegmentData { get => this.sections[3]; set => this.sections[3] = value; }

	/// <summary>
	/// Gives write-only access to the carry flag from outside the class; reading the flag from
	/// outside goes through FlagSet.
	/// </summary>
	public bool CarryMarker { set => this.carryBit = value; }

	/// <summary> A running tally of the instructions carried out. </summary>
	public long CommandTally { get; private set; }

	/// <summary> The flag cluster, in the layout in which it is pushed onto the stack. </summary>
	public ushort FlagSet
	{
		// Bits 1 and 12 to 15 are always set in the result; the nine flag positions follow their
		// bools, and every other bit reads as zero.
		get => (ushort)(0xF002
			| (this.carryBit ? 0x0001 : 0)
			| (this.parityBit ? 0x0004 : 0)
			| (this.auxiliaryBit ? 0x0010 : 0)
			| (this.zeroBit ? 0x0040 : 0)
			| (this.signBit ? 0x0080 : 0)
			| (this.trapBit ? 0x0100 : 0)
			| (this.interruptBit ? 0x0200 : 0)
			| (this.directionBit ? 0x0400 : 0)
			| (this.overflowBit ? 0x0800 : 0));
		// Only the nine flag bit positions are read from the value; all other bits, including the
		// ones the getter forces on, are ignored.
		set
		{
			this.carryBit      = (value & 0x0001) != 0;
			this.parityBit     = (value & 0x0004) != 0;
			this.auxiliaryBit  = (value & 0x0010) != 0;
			this.zeroBit       = (value & 0x0040) != 0;
			this.signBit       = (value & 0x0080) != 0;
			this.trapBit       = (value & 0x0100) != 0;
			this.interruptBit  = (value & 0x0200) != 0;
			this.directionBit  = (value & 0x0400) != 0;
			this.overflowBit   = (value & 0x0800) != 0;
		}
	}

	#region memory addressing

	/// <summary>
	/// The address wraps at 20 bits, so it can roll over. For example, segment 0xFFFF with offset
	/// 0x0010 gives 0xFFFF0 + 0x10 = 0x100000, which masks to 0.
	/// </summary>
	private static int FlatAddress(ushort section, ushort displacement) =>
		((section << 4) + displacement) & 0xFFFFF;

	/// <summary>
	/// Resolves the segment that the last ParseModeRegisterOrMemory chose: the prefix override if
	/// there was one, otherwise DS, or SS for bp-based forms.
	/// </summary>
	private ushort RealSection => this.sections[this.realSection];

	/// <summary>
	/// Used where no modrm byte exists (direct moffs loads and stores, xlat, string sources): DS
	/// unless a segment prefix is active.
	/// </summary>
	private ushort ContentSection => this.sections[this.sectionReplace >= 0 ? this.sectionReplace : 3];

	public byte PullByte(ushort section, ushort displacement) =>
		this.store[FlatAddress(section, displacement)];

	/// <summary>
	/// Words are little-endian. The offset of the high byte wraps within the segment, so a word at
	/// offset 0xFFFF takes its high byte from offset 0 of the same segment.
	/// </summary>
	public ushort PullWord(ushort section, ushort displacement) =>
		(ushort)(this.store[FlatAddress(section, displacement)] |
			(this.store[FlatAddress(section, (ushort)(displacement + 1))] << 8));

	public void EmitByte(ushort section, ushort displacement, byte amount) =>
		this.store[FlatAddress(section, displacement)] = amount;

	public void EmitWord(ushort section, ushort displacement, ushort amount)
	{
		this.store[FlatAddress(section, displacement)] = (byte)amount;
		this.store[FlatAddress(section, (ushort)(displacement + 1))] = (byte)(amount >> 8);
	}

	/// <summary>
	/// Lowers sp before writing, so sp always points at the most recent word. The ushort arithmetic
	/// wraps sp from 0 to 0xFFFE.
	/// </summary>
	public void PutOnStack(ushort amount)
	{
		this.RegisterStack -= 2;
		this.EmitWord(this.SegmentStack, this.RegisterStack, amount);
	}

	/// <summary>
	/// Reads before raising sp, the mirror of PutOnStack; a push followed by a pop leaves sp where
	/// it began.
	/// </summary>
	public ushort TakeFromStack()
	{
		var value = this.PullWord(this.SegmentStack, this.RegisterStack);
		this.RegisterStack += 2;
		return value;
	}

	/// <summary>
	/// Calls a far driver routine: the arguments are pushed last first, and instructions are
	/// executed until the routine's far ret returns to the sentinel address (FFFF:FFF0).
	/// </summary>
	public void InvokeFar(ushort section, ushort displacement, params ushort[] arguments)
	{
		// Pushing from the last argument to the first leaves arguments[0] at the lowest address,
		// just above the four-byte return address, where a far routine finds its first parameter.
		for (var pos = arguments.Length - 1; pos >= 0; pos--)
			this.PutOnStack(arguments[pos]);

		this.PutOnStack(0xFFFF);   // far return segment
		this.PutOnStack(0xFFF0);   // far return offset

		this.SegmentCode = section;
		this.registerInstruction = displacement;

		var before = this.CommandTally;
		// The loop ends only when a far return pops the sentinel into CS:IP. Nothing else checks
		// for completion, so the routine must exit through a far return that uses this frame.
		while (this.SegmentCode != 0xFFFF || this.registerInstruction != 0xFFF0)
		{
			this.Advance();

			// The limit counts Advance calls. A repeated string instruction counts as one, however
			// many times it loops internally.
			if (this.CommandTally - before > 50_000_000)
				throw new InvalidOperationException(
					$"Sound driver doesn't return (stuck at {this.SegmentCode:x4}:{this.registerInstruction:x4})");
		}

		// A plain retf pops only the offset and segment, so the pushed arguments are still on the
		// stack; this line drops them.
		this.RegisterStack += (ushort)(arguments.Length * 2);
	}

	#endregion

	/// <summary>
	/// Executes exactly one instruction, including its prefixes, at CS:IP, and leaves IP at the
	/// next instruction or at a branch target.
	/// </summary>
	public void Advance()
	{
		this.CommandTally++;
		// A segment override applies only to the instruction it prefixes, so it is cleared before
		// each new decode.
		this.sectionReplace = -1;
		// The repeat kind is passed only to TextInstruction. Other opcodes that follow an F2 or F3
		// prefix ignore it.
		var redo = 0;   // 0 = no repeat prefix, 1 = REPNE, 2 = REP/REPE
		var commandBegin = this.registerInstruction;

		byte instruction;
		// Prefix bytes are consumed until a real opcode appears. Several prefixes may stack; if
		// two segment prefixes appear, the later one wins. commandBegin still marks the first
		// prefix byte for error messages.
		while (true)
		{
			instruction = this.ConsumeByte();
			if (instruction == 0x26) this.sectionReplace = 0;
			else if (instruction == 0x2E) this.sectionReplace = 1;
			else if (instruction == 0x36) this.sectionReplace = 2;
			else if (instruction == 0x3E) this.sectionReplace = 3;
			else if (instruction == 0xF2) redo = 1;
			else if (instruction == 0xF3) redo = 2;
			else if (instruction == 0xF0) continue;   // lock prefix, meaningless here
			else break;
		}

		// arithmetic/logic block: 00SSS1DW plus the immediate forms
		if (instruction < 0x40 && (instruction & 0x07) < 0x06)
		{
			// Bits 3 to 5 of these opcodes select the operation passed to Arithmetic: 0 add, 1 or,
			// 2 adc, 3 sbb, 4 and, 5 sub, 6 xor, 7 cmp. For example, 0x2B gives 5 (sub) with form
			// 3 (r16, r/m16). Low bits 6 and 7 in this range are push, pop, prefixes or adjust
			// opcodes, so they are excluded above.
			var action = instruction >> 3;

			// The low three bits choose the operand form. For forms 0 to 3, the direction bit (bit
			// 1) decides whether the result lands in the register or in the r/m operand.
			switch (instruction & 0x07)
			{
				case 0:   // r/m8, r8
					this.ParseModeRegisterOrMemory();
					var assigned = this.Arithmetic(action, this.PullRegisterOrMemoryByte(), this.ObtainByteRegister(this.registerField), false);
					if (action != 7) this.EmitRegisterOrMemoryByte((byte)assigned);
					break;
				case 1:   // r/m16, r16
					this.ParseModeRegisterOrMemory();
					var assignedW = this.Arithmetic(action, this.PullRegisterOrMemoryWord(), this.cells[this.registerField], true);
					if (action != 7) this.EmitRegisterOrMemoryWord((ushort)assignedW);
					break;
				case 2:   // r8, r/m8
					this.ParseModeRegisterOrMemory();
					var assignedB = this.Arithmetic(action, this.ObtainByteRegister(this.registerField), this.PullRegisterOrMemoryByte(), false);
					if (action != 7) this.AssignByteRegister(this.registerField, (byte)assignedB);
					break;
				case 3:   // r16, r/m16
					this.ParseModeRegisterOrMemory();
					var assignedV = this.Arithmetic(action, this.cells[this.registerField], this.PullRegisterOrMemoryWord(), true);
					if (action != 7) this.cells[this.registerField] = (ushort)assignedV;
					break;
				case 4:   // al, imm8
					var assignedD = this.Arithmetic(action, this.ObtainByteRegister(0), this.ConsumeByte(), false);
					if (action != 7) this.AssignByteRegister(0, (byte)assignedD);
					break;
				default:  // ax, imm16
					var assignedE = this.Arithmetic(action, this.RegisterAccumulator, this.ConsumeWord(), true);
					if (action != 7) this.RegisterAccumulator = (ushort)assignedE;
					break;
			}

			// The operation is complete, so the return skips the main switch below, which has no
			// cases for this block.
			return;
		}

		// Push and pop of segment registers come first. Opcode 0x0F has no case and falls through
		// to the unsupported-opcode exception.
		switch (instruction)
		{
			case 0x06: this.PutOnStack(this.SegmentExtra); break;
			case 0x07: this.SegmentExtra = this.TakeFromStack(); break;
			case 0x0E: this.PutOnStack(this.SegmentCode); break;
			case 0x16: this.PutOnStack(this.SegmentStack); break;
			case 0x17: this.SegmentStack = this.TakeFromStack(); break;
			case 0x1E: this.PutOnStack(this.SegmentData); break;
			case 0x1F: this.SegmentData = this.TakeFromStack(); break;

			// decimal adjust after addition
			case 0x27:
			{
				// AL is held in an int so that adding 6 and then 0x60 can exceed a byte before the
				// final store. For example, AL 0x9A: the low nibble A is above 9, so AL becomes
				// 0xA0 and aux is set; 0xA0 is above 0x9F, so it becomes 0x100 and carry is set;
				// the stored byte is 0x00 and the zero flag is set.
				int al = this.ObtainByteRegister(0);
				var priorCarry = this.carryBit;
				if ((al & 0x0F) > 9 || this.auxiliaryBit)
				{
					al += 6;
					this.auxiliaryBit = true;
				}
				if (al > 0x9F || priorCarry)
				{
					al += 0x60;
					this.carryBit = true;
				}
				this.AssignByteRegister(0, (byte)al);
				this.AssignSignZeroParity(al, false);
			} break;

			// decimal adjust after subtraction
			case 0x2F:
			{
				int al = this.ObtainByteRegister(0);
				var priorCarry = this.carryBit;
				if ((al & 0x0F) > 9 || this.auxiliaryBit)
				{
					al -= 6;
					this.auxiliaryBit = true;
				}
				if (al > 0x9F || priorCarry)
				{
					al -= 0x60;
					this.carryBit = true;
				}
				this.AssignByteRegister(0, (byte)al);
				this.AssignSignZeroParity(al, false);
			} break;

			// ASCII adjust after addition/subtraction
			case 0x37:
			// AAA and AAS share this code; the opcode only picks the sign of the adjustment. For
			// example, AAA with AL 0x0F and AH 0 yields AL 0x15 and AH 1; masking the low nibble
			// leaves AX 0x0105.
			case 0x3F:
			{
				int al = this.ObtainByteRegister(0);
				int ah = this.ObtainByteRegister(4);
				if ((al & 0x0F) > 9 || this.auxiliaryBit)
				{
					al = instruction == 0x37 ? al + 6 : al - 6;
					ah = instruction == 0x37 ? ah + 1 : ah - 1;
					this.carryBit = this.auxiliaryBit = true;
				}
				else this.carryBit = this.auxiliaryBit = false;
				// Only the low nibble of AL survives, and AH is masked to a byte in case the
				// decrement went below zero.
				this.RegisterAccumulator = (ushort)(((ah & 0xFF) << 8) | (al & 0x0F));
			} break;

			// The remaining opcodes are matched by range first (inc, dec, push, pop, jcc, xchg,
			// mov imm), where the low three bits pick the register; single opcodes are matched
			// afterward.
			default:
			{
				// inc/dec register

				if (instruction >= 0x40 && instruction <= 0x47)
				{
					// Increase keeps the carry flag, unlike add; the register index follows the
					// encoding order ax, cx, dx, bx, sp, bp, si, di.
					this.cells[instruction & 7] = (ushort)this.Increase(this.cells[instruction & 7], true);
					break;
				}

				if (instruction >= 0x48 && instruction <= 0x4F)
				{
					this.cells[instruction & 7] = (ushort)this.Decrease(this.cells[instruction & 7], true);
					break;
				}

				if (instruction >= 0x50 && instruction <= 0x57)
				{
					// The register is read before PutOnStack lowers sp, so push sp stores the
					// value sp had before the push.
					var pushedValue = this.cells[instruction & 7];
					this.PutOnStack(pushedValue);
					break;
				}

				if (instruction >= 0x58 && instruction <= 0x5F)
				{
					// The assignment happens after TakeFromStack has raised sp, so for pop sp the
					// popped word replaces the raised sp.
					this.cells[instruction & 7] = this.TakeFromStack();
					break;
				}

				// conditional jumps, short

				if (instruction >= 0x70 && instruction <= 0x7F)
				{
					// The displacement is signed and relative to IP after this byte. For example,
					// 75 FE at offset 0x100 leaves IP at 0x102, and 0x102 - 2 branches back to
					// 0x100.
					var displacement = (sbyte)this.ConsumeByte();

					if (this.TestCondition(instruction & 0x0F))
						this.registerInstruction = (ushort)(this.registerInstruction + displacement);
					break;
				}

				// xchg between ax and a register

				if (instruction >= 0x91 && instruction <= 0x97)
				{
					// Opcode 0x90 would be xchg ax, ax; it is left to the nop case below, so this
					// range starts at 0x91.
					var swap = this.RegisterAccumulator;
					this.RegisterAccumulator = this.cells[instruction & 7];
					this.cells[instruction & 7] = swap;
					break;
				}

				// mov register, immediate

				if (instruction >= 0xB0 && instruction <= 0xB7)
				{
					// Indexes 0 to 3 write the low bytes al, cl, dl, bl and indexes 4 to 7 write
					// the high bytes ah, ch, dh, bh. For example, opcode B4 gives index 4, which
					// is ah.
					this.AssignByteRegister(instruction & 7, this.ConsumeByte());
					break;
				}

				if (instruction >= 0xB8 && instruction <= 0xBF)
				{
					this.cells[instruction & 7] = this.ConsumeWord();
					break;
				}

				switch (instruction)
				{
					case 0x60:   // pusha
					{
						// The sp value saved here is the one from before any of the eight pushes;
						// the pushes lower sp by 16 in total.
						var stackResidual = this.RegisterStack;
						this.PutOnStack(this.RegisterAccumulator);
						this.PutOnStack(this.RegisterCount);
						this.PutOnStack(this.RegisterData);
						this.PutOnStack(this.RegisterBase);
						this.PutOnStack(stackResidual);
						this.PutOnStack(this.RegisterFrame);
						this.PutOnStack(this.RegisterSource);
						this.PutOnStack(this.RegisterDestination);
					} break;

					case 0x61:   // popa, ignoring the value stored for sp
					{
						this.RegisterDestination = this.TakeFromStack();
						this.RegisterSource = this.TakeFromStack();
						this.RegisterFrame = this.TakeFromStack();
						// The saved sp word is popped and discarded, so sp still ends 16 bytes
						// higher, which undoes pusha.
						this.TakeFromStack();   // sp
						this.RegisterBase = this.TakeFromStack();
						this.RegisterData = this.TakeFromStack();
						this.RegisterCount = this.TakeFromStack();
						this.RegisterAccumulator = this.TakeFromStack();
					} break;

					case 0x68: this.PutOnStack(this.ConsumeWord()); break;
					// The immediate byte is sign-extended before the push. For example, 0xFF
					// pushes 0xFFFF and 0x7F pushes 0x007F.
					case 0x6A: this.PutOnStack((ushort)(sbyte)this.ConsumeByte()); break;

					// immediate groups

					case 0x80:
					// In the immediate group the reg field, not the opcode, selects the Arithmetic
					// operation. The immediate is read only after ParseModeRegisterOrMemory has
					// consumed the modrm byte and any displacement, because it follows them in the
					// instruction stream.
					case 0x82:
					{
						this.ParseModeRegisterOrMemory();
						var assigned = this.Arithmetic(this.registerField, this.PullRegisterOrMemoryByte(), this.ConsumeByte(), false);
						if (this.registerField != 7) this.EmitRegisterOrMemoryByte((byte)assigned);
					} break;

					case 0x81:
					{
						this.ParseModeRegisterOrMemory();
						var assigned = this.Arithmetic(this.registerField, this.PullRegisterOrMemoryWord(), this.ConsumeWord(), true);
						if (this.registerField != 7) this.EmitRegisterOrMemoryWord((ushort)assigned);
					} break;

					case 0x83:
					{
						this.ParseModeRegisterOrMemory();
						// The byte immediate is sign-extended to 16 bits. For example, add with
						// 0xFE adds 0xFFFE: a value of 5 becomes 0x10003, which masks to 3 with
						// carry set, which is the same as subtracting 2.
						var assigned = this.Arithmetic(this.registerField, this.PullRegisterOrMemoryWord(), (ushort)(sbyte)this.ConsumeByte(), true);
						if (this.registerField != 7) this.EmitRegisterOrMemoryWord((ushort)assigned);
					} break;

					// test

					case 0x84:
					{
						this.ParseModeRegisterOrMemory();
						// Action 4 is and. The result is discarded, so only the flags change.
						this.Arithmetic(4, this.PullRegisterOrMemoryByte(), this.ObtainByteRegister(this.registerField), false);
					} break;

					case 0x85:
					{
						this.ParseModeRegisterOrMemory();
						this.Arithmetic(4, this.PullRegisterOrMemoryWord(), this.cells[this.registerField], true);
					} break;

					// xchg with r/m

					case 0x86:
					{
						this.ParseModeRegisterOrMemory();
						// The old r/m value is captured before it is overwritten so that the
						// register can receive it.
						var previous = this.PullRegisterOrMemoryByte();
						this.EmitRegisterOrMemoryByte(this.ObtainByteRegister(this.registerField));
						this.AssignByteRegister(this.registerField, previous);
					} break;

					case 0x87:
					{
						this.ParseModeRegisterOrMemory();
						var previous = this.PullRegisterOrMemoryWord();
						this.EmitRegisterOrMemoryWord(this.cells[this.registerField]);
						this.cells[this.registerField] = previous;
					} break;

					// mov

					case 0x88:
					{
						this.ParseModeRegisterOrMemory();
						this.EmitRegisterOrMemoryByte(this.ObtainByteRegister(this.registerField));
					} break;

					case 0x89:
					{
						this.ParseModeRegisterOrMemory();
						this.EmitRegisterOrMemoryWord(this.cells[this.registerField]);
					} break;

					case 0x8A:
					{
						this.ParseModeRegisterOrMemory();
						this.AssignByteRegister(this.registerField, this.PullRegisterOrMemoryByte());
					} break;

					case 0x8B:
					{
						this.ParseModeRegisterOrMemory();
						this.cells[this.registerField] = this.PullRegisterOrMemoryWord();
					} break;

					case 0x8C:
					{
						this.ParseModeRegisterOrMemory();
						// Only two bits of the reg field are used, so reg values 4 to 7 select es,
						// cs, ss, ds again.
						this.EmitRegisterOrMemoryWord(this.sections[this.registerField & 3]);
					} break;

					// lea

					case 0x8D:
					{
						this.ParseModeRegisterOrMemory();
						// Stores the computed offset without reading memory; the segment plays no
						// part.
						this.cells[this.registerField] = this.realDisplacement;
					} break;

					case 0x8E:
					{
						this.ParseModeRegisterOrMemory();
						// A load into cs through this form is also possible, and it changes where
						// the next instruction is fetched from.
						this.sections[this.registerField & 3] = this.PullRegisterOrMemoryWord();
					} break;

					case 0x8F:
					{
						this.ParseModeRegisterOrMemory();
						this.EmitRegisterOrMemoryWord(this.TakeFromStack());
					} break;

					case 0x90: break;   // nop

					// cbw

					case 0x98:
					{
						// The cast to sbyte and then to ushort sign-extends the byte. For example,
						// AL 0x80 gives AX 0xFF80.
						this.RegisterAccumulator = (ushort)(sbyte)this.ObtainByteRegister(0);
					} break;

					// cwd

					case 0x99:
					{
						// DX becomes the sign extension of AX, either all ones or zero, which
						// prepares DX:AX for a signed word division.
						this.RegisterData = (this.RegisterAccumulator & 0x8000) != 0 ? (ushort)0xFFFF : (ushort)0;
					} break;

					// call far

					case 0x9A:
					{
						// Operand order in the instruction is offset first, then segment.
						var invocation = this.ConsumeWord();
						var destination = this.ConsumeWord();

						// CS is pushed before IP, and IP already points past the five operand
						// bytes, so a later retf pops IP and then CS and continues after this
						// call.
						this.PutOnStack(this.SegmentCode);
						this.PutOnStack(this.registerInstruction);
						this.SegmentCode = destination;
						this.registerInstruction = invocation;
					} break;

					case 0x9B: break;   // wait

					// pushf/popf

					case 0x9C:
					{
						this.PutOnStack(this.FlagSet);
					} break;

					case 0x9D:
					{
						this.FlagSet = this.TakeFromStack();
					} break;

					// sahf/lahf

					case 0x9E:
					{
						// Only the low flag byte (carry, parity, aux, zero, sign) comes from AH.
						// The high byte is passed through the getter and setter unchanged.
						this.FlagSet = (ushort)((this.FlagSet & 0xFF00) | this.ObtainByteRegister(4));
					} break;

					case 0x9F:
					{
						// Bit 1 is always set in the byte given to AH, because the FlagSet getter
						// forces it on.
						this.AssignByteRegister(4, (byte)this.FlagSet);
					} break;

					// moffs

					case 0xA0:
					{
						// The 16-bit address follows the opcode directly, with no modrm byte. The
						// segment is DS unless a prefix overrides it.
						this.AssignByteRegister(0, this.PullByte(this.ContentSection, this.ConsumeWord()));
					} break;

					case 0xA1:
					{
						this.RegisterAccumulator = this.PullWord(this.ContentSection, this.ConsumeWord());
					} break;

					case 0xA2:
					{
						this.EmitByte(this.ContentSection, this.ConsumeWord(), this.ObtainByteRegister(0));
					} break;

					case 0xA3:
					{
						this.EmitWord(this.ContentSection, this.ConsumeWord(), this.RegisterAccumulator);
					} break;

					// test al/ax with immediate

					case 0xA8:
					{
						this.Arithmetic(4, this.ObtainByteRegister(0), this.ConsumeByte(), false);
					} break;

					case 0xA9:
					{
						this.Arithmetic(4, this.RegisterAccumulator, this.ConsumeWord(), true);
					} break;

					case 0xA4:
					case 0xA5:
					case 0xA6:
					case 0xA7:
					case 0xAA:
					case 0xAB:
					case 0xAC:
					case 0xAD:
					case 0xAE:
					case 0xAF:
					{
						// The whole string operation, including every repetition under a prefix,
						// runs inside this single Advance call.
						this.TextInstruction(instruction, redo);
					} break;

					// shift/rotate groups

					case 0xC0:
					case 0xC1:
					{
						this.ParseModeRegisterOrMemory();
						var is16Bit = instruction == 0xC1;
						var value = is16Bit ? this.PullRegisterOrMemoryWord() : this.PullRegisterOrMemoryByte();
						// The shift count is fetched after the modrm byte and any displacement,
						// because it follows them in the instruction stream.
						var amount = this.ConsumeByte();   // the 80186/V20+ immediate form of this opcode
						var assigned = this.ShiftOrRotate(this.registerField, value, amount, is16Bit);
						if (is16Bit) this.EmitRegisterOrMemoryWord((ushort)assigned);
						else this.EmitRegisterOrMemoryByte((byte)assigned);
					} break;

					// ret near with imm16

					case 0xC2:
					{
						// The immediate is read before the pop because it is part of this
						// instruction. After IP is popped, the immediate is added to sp to drop
						// the callee's arguments. For example, ret 4 removes two words.
						var removed = this.ConsumeWord();
						this.registerInstruction = this.TakeFromStack();
						this.RegisterStack += removed;
					} break;

					case 0xC3:
					{
						this.registerInstruction = this.TakeFromStack();
					} break;

					// les, lds

					case 0xC4:
					case 0xC5:
					{
						this.ParseModeRegisterOrMemory();
						// Loads a far pointer: the offset word goes to the register, and the word
						// two bytes later goes to ES (C4) or DS (C5).
						this.cells[this.registerField] = this.PullWord(this.RealSection, this.realDisplacement);
						if (instruction == 0xC4) this.SegmentExtra = this.PullWord(this.RealSection, (ushort)(this.realDisplacement + 2));
						else this.SegmentData = this.PullWord(this.RealSection, (ushort)(this.realDisplacement + 2));
					} break;

					// mov r/m, immediate

					case 0xC6:
					{
						this.ParseModeRegisterOrMemory();
						this.EmitRegisterOrMemoryByte(this.ConsumeByte());
					} break;

					case 0xC7:
					{
						this.ParseModeRegisterOrMemory();
						this.EmitRegisterOrMemoryWord(this.ConsumeWord());
					} break;

					case 0xC8:   // enter (processed as push bp, mov bp sp, sub sp)
					{
						// Only the first frame-size operand is applied. For example, enter 8,0
						// pushes bp, copies sp into bp, and then lowers sp by 8.
						var allocation = this.ConsumeWord();
						// The nesting byte must still be consumed to keep IP aligned, even though
						// its value is not used.
						this.ConsumeByte();   // nesting level, ignored

						this.PutOnStack(this.RegisterFrame);
						this.RegisterFrame = this.RegisterStack;
						this.RegisterStack -= allocation;
					} break;

					case 0xC9:   // leave
					{
						// Leave undoes enter: sp returns to the frame base, and then the caller's
						// bp is popped from there.
						this.RegisterStack = this.RegisterFrame;
						this.RegisterFrame = this.TakeFromStack();
					} break;

					// ret far with imm16

					case 0xCA:
					{
						// This is the far variant: it pops IP, then CS, then drops the given
						// number of extra bytes.
						var removed = this.ConsumeWord();
						this.registerInstruction = this.TakeFromStack();
						this.SegmentCode = this.TakeFromStack();
						this.RegisterStack += removed;
					} break;

					case 0xCB:
					{
						this.registerInstruction = this.TakeFromStack();
						this.SegmentCode = this.TakeFromStack();
					} break;

					// Each interrupt source (int 3, int n, into, divide faults) only calls Signal.
					// The interpreter itself pushes nothing and leaves CS:IP just past the
					// instruction, so the delegate decides what the interrupt does.
					case 0xCC: this.RaiseInterrupt(3); break;
					case 0xCD: this.RaiseInterrupt(this.ConsumeByte()); break;
					// into raises interrupt 4 only when the overflow flag is set; otherwise it
					// does nothing.
					case 0xCE: if (this.overflowBit) this.RaiseInterrupt(4); break;

					case 0xCF:   // iret
					{
						// Pops in the order IP, CS, flags, which is the reverse of the order a
						// hardware interrupt frame is pushed in.
						this.registerInstruction = this.TakeFromStack();
						this.SegmentCode = this.TakeFromStack();
						this.FlagSet = this.TakeFromStack();
					} break;

					// shift/rotate groups

					case 0xD0:
					case 0xD1:
					case 0xD2:
					case 0xD3:
					{
						this.ParseModeRegisterOrMemory();
						var is16Bit = (instruction & 1) != 0;
						// Opcodes D0 and D1 shift by 1; D2 and D3 use CL as the count, which
						// ShiftOrRotate reduces modulo 32.
						var amount = instruction < 0xD2 ? 1 : this.ObtainByteRegister(1);   // cl
						var value = is16Bit ? this.PullRegisterOrMemoryWord() : this.PullRegisterOrMemoryByte();
						var assigned = this.ShiftOrRotate(this.registerField, value, amount, is16Bit);
						if (is16Bit) this.EmitRegisterOrMemoryWord((ushort)assigned);
						else this.EmitRegisterOrMemoryByte((byte)assigned);
					} break;

					// aam, aad

					case 0xD4:
					{
						// A zero divisor raises interrupt 0 before any division happens, so AX is
						// left unchanged.
						var divisor = this.ConsumeByte();
						if (divisor == 0)
						{
							this.RaiseInterrupt(0);
							break;
						}
						var al = this.ObtainByteRegister(0);
						// AH gets the quotient and AL the remainder. For example, with divisor 10
						// and AL 0x2F (47), AH is 4, AL is 7, and AX is 0x0407.
						this.RegisterAccumulator = (ushort)((al / divisor << 8) | (al % divisor));
						this.AssignSignZeroParity(this.RegisterAccumulator & 0xFF, false);
					} break;

					case 0xD5:
					{
						var base2 = this.ConsumeByte();
						// The result is AL + AH * base, masked to a byte, and writing only that
						// byte to AX clears AH. For example, AH 4, AL 7 and base 10 give 47, so AX
						// becomes 0x002F.
						var outcome = (this.ObtainByteRegister(0) + (this.ObtainByteRegister(4) * base2)) & 0xFF;
						this.RegisterAccumulator = (ushort)outcome;
						this.AssignSignZeroParity(outcome, false);
					} break;

					// salc

					case 0xD6:
					{
						// AL is filled from carry: 0xFF when carry is set, 0 when it is clear. No
						// flags change.
						this.AssignByteRegister(0, (byte)(this.carryBit ? 0xFF : 0));
					} break;

					// xlat

					case 0xD7:
					{
						// The table starts at BX and AL is the index; the sum wraps at 16 bits.
						// For example, BX 0x200 with AL 5 reads the byte at DS:0x205.
						this.AssignByteRegister(0, this.PullByte(this.ContentSection, (ushort)(this.RegisterBase + this.ObtainByteRegister(0))));
					} break;

					// escape instructions for a coprocessor these processors don't have: modrm is skipped

					case 0xD8:
					case 0xD9:
					case 0xDA:
					case 0xDB:
					case 0xDC:
					case 0xDD:
					case 0xDE:
					case 0xDF:
					{
						// Parsing the modrm byte consumes it and any displacement, so IP moves
						// past the whole instruction while nothing else happens.
						this.ParseModeRegisterOrMemory();
					} break;

					// loopne, loope, loop

					case 0xE0:
					case 0xE1:
					case 0xE2:
					{
						var displacement = (sbyte)this.ConsumeByte();
						// CX is decremented before the test and no flags change. Starting with CX
						// 0 wraps it to 0xFFFF, so a plain loop then runs 65536 times.
						this.RegisterCount--;

						// E2 tests only CX; E1 also requires the zero flag set; E0 requires it
						// clear.
						var branch = this.RegisterCount != 0
							&& (instruction == 0xE2 || (instruction == 0xE1 ? this.zeroBit : !this.zeroBit));

						if (branch)
							this.registerInstruction = (ushort)(this.registerInstruction + displacement);
					} break;

					// jcxz

					case 0xE3:
					{
						var displacement = (sbyte)this.ConsumeByte();
						// Unlike loop, jcxz does not decrement CX; it only tests it.
						if (this.RegisterCount == 0)
							this.registerInstruction = (ushort)(this.registerInstruction + displacement);
					} break;

					// port i/o, routed through the gate delegates

					case 0xE4:
					{
						this.AssignByteRegister(0, this.GatePull((ushort)this.ConsumeByte()));
					} break;

					case 0xE5:
					{
						var gate = this.ConsumeByte();
						// A word read is two byte reads from consecutive ports, low byte first.
						// The writes below use the same order.
						this.RegisterAccumulator = (ushort)(this.GatePull(gate) | (this.GatePull((ushort)(gate + 1)) << 8));
					} break;

					case 0xE6:
					{
						this.GateEmit((ushort)this.ConsumeByte(), this.ObtainByteRegister(0));
					} break;

					case 0xE7:
					{
						var gate = this.ConsumeByte();
						this.GateEmit(gate, (byte)this.RegisterAccumulator);
						this.GateEmit((ushort)(gate + 1), (byte)(this.RegisterAccumulator >> 8));
					} break;

					// calls and jumps

					case 0xE8:
					{
						// The 16-bit displacement is added to the IP after the operand, and ushort
						// wrap makes large values act as negative. The pushed return address is
						// that same post-operand IP.
						var displacement = this.ConsumeWord();
						this.PutOnStack(this.registerInstruction);
						this.registerInstruction += displacement;
					} break;

					case 0xE9:
					{
						var displacement = this.ConsumeWord();
						this.registerInstruction += displacement;
					} break;

					case 0xEA:
					{
						var destination = this.ConsumeWord();
						// The offset is read first and the segment second, matching the order of
						// the operands in the instruction.
						this.SegmentCode = this.ConsumeWord();
						this.registerInstruction = destination;
					} break;

					case 0xEB:
					{
						var displacement = (sbyte)this.ConsumeByte();
						this.registerInstruction = (ushort)(this.registerInstruction + displacement);
					} break;

					case 0xEC:
					{
						this.AssignByteRegister(0, this.GatePull(this.RegisterData));
					} break;

					case 0xED:
					{
						this.RegisterAccumulator = (ushort)(this.GatePull(this.RegisterData) | (this.GatePull((ushort)(this.RegisterData + 1)) << 8));
					} break;

					case 0xEE:
					{
						this.GateEmit(this.RegisterData, this.ObtainByteRegister(0));
					} break;

					case 0xEF:
					{
						this.GateEmit(this.RegisterData, (byte)this.RegisterAccumulator);
						this.GateEmit((ushort)(this.RegisterData + 1), (byte)(this.RegisterAccumulator >> 8));
					} break;

					// hlt only moves IP past the opcode. No waiting happens, and no interrupt is
					// checked.
					case 0xF4: break;   // hlt, treated as nothing to wait for
					case 0xF5: this.carryBit = !this.carryBit; break;

					// unary group: test/not/neg/mul/imul/div/idiv

					case 0xF6:
					case 0xF7:
					{
						// The opcode's low bit chooses word or byte width; the reg field chooses
						// the operation inside ThirdOpcodeGroup.
						this.ThirdOpcodeGroup(instruction == 0xF7);
					} break;

					case 0xF8: this.carryBit = false; break;
					case 0xF9: this.carryBit = true; break;
					case 0xFA: this.interruptBit = false; break;
					case 0xFB: this.interruptBit = true; break;
					case 0xFC: this.directionBit = false; break;
					case 0xFD: this.directionBit = true; break;

					case 0xFE:
					{
						this.ParseModeRegisterOrMemory();
						// Only reg values 0 (inc) and 1 (dec) exist for byte operands here. Any
						// other value throws, using the instruction start for the error position.
						if (this.registerField == 0) this.EmitRegisterOrMemoryByte((byte)this.Increase(this.PullRegisterOrMemoryByte(), false));
						else if (this.registerField == 1) this.EmitRegisterOrMemoryByte((byte)this.Decrease(this.PullRegisterOrMemoryByte(), false));
						else throw this.UnsupportedOpcode(commandBegin, instruction);
					} break;

					case 0xFF:   // group five
					{
						// commandBegin and the opcode are passed along so that the
						// unsupported-form exception can report where the instruction began.
						this.FifthOpcodeGroup(commandBegin, instruction);
					} break;

					default:
						// Any opcode that no case above handles stops execution with an exception;
						// no instruction is skipped silently.
						throw this.UnsupportedOpcode(commandBegin, instruction);
				}
			} break;
		}
	}

	#region helpers

	/// <summary>
	/// Instruction bytes are fetched from CS:IP, and IP wraps at 16 bits within the code segment.
	/// </summary>
	private byte ConsumeByte()
	{
		var value = this.PullByte(this.SegmentCode, this.registerInstruction);
		this.registerInstruction++;
		return value;
	}

	private ushort ConsumeWord()
	{
		var value = this.PullWord(this.SegmentCode, this.registerInstruction);
		this.registerInstruction += 2;
		return value;
	}

	/// <summary>
	/// Logical operations clear carry, overflow and aux, then take sign, zero and parity from the
	/// result.
	/// </summary>
	private void AssignLogicFlags(int outcome, bool term)
	{
		this.carryBit = false;
		this.overflowBit = false;
		this.auxiliaryBit = false;
		this.AssignSignZeroParity(outcome, term);
	}

	private void AssignSignZeroParity(int outcome, bool term)
	{
		// Zero and sign follow the operand width. Parity always looks at the low byte only, even
		// for word results.
		var mask = term ? 0xFFFF : 0xFF;
		this.zeroBit = (outcome & mask) == 0;
		this.signBit = (outcome & (term ? 0x8000 : 0x80)) != 0;
		this.parityBit = EvenParity(outcome);
	}

	/// <summary>
	/// Folds the byte onto itself with XOR so that bit 0 ends up holding the parity of all eight
	/// bits. For example, 0x03 folds to 0x03, 0x03, then 0x02, so bit 0 is 0 and the result is
	/// true: two set bits, even parity.
	/// </summary>
	private static bool EvenParity(int amount)
	{
		amount &= 0xFF;
		amount ^= amount >> 4;
		amount ^= amount >> 2;
		amount ^= amount >> 1;
		return (amount & 1) == 0;
	}

	/// <summary>
	/// Indexes 0 to 3 are the low bytes of ax, cx, dx, bx; indexes 4 to 7 are the high bytes of the
	/// same words. For example, index 5 selects the high byte of cx.
	/// </summary>
	private byte ObtainByteRegister(int ordinal)
	{
		var value = this.cells[ordinal & 3];
		return (byte)(ordinal < 4 ? value : value >> 8);
	}

	/// <summary>
	/// Only the addressed half of the word changes; the other byte is preserved by the mask.
	/// </summary>
	private void AssignByteRegister(int ordinal, byte amount)
	{
		var field = ordinal & 3;
		if (ordinal < 4) this.cells[field] = (ushort)((this.cells[field] & 0xFF00) | amount);
		else this.cells[field] = (ushort)((this.cells[field] & 0x00FF) | (amount << 8));
	}

	/// <summary>
	/// Decodes the modrm byte (and the optional address displacement) of one instruction, leaving
	/// the resulting location in realDisplacement and realSection.
	/// </summary>
	private void ParseModeRegisterOrMemory()
	{
		// The modrm byte is split into mod (bits 6 and 7), reg (bits 3 to 5) and r/m (bits 0 to
		// 2). For example, 0x46 gives mod 1, reg 0 and r/m 6.
		var marker = this.ConsumeByte();
		this.modeField = marker >> 6;
		this.registerField = (marker >> 3) & 7;
		this.registerOrMemoryField = marker & 7;

		// For register operands, realDisplacement and realSection keep their earlier values, so
		// the register-form helpers must not use them.
		if (this.modeField == 3) return;   // a register operand, no memory at all

		// Index 3 is DS in the sections order, which is the default segment for memory operands.
		var section = 3;
		int displacement;

		switch (this.registerOrMemoryField)
		{
			case 0: displacement = this.RegisterBase + this.RegisterSource; break;
			case 1: displacement = this.RegisterBase + this.RegisterDestination; break;
			// Forms that use bp as a base default to SS, index 2.
			case 2: displacement = this.RegisterFrame + this.RegisterSource; section = 2; break;
			case 3: displacement = this.RegisterFrame + this.RegisterDestination; section = 2; break;
			case 4: displacement = this.RegisterSource; break;
			case 5: displacement = this.RegisterDestination; break;
			case 6:
				// With mod 0, r/m 6 is a direct 16-bit address in DS. With mod 1 or 2 it means bp
				// plus a displacement in SS.
				if (this.modeField == 0) displacement = this.ConsumeWord();
				else { displacement = this.RegisterFrame; section = 2; }
				break;
			default: displacement = this.RegisterBase; break;
		}

		// Mod 1 adds a sign-extended byte and mod 2 a full word, and the sum is truncated to 16
		// bits below. For example, with modrm 0x46 and displacement byte 0xFE, the operand is
		// SS:bp-2.
		if (this.modeField == 1) displacement += (sbyte)this.ConsumeByte();
		else if (this.modeField == 2) displacement += this.ConsumeWord();

		this.realDisplacement = (ushort)displacement;
		// A segment prefix overrides even the SS default of bp-based forms.
		this.realSection = this.sectionReplace >= 0 ? this.sectionReplace : section;
	}

	/// <summary>
	/// These four accessors pick a register or memory from modeField, so they are correct only
	/// after ParseModeRegisterOrMemory has run for the current instruction.
	/// </summary>
	private byte PullRegisterOrMemoryByte() =>
		this.modeField == 3 ? this.ObtainByteRegister(this.registerOrMemoryField) : this.PullByte(this.RealSection, this.realDisplacement);

	private ushort PullRegisterOrMemoryWord() =>
		this.modeField == 3 ? this.cells[this.registerOrMemoryField] : this.PullWord(this.RealSection, this.realDisplacement);

	/// <summary>
	/// In register form the r/m field is a byte-register index, so values 4 to 7 write ah, ch, dh,
	/// bh.
	/// </summary>
	private void EmitRegisterOrMemoryByte(byte amount)
	{
		if (this.modeField == 3) this.AssignByteRegister(this.registerOrMemoryField, amount);
		else this.EmitByte(this.RealSection, this.realDisplacement, amount);
	}

	private void EmitRegisterOrMemoryWord(ushort amount)
	{
		if (this.modeField == 3) this.cells[this.registerOrMemoryField] = amount;
		else this.EmitWord(this.RealSection, this.realDisplacement, amount);
	}

	/// <summary>
	/// Carries out one of the eight arithmetic/logic operations, updating the flags, and yields
	/// the value that occupies the target (cmp only sets flags and gives back the left operand).
	/// </summary>
	private int Arithmetic(int action, int left, int right, bool term)
	{
		// Operands arrive as non-negative ints below the mask, so results outside 0 to mask signal
		// a carry or borrow.
		var mask = term ? 0xFFFF : 0xFF;
		var sign = term ? 0x8000 : 0x80;
		int outcome;

		switch (action)
		{
			case 0:
			case 2:
			{
				// Action 2 is adc, which adds the incoming carry; action 0 (add) adds nothing.
				var carry = action == 2 && this.carryBit ? 1 : 0;
				outcome = left + right + carry;

				// A carry out of the top bit shows up as a value above the mask.
				this.carryBit = outcome > mask;
				// Aux is the carry out of bit 3, found by comparing bit 4 of the operands with bit
				// 4 of the result.
				this.auxiliaryBit = ((left ^ right ^ outcome) & 0x10) != 0;
				// Overflow is set when both operands have the same sign and the result's sign
				// differs. For example, byte 0x7F + 0x01 = 0x80 sets overflow, sign and aux, with
				// no carry.
				this.overflowBit = ((~(left ^ right) & (left ^ outcome) & sign) != 0);
				this.AssignSignZeroParity(outcome, term);

				return outcome & mask;
			}

			case 3:
			case 5:
			case 7:   // cmp is a subtraction that discards its outcome
			{
				// Action 3 is sbb, which also subtracts the incoming carry; sub and cmp subtract
				// nothing extra.
				var borrow = action == 3 && this.carryBit ? 1 : 0;
				outcome = left - right - borrow;

				// A borrow makes the int result negative. For example, byte 0x00 - 0x01 = -1 sets
				// carry, and the masked result is 0xFF.
				this.carryBit = outcome < 0;
				this.auxiliaryBit = ((left ^ right ^ outcome) & 0x10) != 0;
				// Overflow is set when the operands differ in sign and the result's sign differs
				// from the left operand's.
				this.overflowBit = (((left ^ right) & (left ^ outcome) & sign) != 0);
				this.AssignSignZeroParity(outcome, term);

				// cmp returns the left operand unchanged, which matters only to callers that would
				// store the result, and none do for action 7.
				return action == 7 ? left : outcome & mask;
			}

			case 1:
				outcome = left | right;
				break;
			case 4:
				outcome = left & right;
				break;
			// Every other action has been handled above, so only 6 (xor) reaches this default.
			default:
				outcome = left ^ right;
				break;
		}

		this.AssignLogicFlags(outcome, term);
		return outcome & mask;
	}

	/// <summary>Inc/dec family, leaving the carry flag untouched, as real hardware does.</summary>
	private int Increase(int amount, bool term)
	{
		// Carry is saved and restored around the add or subtract, so inc and dec change only
		// overflow, aux, sign, zero and parity.
		var carry = this.carryBit;
		var outcome = this.Arithmetic(0, amount, 1, term);
		this.carryBit = carry;
		return outcome;
	}

	private int Decrease(int amount, bool term)
	{
		var carry = this.carryBit;
		var outcome = this.Arithmetic(5, amount, 1, term);
		this.carryBit = carry;
		return outcome;
	}

	/// <summary>
	/// Carries out one of the eight shift/rotate operations by the given amount, updating the
	/// carry and overflow flags, and for shifts also sign, zero and parity.
	/// </summary>
	private int ShiftOrRotate(int action, int amount, int tally, bool term)
	{
		// The mask and the sign bit set the operand width that every rotate and shift below works
		// on.
		var mask = term ? 0xFFFF : 0xFF;
		var sign = term ? 0x8000 : 0x80;
		// Only the low five bits of the count are used, so a CL of 33 shifts by 1.
		tally &= 31;

		// A zero count returns at once, so no flags change.
		if (tally == 0) return amount;

		var current = amount & mask;

		// The operation is applied one bit per iteration, and carry always holds the last bit
		// shifted out.
		for (var pos = 0; pos < tally; pos++)
		{
			switch (action)
			{
				case 0:   // rol
					this.carryBit = (current & sign) != 0;
					// rol moves the top bit into carry and into bit 0 at once. rcl, by contrast,
					// feeds in the old carry.
					current = ((current << 1) | (this.carryBit ? 1 : 0)) & mask;
					break;
				case 1:   // ror
					this.carryBit = (current & 1) != 0;
					current = (current >> 1) | (this.carryBit ? sign : 0);
					break;
				case 2:   // rcl
				{
					// The outgoing top bit is saved before the shift because the old carry still
					// has to be fed into bit 0.
					var ripple = (current & sign) != 0;
					current = ((current << 1) | (this.carryBit ? 1 : 0)) & mask;
					this.carryBit = ripple;
					break;
				}
				case 3:   // rcr
				{
					var ripple = (current & 1) != 0;
					current = (current >> 1) | (this.carryBit ? sign : 0);
					this.carryBit = ripple;
					break;
				}
				case 4:   // shl/sal
				case 6:
					this.carryBit = (current & sign) != 0;
					current = (current << 1) & mask;
					break;
				case 5:   // shr
					this.carryBit = (current & 1) != 0;
					current >>= 1;
					break;
				default:  // sar
					this.carryBit = (current & 1) != 0;
					// sar copies the sign bit back in, so negative values stay negative. For
					// example, byte 0xF0 becomes 0xF8.
					current = (current >> 1) | (current & sign);
					break;
			}
		}

		// Overflow is computed once from the final state. For left shifts and rotates it is set
		// when the top bit differs from carry. For example, shl of byte 0x81 by 1 leaves 0x02 with
		// carry set, so overflow is set.
		if (action == 0 || action == 2) this.overflowBit = ((current & sign) != 0) != this.carryBit;
		else if (action == 1 || action == 3) this.overflowBit = (((current ^ (current << 1)) & sign) != 0);
		else if (action == 4 || action == 6)
		{
			this.overflowBit = ((current & sign) != 0) != this.carryBit;
			this.AssignSignZeroParity(current, term);
		}
		else if (action == 5)
		{
			// shr sets overflow only for a one-bit shift, and then it equals the original top bit.
			this.overflowBit = tally == 1 && (amount & sign) != 0;
			this.AssignSignZeroParity(current, term);
		}
		else   // sar: overflow cleared
		{
			// Only shifts update sign, zero and parity; rotates leave those flags as they were.
			this.overflowBit = false;
			this.AssignSignZeroParity(current, term);
		}

		return current;
	}

	/// <summary>
	/// Every interrupt source funnels through here, passing the interpreter so that the handler can
	/// read and change its state.
	/// </summary>
	private void RaiseInterrupt(byte numeral) => this.Signal(this, numeral);

	/// <summary>
	/// The exception is built here and thrown by the caller. The position uses commandBegin, which
	/// includes any prefixes, together with the current CS.
	/// </summary>
	private Exception UnsupportedOpcode(ushort commandBegin, byte instruction) =>
		new InvalidOperationException($"Sound driver: unsupported instruction 0x{instruction:x2} at {this.SegmentCode:x4}:{commandBegin:x4}");

	/// <summary>Evaluates the condition code of a conditional jump.</summary>
	private bool TestCondition(int cipher)
	{
		// The cipher is the low nibble of opcodes 0x70 to 0x7F. The pairs are o, b, e, be, s, p,
		// l, le, each followed by its negation. For example, 0x7C gives 0xC: jump if sign differs
		// from overflow, which is signed less-than.
		switch (cipher)
		{
			case 0x0: return this.overflowBit;
			case 0x1: return !this.overflowBit;
			case 0x2: return this.carryBit;
			case 0x3: return !this.carryBit;
			case 0x4: return this.zeroBit;
			case 0x5: return !this.zeroBit;
			case 0x6: return this.carryBit || this.zeroBit;
			case 0x7: return !this.carryBit && !this.zeroBit;
			case 0x8: return this.signBit;
			case 0x9: return !this.signBit;
			case 0xA: return this.parityBit;
			case 0xB: return !this.parityBit;
			case 0xC: return this.signBit != this.overflowBit;
			case 0xD: return this.signBit == this.overflowBit;
			case 0xE: return this.zeroBit || (this.signBit != this.overflowBit);
			default: return !this.zeroBit && (this.signBit == this.overflowBit);
		}
	}

	private void TextInstruction(byte instruction, int redo)
	{
		// The step is 1 or 2 bytes, from the opcode's low bit, and it is negative when the
		// direction flag is set. Destinations are always in ES; sources use DS unless a prefix
		// overrides it.
		var width = ((instruction & 1) != 0 ? 2 : 1) * (this.directionBit ? -1 : 1);
		// Only cmps and scas let the zero flag end a repeat; movs, stos and lods stop only on CX.
		var keepChecking = instruction == 0xA6 || instruction == 0xA7 || instruction == 0xAE || instruction == 0xAF;

		while (true)
		{
			// With a repeat prefix and CX already 0, the operation is skipped entirely and no
			// registers or memory change.
			if (redo != 0 && this.RegisterCount == 0) return;

			switch (instruction)
			{
				case 0xA4:   // movs byte
					// The byte is read from the source before it is written to the destination.
					// For example, rep movsb with CX 3 and the direction flag clear copies three
					// bytes and leaves SI and DI 3 higher and CX at 0.
					this.EmitByte(this.SegmentExtra, this.RegisterDestination, this.PullByte(this.ContentSection, this.RegisterSource));
					this.RegisterSource = (ushort)(this.RegisterSource + width);
					this.RegisterDestination = (ushort)(this.RegisterDestination + width);
					break;

				case 0xA5:   // movs word
					this.EmitWord(this.SegmentExtra, this.RegisterDestination, this.PullWord(this.ContentSection, this.RegisterSource));
					this.RegisterSource = (ushort)(this.RegisterSource + width);
					this.RegisterDestination = (ushort)(this.RegisterDestination + width);
					break;

				case 0xA6:   // cmps byte
					this.Arithmetic(7, this.PullByte(this.ContentSection, this.RegisterSource), this.PullByte(this.SegmentExtra, this.RegisterDestination), false);
					this.RegisterSource = (ushort)(this.RegisterSource + width);
					this.RegisterDestination = (ushort)(this.RegisterDestination + width);
					break;

				case 0xA7:   // cmps word
					this.Arithmetic(7, this.PullWord(this.ContentSection, this.RegisterSource), this.PullWord(this.SegmentExtra, this.RegisterDestination), true);
					this.RegisterSource = (ushort)(this.RegisterSource + width);
					this.RegisterDestination = (ushort)(this.RegisterDestination + width);
					break;

				case 0xAA:   // stos byte
					this.EmitByte(this.SegmentExtra, this.RegisterDestination, this.ObtainByteRegister(0));
					this.RegisterDestination = (ushort)(this.RegisterDestination + width);
					break;

				case 0xAB:   // stos word
					this.EmitWord(this.SegmentExtra, this.RegisterDestination, this.RegisterAccumulator);
					this.RegisterDestination = (ushort)(this.RegisterDestination + width);
					break;

				case 0xAC:   // lods byte
					this.AssignByteRegister(0, this.PullByte(this.ContentSection, this.RegisterSource));
					this.RegisterSource = (ushort)(this.RegisterSource + width);
					break;

				case 0xAD:   // lods word
					this.RegisterAccumulator = this.PullWord(this.ContentSection, this.RegisterSource);
					this.RegisterSource = (ushort)(this.RegisterSource + width);
					break;

				case 0xAE:   // scas byte
					this.Arithmetic(7, this.ObtainByteRegister(0), this.PullByte(this.SegmentExtra, this.RegisterDestination), false);
					this.RegisterDestination = (ushort)(this.RegisterDestination + width);
					break;

				default:     // scas word
					this.Arithmetic(7, this.RegisterAccumulator, this.PullWord(this.SegmentExtra, this.RegisterDestination), true);
					this.RegisterDestination = (ushort)(this.RegisterDestination + width);
					break;
			}

			// Without a prefix, one element is processed and CX is left alone.
			if (redo == 0) return;

			// CX is decremented after each element, before the zero-flag test, so a repeat that
			// stops early still counts the element it stopped on.
			this.RegisterCount--;
			if (keepChecking)
			{
				// This break leaves the while loop rather than a switch. REPE stops on the first
				// mismatch and REPNE on the first match.
				if (redo == 2 && !this.zeroBit) break;
				if (redo == 1 && this.zeroBit) break;
			}
		}
	}

	/// <summary>0xF6/0xF7: test, not, neg, mul, imul, div and idiv on the rm operand.</summary>
	private void ThirdOpcodeGroup(bool term)
	{
		// ParseModeRegisterOrMemory runs first because the reg field selects the operation, and
		// any immediate follows the modrm bytes.
		this.ParseModeRegisterOrMemory();
		var mode = this.registerField;

		switch (mode)
		{
			case 0:
			case 1:   // test rm, imm
				// test with an immediate only ands for the flags; the immediate is consumed after
				// the modrm bytes.
				if (term) this.Arithmetic(4, this.PullRegisterOrMemoryWord(), this.ConsumeWord(), true);
				else this.Arithmetic(4, this.PullRegisterOrMemoryByte(), this.ConsumeByte(), false);
				break;

			case 2:   // not rm -- no flags are updated
				if (term) this.EmitRegisterOrMemoryWord((ushort)~this.PullRegisterOrMemoryWord());
				else this.EmitRegisterOrMemoryByte((byte)~this.PullRegisterOrMemoryByte());
				break;

			case 3:   // neg rm: 0 minus the operand, carry set unless zero
			{
				if (term)
				{
					var operand = this.PullRegisterOrMemoryWord();
					this.EmitRegisterOrMemoryWord((ushort)this.Arithmetic(5, 0, operand, true));
					// The subtraction from zero already borrows exactly when the operand is
					// nonzero, and this line sets carry to that same test. For example, byte 0x80
					// negates to 0x80 with overflow set.
					this.carryBit = operand != 0;
				}
				else
				{
					var operand = this.PullRegisterOrMemoryByte();
					this.EmitRegisterOrMemoryByte((byte)this.Arithmetic(5, 0, operand, false));
					this.carryBit = operand != 0;
				}
				break;
			}

			case 4:   // mul
			{
				if (term)
				{
					// The full 32-bit product is split into DX:AX. For example, 0x1000 * 0x0010 =
					// 0x10000 gives AX 0, DX 1, and carry and overflow set.
					var product = (uint)this.RegisterAccumulator * (uint)this.PullRegisterOrMemoryWord();
					this.RegisterAccumulator = (ushort)product;
					this.RegisterData = (ushort)(product >> 16);
					// Carry and overflow are set together, only when the upper half of the product
					// is nonzero.
					this.overflowBit = this.carryBit = this.RegisterData != 0;
				}
				else
				{
					var product = this.ObtainByteRegister(0) * this.PullRegisterOrMemoryByte();
					this.RegisterAccumulator = (ushort)product;
					this.overflowBit = this.carryBit = (product & 0xFF00) != 0;
				}
				break;
			}

			case 5:   // imul
			{
				if (term)
				{
					// Signed 16-bit factors give an int product; DX takes the upper half as its
					// sign extension.
					var product = (short)this.RegisterAccumulator * (short)this.PullRegisterOrMemoryWord();
					this.RegisterAccumulator = (ushort)product;
					this.RegisterData = (ushort)(product >> 16);
					// The flags are set when the product does not fit in the signed lower half.
					// For a byte, -128 * -1 = 128 does not fit, so AX is 0x0080 with both flags
					// set.
					this.overflowBit = this.carryBit = product != (short)product;
				}
				else
				{
					var product = (sbyte)this.ObtainByteRegister(0) * (sbyte)this.PullRegisterOrMemoryByte();
					this.RegisterAccumulator = (ushort)product;
					this.overflowBit = this.carryBit = product != (sbyte)product;
				}
				break;
			}

			case 6:   // div -- division that faults raises interrupt 0
			{
				if (term)
				{
					var divisor = this.PullRegisterOrMemoryWord();
					var dividend = ((uint)this.RegisterData << 16) | this.RegisterAccumulator;

					// A zero divisor, or a quotient above 16 bits, raises interrupt 0 and leaves
					// AX and DX unchanged.
					if (divisor == 0 || dividend / divisor > 0xFFFF)
					{
						this.RaiseInterrupt(0);
						break;
					}

					this.RegisterAccumulator = (ushort)(dividend / divisor);
					this.RegisterData = (ushort)(dividend % divisor);
				}
				else
				{
					var divisor = this.PullRegisterOrMemoryByte();
					var dividend = this.RegisterAccumulator;

					if (divisor == 0 || dividend / divisor > 0xFF)
					{
						this.RaiseInterrupt(0);
						break;
					}

					// AL gets the quotient and AH the remainder. For example, AX 0x0107 (263)
					// divided by 10 gives 26 remainder 3, so AX is 0x031A. AX 0x0200 divided by 1
					// would overflow AL and raise interrupt 0.
					this.RegisterAccumulator = (ushort)(((dividend % divisor) << 8) | (dividend / divisor));
				}
				break;
			}

			default:  // idiv
			{
				if (term)
				{
					var divisor = (short)this.PullRegisterOrMemoryWord();
					// DX:AX is assembled unsigned, and the cast below reinterprets it as a signed
					// 32-bit dividend.
					var dividend = ((uint)this.RegisterData << 16) | this.RegisterAccumulator;

					if (divisor == 0)
					{
						this.RaiseInterrupt(0);
						break;
					}

					// The quotient truncates toward zero, and a quotient outside the short range
					// raises interrupt 0 without changing registers.
					var quotient = (int)dividend / divisor;
					if (quotient != (short)quotient) { this.RaiseInterrupt(0); break; }

					this.RegisterAccumulator = (ushort)quotient;
					// The remainder takes the sign of the dividend, as C# % does.
					this.RegisterData = (ushort)((int)dividend % divisor);
				}
				else
				{
					var divisor = (sbyte)this.PullRegisterOrMemoryByte();
					var dividend = (short)this.RegisterAccumulator;

					if (divisor == 0)
					{
						this.RaiseInterrupt(0);
						break;
					}

					var quotient = dividend / divisor;
					if (quotient != (sbyte)quotient) { this.RaiseInterrupt(0); break; }

					// For example, AX 0xFFF9 (-7) divided by 2 gives quotient -3 and remainder -1,
					// so AX is 0xFFFD: the remainder byte 0xFF goes in AH and the quotient byte
					// 0xFD in AL.
					this.RegisterAccumulator = (ushort)((((dividend % divisor) & 0xFF) << 8) | (quotient & 0xFF));
				}
				break;
			}
		}
	}

	/// <summary>
	/// For opcode 0xFF, the reg field selects among word inc, dec, near and far call, near and far
	/// jump, and push.
	/// </summary>
	private void FifthOpcodeGroup(ushort commandBegin, byte instruction)
	{
		this.ParseModeRegisterOrMemory();
		var mode = this.registerField;

		switch (mode)
		{
			case 0: this.EmitRegisterOrMemoryWord((ushort)this.Increase(this.PullRegisterOrMemoryWord(), true)); break;
			case 1: this.EmitRegisterOrMemoryWord((ushort)this.Decrease(this.PullRegisterOrMemoryWord(), true)); break;

			case 2:   // call near rm
			{
				var destination = this.PullRegisterOrMemoryWord();
				// The return address is the IP after the modrm bytes and any displacement, so ret
				// resumes after this instruction.
				this.PutOnStack(this.registerInstruction);
				this.registerInstruction = destination;
				break;
			}

			case 3:   // call far m32
			{
				// The far pointer is read from memory as offset then segment, and both are read
				// before CS changes.
				var displacement = this.PullWord(this.RealSection, this.realDisplacement);
				var section = this.PullWord(this.RealSection, (ushort)(this.realDisplacement + 2));
				this.PutOnStack(this.SegmentCode);
				// CS is pushed before IP, the same frame layout as opcode 0x9A, so retf returns
				// correctly.
				this.PutOnStack(this.registerInstruction);
				this.SegmentCode = section;
				this.registerInstruction = displacement;
				break;
			}

			case 4:   // jmp near rm
				this.registerInstruction = this.PullRegisterOrMemoryWord();
				break;

			case 5:   // jmp far m32
			{
				var displacement = this.PullWord(this.RealSection, this.realDisplacement);
				this.SegmentCode = this.PullWord(this.RealSection, (ushort)(this.realDisplacement + 2));
				this.registerInstruction = displacement;
				break;
			}

			case 6:   // push rm
				this.PutOnStack(this.PullRegisterOrMemoryWord());
				break;

			// Reg value 7 has no operation here and stops execution with an exception.
			default:
				throw this.UnsupportedOpcode(commandBegin, instruction);
		}
	}

	#endregion
}
