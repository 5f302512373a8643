/*
 * Holds one invoice as an immutable record: file path, number, date, type, currency, totals, tax
 * amounts and bases per rate, withholding values, both parties and the lists of lines and tax
 * subtotals. Equality is written by hand so that two invoices compare by what their lists contain,
 * not by list references.
 */
using System.Diagnostics.CodeAnalysis;

namespace XmlAktar.Cekirdek.Faturalar;

public sealed record Fatura
{
	public required string DosyaYolu { get; init; }
	public required string FaturaNo { get; init; }
	public required DateOnly Tarih { get; init; }
	public required string Tur { get; init; }
	public string? ParaBirimi { get; init; }
	public required decimal ToplamTutar { get; init; }
	public required decimal ToplamOdenecek { get; init; }
	public decimal? ToplamVergi { get; init; }
	public decimal? Iskonto { get; init; }
	public decimal? Yuvarlama { get; init; }
	public decimal KdvsizMatrah { get; init; }
	public decimal Kdv1Tutar { get; init; }
	public decimal Kdv1Matrah { get; init; }
	public decimal Kdv10Tutar { get; init; }
	public decimal Kdv10Matrah { get; init; }
	public decimal Kdv20Tutar { get; init; }
	public decimal Kdv20Matrah { get; init; }
	public decimal OivTutar { get; init; }
	public decimal OivMatrah { get; init; }
	public decimal? TevkifatTutar { get; init; }
	public decimal? TevkifatYuzde { get; init; }
	public required Taraf Satici { get; init; }
	public required Taraf Alici { get; init; }
	/// <summary>
	/// The lists default to empty so Equals and GetHashCode can call SequenceEqual and Count
	/// without null checks. An init that sets one to null makes them throw.
	/// </summary>
	public IReadOnlyList<FaturaSatiri> Satirlar { get; init; } = [];
	public IReadOnlyList<VergiAltToplami> VergiAltToplamlari { get; init; } = [];
	public IReadOnlyList<VergiAltToplami> FaturaTevkifatlari { get; init; } = [];
	public IReadOnlyList<VergiAltToplami> SatirTevkifatlari { get; init; } = [];

	/// <summary>
	/// This replaces the record's generated equality. Every property is compared, and the lists are
	/// compared element by element in order, so the same lines in a different order make two
	/// invoices unequal.
	/// </summary>
	public bool Equals(Fatura? other)
	{
		if (other is null) return false;
		if (ReferenceEquals(this, other)) return true;

		return DosyaYolu == other.DosyaYolu &&
			FaturaNo == other.FaturaNo &&
			Tarih == other.Tarih &&
			Tur == other.Tur &&
			ParaBirimi == other.ParaBirimi &&
			ToplamTutar == other.ToplamTutar &&
			ToplamOdenecek == other.ToplamOdenecek &&
			ToplamVergi == other.ToplamVergi &&
			Iskonto == other.Iskonto &&
			Yuvarlama == other.Yuvarlama &&
			KdvsizMatrah == other.KdvsizMatrah &&
			Kdv1Tutar == other.Kdv1Tutar &&
			Kdv1Matrah == other.Kdv1Matrah &&
			Kdv10Tutar == other.Kdv10Tutar &&
			Kdv10Matrah == other.Kdv10Matrah &&
			Kdv20Tutar == other.Kdv20Tutar &&
			Kdv20Matrah == other.Kdv20Matrah &&
			OivTutar == other.OivTutar &&
			OivMatrah == other.OivMatrah &&
			TevkifatTutar == other.TevkifatTutar &&
			TevkifatYuzde == other.TevkifatYuzde &&
			Satici == other.Satici &&
			Alici == other.Alici &&
			Satirlar.SequenceEqual(other.Satirlar) &&
			VergiAltToplamlari.SequenceEqual(other.VergiAltToplamlari) &&
			FaturaTevkifatlari.SequenceEqual(other.FaturaTevkifatlari) &&
			SatirTevkifatlari.SequenceEqual(other.SatirTevkifatlari);
	}

	/// <summary>
	/// Only fields that Equals also compares are hashed, so equal invoices always hash alike.
	/// </summary>
	public override int GetHashCode()
	{
		var hash = new HashCode();
		hash.Add(DosyaYolu);
		hash.Add(FaturaNo);
		hash.Add(Tarih);
		hash.Add(ToplamTutar);
		hash.Add(ToplamOdenecek);
		// The hash uses the line count instead of the line contents, so invoices with different
		// lines but the same count share a hash and are told apart by Equals.
		hash.Add(Satirlar.Count);
		return hash.ToHashCode();
	}
}
