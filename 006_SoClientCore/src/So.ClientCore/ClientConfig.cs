/*
 * Describes simulated link conditions: one-way delay in milliseconds, loss percentage and a seed.
 */
namespace So.ClientCore;
public sealed record LinkConditions(int OneWayDelayMs, double LossPercent, int Seed = 1);
