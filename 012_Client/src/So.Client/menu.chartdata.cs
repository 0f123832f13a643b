using System;
using So.Contracts;

namespace So.Client;

/// <summary>One site toward <c>Systems[l0]</c>, shaped for <see cref="SideIndex.SiteRow"/>. <c>Lane</c> is the claimable pair; it is null when there is nothing to claim.</summary>
internal readonly record struct YouChartSite(uint Id, string Kind, string Where, string Learned, bool Copy, bool Share, bool File, long SaleFee, long ReportFee, (uint From, uint To)? Lane = null);
/// <summary>One sector in the current system, shaped for <see cref="SideIndex.SectorRow"/>.</summary>
internal readonly record struct YouChartSector(uint System, string Name, string Detail, bool Copy, long SaleFee);
/// <summary>One shelf entry. <c>Mine</c> marks a unit you brought aboard; <c>Price</c> the NITE on its ticket — zero is not for sale.</summary>
internal readonly record struct YouChartEntry(System.Guid Id, string Text, string Detail, bool Mine = false, long Price = 0);
