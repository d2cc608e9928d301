/*
 * Keeps damage and an ace flag for 8 participants × 128 units. Each slot is checked against the
 * unit kind stored there, so a slot reused by another kind reads as undamaged and not ace. Assign
 * fills a slot, MendAmount heals it, and the Obtain and Verify methods read it. Store and Import
 * move all 1024 slots through a stream in one fixed layout.
 */
using System;
using System.IO;

namespace Civ_1_5_Remastered.GameModel.Rules;

public class UnitHealth
{
	private const int BankZeroCount = 8;
	private const int BankTroopCount = 128;
	private const int SlotCount = BankZeroCount * BankTroopCount;
	/// <summary>
	/// Kind byte for an unused slot; passing 255 as a kind matches empty slots, which read as 0
	/// damage and not ace.
	/// </summary>
	private const byte TroopKindEmpty = 255;
	private const byte TroopRecordVersion = 1;
	private static readonly byte[] DocumentSignature = "OCHP"u8.ToArray();
	private readonly byte[,] troopKinds = new byte[BankZeroCount, BankTroopCount];
	/// <summary>
	/// Assign and Import keep this damage within 0–4.
	/// </summary>
	private readonly byte[,] missingStrikeMarks = new byte[BankZeroCount, BankTroopCount];
	private readonly bool[,] ace = new bool[BankZeroCount, BankTroopCount];

	public UnitHealth() => WipeAll();

	public void WipeAll()
	{
		for (int participantIndex = 0; participantIndex < BankZeroCount; participantIndex++)
		{
			for (int troopIndex = 0; troopIndex < BankTroopCount; troopIndex++)
			{
				Wipe(participantIndex, troopIndex);
			}
		}
	}

	/// <summary>
	/// Out-of-range indices are ignored here and in Assign; reads return 0 or false for them.
	/// </summary>
	public void Wipe(int participantIndex, int troopIndex)
	{
		if (!IsValidSlot(participantIndex, troopIndex))
		{
			return;
		}
		troopKinds[participantIndex, troopIndex] = TroopKindEmpty;
		missingStrikeMarks[participantIndex, troopIndex] = 0;
		ace[participantIndex, troopIndex] = false;
	}

	public int ObtainLostHitPoints(int participantIndex, int troopIndex, int troopKind) =>
		IsEquivalentTo(participantIndex, troopIndex, troopKind) ? missingStrikeMarks[participantIndex, troopIndex] : 0;

	public bool VerifyElite(int participantIndex, int troopIndex, int troopKind) =>
		IsEquivalentTo(participantIndex, troopIndex, troopKind) && ace[participantIndex, troopIndex];

	public int ObtainFullHitPoints(int participantIndex, int troopIndex, int troopKind, bool seasoned) =>
		CombatResolver.TopHitPoints(seasoned, VerifyElite(participantIndex, troopIndex, troopKind));

	/// <summary>
	/// Full points from CombatResolver.TopHitPoints minus stored damage, never below 1: with 10
	/// full and 4 missing it gives 6.
	/// </summary>
	public int ObtainHitPoints(int participantIndex, int troopIndex, int troopKind, bool seasoned) =>
		Math.Max(1, ObtainFullHitPoints(participantIndex, troopIndex, troopKind, seasoned) - ObtainLostHitPoints(participantIndex, troopIndex, troopKind));

	/// <summary>
	/// The kind is stored as a byte, so only its low 8 bits count in later matches.
	/// </summary>
	public void Assign(int participantIndex, int troopIndex, int troopKind, int missingStrikeMarks, bool ace)
	{
		if (!IsValidSlot(participantIndex, troopIndex))
		{
			return;
		}
		troopKinds[participantIndex, troopIndex] = (byte)troopKind;
		this.missingStrikeMarks[participantIndex, troopIndex] = (byte)Math.Clamp(missingStrikeMarks, 0, 4);
		this.ace[participantIndex, troopIndex] = ace;
	}

	/// <summary>
	/// Heals one point at a time and returns the count healed: 3 missing with an amount of 5
	/// returns 3 and leaves 0.
	/// </summary>
	public int MendAmount(int participantIndex, int troopIndex, int troopKind, int amount)
	{
		if (amount <= 0 || !IsEquivalentTo(participantIndex, troopIndex, troopKind) || missingStrikeMarks[participantIndex, troopIndex] == 0)
		{
			return 0;
		}
		int repaired = 0;
		for (int step = 0; step < amount && missingStrikeMarks[participantIndex, troopIndex] > 0; step++)
		{
			missingStrikeMarks[participantIndex, troopIndex]--;
			repaired++;
		}
		return repaired;
	}

	/// <summary>
	/// Writes the 4-byte signature, version 1, then the kind, damage and ace byte of each slot,
	/// participant by participant: 3077 bytes in all.
	/// </summary>
	public void Store(Stream flow)
	{
		flow.Write(DocumentSignature);
		flow.WriteByte(TroopRecordVersion);
		for (int participantIndex = 0; participantIndex < BankZeroCount; participantIndex++)
		{
			for (int troopIndex = 0; troopIndex < BankTroopCount; troopIndex++)
			{
				flow.WriteByte(troopKinds[participantIndex, troopIndex]);
				flow.WriteByte(missingStrikeMarks[participantIndex, troopIndex]);
				flow.WriteByte(ace[participantIndex, troopIndex] ? (byte)1 : (byte)0);
			}
		}
	}

	/// <summary>
	/// Expects exactly Store's 3077-byte layout. Everything is wiped first, so a short stream, a
	/// wrong version or a wrong signature returns false and leaves all slots empty.
	/// </summary>
	public bool Import(Stream flow)
	{
		WipeAll();
		byte[] record = new byte[DocumentSignature.Length + 1 + SlotCount * 3];
		int read = 0;
		// Read may return fewer bytes than asked, so the loop runs until the record is full or the
		// stream ends.
		while (read < record.Length && flow.Read(record, read, record.Length - read) is > 0 and int chunk)
		{
			read += chunk;
		}
		if (read != record.Length || record[DocumentSignature.Length] != TroopRecordVersion)
		{
			return false;
		}
		for (int magicIndex = 0; magicIndex < DocumentSignature.Length; magicIndex++)
		{
			if (record[magicIndex] != DocumentSignature[magicIndex])
			{
				return false;
			}
		}
		int position = DocumentSignature.Length + 1;
		for (int participantIndex = 0; participantIndex < BankZeroCount; participantIndex++)
		{
			for (int troopIndex = 0; troopIndex < BankTroopCount; troopIndex++)
			{
				troopKinds[participantIndex, troopIndex] = record[position];
				missingStrikeMarks[participantIndex, troopIndex] = (byte)Math.Min(record[position + 1], (byte)4);
				ace[participantIndex, troopIndex] = record[position + 2] != 0;
				position += 3;
			}
		}
		return true;
	}

	private static bool IsValidSlot(int participantIndex, int troopIndex) =>
		participantIndex is >= 0 and < BankZeroCount && troopIndex is >= 0 and < BankTroopCount;

	private bool IsEquivalentTo(int participantIndex, int troopIndex, int troopKind) =>
		IsValidSlot(participantIndex, troopIndex) && troopKinds[participantIndex, troopIndex] == (byte)troopKind;
}
