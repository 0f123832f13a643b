/*
 * Names the kinds of auction notice, each with a fixed number.
 */
namespace So.Contracts;

public enum AuctionNoticeCode
{
    Outbid = 0,
    Won = 1,
    Listed = 2,
    Watched = 3,
    ProxyBid = 4,
}
