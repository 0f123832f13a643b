using System;
using System.Collections.Generic;
using So.Contracts;

namespace So.Client;

internal sealed partial class LogisticsPanel : IFullPanel
{
    public enum Tab
    {
        Jobs,
        Services,
    }

    public enum ServicesSection
    {
        Storage,
        Deliveries,
        Hangar,
    }

    public enum JobsView
    {
        Active,
        Jobs,
        Missions,
        Post,
        Running,
    }

    /// <summary>Where the jobs board searches from: this port's trade office, this system's
    /// offices, notice boards anywhere, or just systems close enough to be part of a run here.</summary>
    public enum JobsScope
    {
        Port,
        System,
        Elsewhere,
        Route,
    }

    /// <summary>What the board lists. NPC offices, pilots, or both on one board.</summary>
    public enum JobsSource
    {
        All,
        Npc,
        Pilots,
    }

    /// <summary>The jobs tab can list the same board differently.</summary>
    internal enum BoardSort : byte
    {
        Board,
        Type,
        Pay,
        Jumps,
        Destination,
    }

    /// <summary>One visible board card. Off is where the card sits on today's course,
    /// when there is one.</summary>
    internal readonly partial record struct OfferRow : IEquatable<OfferRow>
    {
        /// <summary>
        /// Equality covers all four fields. Job is compared with JobInfo's default comparer, so two
        /// header rows with a null Job and the same heading compare equal.
        /// </summary>
        public bool Equals(OfferRow other) =>
            EqualityComparer<JobInfo>.Default.Equals(Job, other.Job)
            && Header == other.Header
            && Takeable == other.Takeable
            && Off == other.Off;

        /// <summary>
        /// Yields the fields in declaration order, with Off last. The jobs board loop discards Off.
        /// </summary>
        public void Deconstruct(out JobInfo Job, out string Header, out bool Takeable, out int? Off)
        {
            Job = this.Job;
            Header = this.Header;
            Takeable = this.Takeable;
            Off = this.Off;
        }
    }
}
